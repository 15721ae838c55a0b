// Stand-in for AsmResolver.DotNet (Code.Cil.CilLocalVariableCollection): only the members Dortelio's Preloader calls, over Mono.Cecil.
using System.Collections.ObjectModel;

namespace AsmResolver.DotNet.Code.Cil;

/// <summary>The locals of a body; each variable's Index follows its position.</summary>
public partial class CilLocalVariableCollection : Collection<CilLocalVariable>
{
    protected override void InsertItem(int index, CilLocalVariable item)
    {
        base.InsertItem(index, item);
        Renumber(index);
    }

    protected override void SetItem(int index, CilLocalVariable item)
    {
        this[index].Index = -1;
        base.SetItem(index, item);
        item.Index = index;
    }

    protected override void RemoveItem(int index)
    {
        this[index].Index = -1;
        base.RemoveItem(index);
        Renumber(index);
    }

    protected override void ClearItems()
    {
        foreach (var variable in this) variable.Index = -1;
        base.ClearItems();
    }

    private void Renumber(int from)
    {
        for (var i = from; i < Count; i++) this[i].Index = i;
    }
}
