// Stand-in for AsmResolver.DotNet (Code.Cil.CilInstructionCollection): only the members Dortelio's Preloader calls, over Mono.Cecil.
using System.Collections;
using AsmResolver.DotNet.Collections;
using AsmResolver.PE.DotNet.Cil;

namespace AsmResolver.DotNet.Code.Cil;

/// <summary>The instructions of a body, with the Add/Insert shorthands that build them.</summary>
public partial class CilInstructionCollection : IList<CilInstruction>, IReadOnlyList<CilInstruction>
{
    private readonly List<CilInstruction> _items = new();
    private ICilLabel? _endLabel;

    public CilInstructionCollection(CilMethodBody owner) => Owner = owner;

    public CilMethodBody Owner { get; }

    /// <summary>A label just past the last instruction (where a handler that runs to the end stops).</summary>
    public ICilLabel EndLabel => _endLabel ??= new CilEndLabel(this);

    /// <summary>The byte size of the instructions, as laid out by CalculateOffsets.</summary>
    public int Size => _items.Count == 0 ? 0 : _items[^1].Offset + _items[^1].Size;

    public int Count => _items.Count;

    public bool IsReadOnly => false;

    public CilInstruction this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }

    public void Add(CilInstruction item) => _items.Add(item);

    public void AddRange(IEnumerable<CilInstruction> items) => _items.AddRange(items);

    public void Insert(int index, CilInstruction item) => _items.Insert(index, item);

    public void InsertRange(int index, IEnumerable<CilInstruction> items) => _items.InsertRange(index, items);

    public bool Remove(CilInstruction item) => _items.Remove(item);

    public void RemoveAt(int index) => _items.RemoveAt(index);

    public void RemoveRange(int index, int count) => _items.RemoveRange(index, count);

    public void Clear() => _items.Clear();

    public bool Contains(CilInstruction item) => _items.Contains(item);

    public int IndexOf(CilInstruction item) => _items.IndexOf(item);

    public void CopyTo(CilInstruction[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);

    public IEnumerator<CilInstruction> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    // ---- Add shorthands ----

    public CilInstruction Add(CilOpCode code) => Insert(_items.Count, code);

    public CilInstruction Add(CilOpCode code, ICilLabel label) => Insert(_items.Count, code, label);

    public CilInstruction Add(CilOpCode code, params ICilLabel[] labels) => Insert(_items.Count, code, labels);

    public CilInstruction Add(CilOpCode code, IEnumerable<ICilLabel> labels) => Insert(_items.Count, code, labels);

    public CilInstruction Add(CilOpCode code, CilInstruction target) => Insert(_items.Count, code, target.CreateLabel());

    public CilInstruction Add(CilOpCode code, int value) => Insert(_items.Count, code, value);

    public CilInstruction Add(CilOpCode code, long value) => Insert(_items.Count, code, value);

    public CilInstruction Add(CilOpCode code, float value) => Insert(_items.Count, code, value);

    public CilInstruction Add(CilOpCode code, double value) => Insert(_items.Count, code, value);

    public CilInstruction Add(CilOpCode code, string value) => Insert(_items.Count, code, value);

    public CilInstruction Add(CilOpCode code, CilLocalVariable variable) => Insert(_items.Count, code, variable);

    public CilInstruction Add(CilOpCode code, Parameter parameter) => Insert(_items.Count, code, parameter);

    public CilInstruction Add(CilOpCode code, IFieldDescriptor field) => Insert(_items.Count, code, field);

    public CilInstruction Add(CilOpCode code, IMethodDescriptor method) => Insert(_items.Count, code, method);

    public CilInstruction Add(CilOpCode code, MemberReference member) => Insert(_items.Count, code, member);

    public CilInstruction Add(CilOpCode code, ITypeDefOrRef type) => Insert(_items.Count, code, type);

    public CilInstruction Add(CilOpCode code, StandAloneSignature signature) => Insert(_items.Count, code, signature);

    // ---- Insert shorthands ----

    public CilInstruction Insert(int index, CilOpCode code) => InsertCore(index, code, null);

    public CilInstruction Insert(int index, CilOpCode code, ICilLabel label) => InsertCore(index, code, label);

    public CilInstruction Insert(int index, CilOpCode code, params ICilLabel[] labels) => InsertCore(index, code, labels.ToList());

    public CilInstruction Insert(int index, CilOpCode code, IEnumerable<ICilLabel> labels) => InsertCore(index, code, labels.ToList());

    public CilInstruction Insert(int index, CilOpCode code, CilInstruction target) => InsertCore(index, code, target.CreateLabel());

    public CilInstruction Insert(int index, CilOpCode code, int value) => InsertCore(index, code, code.OperandType switch
    {
        CilOperandType.ShortInlineI => code.Code == CilCode.Ldc_I4_S ? (sbyte)value : (object)(byte)value,
        CilOperandType.ShortInlineVar or CilOperandType.InlineVar => ResolveVariable(code, value),
        CilOperandType.ShortInlineArgument or CilOperandType.InlineArgument => Owner.Owner?.Parameters.GetByIndex(value) ?? (object)value,
        _ => value,
    });

    public CilInstruction Insert(int index, CilOpCode code, long value) => InsertCore(index, code, value);

    public CilInstruction Insert(int index, CilOpCode code, float value) => InsertCore(index, code, value);

    public CilInstruction Insert(int index, CilOpCode code, double value) => InsertCore(index, code, value);

    public CilInstruction Insert(int index, CilOpCode code, string value) => InsertCore(index, code, value);

    public CilInstruction Insert(int index, CilOpCode code, CilLocalVariable variable) => InsertCore(index, code, variable);

    public CilInstruction Insert(int index, CilOpCode code, Parameter parameter) => InsertCore(index, code, parameter);

    public CilInstruction Insert(int index, CilOpCode code, IFieldDescriptor field) => InsertCore(index, code, field);

    public CilInstruction Insert(int index, CilOpCode code, IMethodDescriptor method) => InsertCore(index, code, method);

    public CilInstruction Insert(int index, CilOpCode code, MemberReference member) => InsertCore(index, code, member);

    public CilInstruction Insert(int index, CilOpCode code, ITypeDefOrRef type) => InsertCore(index, code, type);

    public CilInstruction Insert(int index, CilOpCode code, StandAloneSignature signature) => InsertCore(index, code, signature);

    private object ResolveVariable(CilOpCode code, int value) =>
        value >= 0 && value < Owner.LocalVariables.Count ? Owner.LocalVariables[value] : value;

    private CilInstruction InsertCore(int index, CilOpCode code, object? operand)
    {
        var instruction = new CilInstruction(code, operand);
        _items.Insert(index, instruction);
        return instruction;
    }

    // ---- layout and macros ----

    /// <summary>Sets every instruction's offset from the sizes before it.</summary>
    public void CalculateOffsets()
    {
        var offset = 0;
        foreach (var instruction in _items)
        {
            instruction.Offset = offset;
            offset += instruction.Size;
        }
    }

    public CilInstruction? GetByOffset(int offset) => _items.FirstOrDefault(instruction => instruction.Offset == offset);

    public int GetIndexByOffset(int offset) => _items.FindIndex(instruction => instruction.Offset == offset);

    public ICilLabel GetLabel(int offset) => GetByOffset(offset) is { } instruction ? new CilInstructionLabel(instruction) : new CilOffsetLabel(offset);

    /// <summary>Rewrites short and implied-operand forms (br.s, ldloc.0, ldc.i4.1...) to their full forms.</summary>
    public void ExpandMacros()
    {
        foreach (var instruction in _items) CilMacros.Expand(instruction, Owner);
        CalculateOffsets();
    }

    /// <summary>Rewrites instructions to their shortest forms where the operand fits.</summary>
    public void OptimizeMacros()
    {
        ExpandMacros();
        foreach (var instruction in _items) CilMacros.OptimizeOperand(instruction);
        CalculateOffsets();
        // Branches shrink last: each pass can only make others shorter, so repeat until nothing changes.
        bool changed;
        do
        {
            changed = false;
            foreach (var instruction in _items)
                changed |= CilMacros.ShortenBranch(instruction);
            CalculateOffsets();
        } while (changed);
    }

    /// <summary>The label past the last instruction; its offset follows the laid-out size.</summary>
    private sealed partial class CilEndLabel : ICilLabel
    {
        private readonly CilInstructionCollection _owner;

        public CilEndLabel(CilInstructionCollection owner) => _owner = owner;

        public int Offset => _owner.Size;

        public bool Equals(ICilLabel? other) => other is not null && (ReferenceEquals(this, other) || other.Offset == Offset && other is CilEndLabel);

        public override string ToString() => $"IL_{Offset:X4}";
    }

    internal static bool IsEndLabel(ICilLabel? label) => label is CilEndLabel;
}
