// Stand-in for AsmResolver.DotNet (Code.MethodBody): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Code;

/// <summary>Base of a method body.</summary>
public abstract partial class MethodBody
{
    public MethodDefinition? Owner { get; internal set; }
}
