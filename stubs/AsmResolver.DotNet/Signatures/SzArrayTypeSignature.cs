// Stand-in for AsmResolver.DotNet (Signatures.SzArrayTypeSignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet.Signatures;

public partial class SzArrayTypeSignature : ArrayBaseTypeSignature
{
    public SzArrayTypeSignature(TypeSignature elementType) : base(elementType)
    {
    }

    public override ElementType ElementType => ElementType.SzArray;

    public override int Rank => 1;

    protected override string Suffix => "[]";

    public override TypeSignature InstantiateGenericTypes(GenericContext context) =>
        new SzArrayTypeSignature(BaseType.InstantiateGenericTypes(context));
}
