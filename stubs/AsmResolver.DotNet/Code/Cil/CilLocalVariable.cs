// Stand-in for AsmResolver.DotNet (Code.Cil.CilLocalVariable): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.DotNet.Signatures;

namespace AsmResolver.DotNet.Code.Cil;

public partial class CilLocalVariable
{
    public CilLocalVariable(TypeSignature variableType) => VariableType = variableType;

    public TypeSignature VariableType { get; set; }

    /// <summary>The slot of the variable in its body's list (-1 when in none).</summary>
    public int Index { get; internal set; } = -1;

    public override string ToString() => $"V_{Index}";
}
