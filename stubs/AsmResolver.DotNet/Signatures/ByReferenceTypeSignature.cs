// Stand-in for AsmResolver.DotNet (Signatures.ByReferenceTypeSignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet.Signatures;

public partial class ByReferenceTypeSignature : TypeSpecificationSignature
{
    public ByReferenceTypeSignature(TypeSignature baseType) : base(baseType)
    {
    }

    public override ElementType ElementType => ElementType.ByRef;

    public override bool IsValueType => false;

    protected override string Suffix => "&";

    public override TypeSignature InstantiateGenericTypes(GenericContext context) =>
        new ByReferenceTypeSignature(BaseType.InstantiateGenericTypes(context));
}
