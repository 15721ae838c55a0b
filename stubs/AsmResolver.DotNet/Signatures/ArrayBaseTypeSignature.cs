// Stand-in for AsmResolver.DotNet (Signatures.ArrayBaseTypeSignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Signatures;

public abstract partial class ArrayBaseTypeSignature : TypeSpecificationSignature
{
    protected ArrayBaseTypeSignature(TypeSignature baseType) : base(baseType)
    {
    }

    public abstract int Rank { get; }

    public override bool IsValueType => false;

    public override TypeDefinition? Resolve() => null;
}
