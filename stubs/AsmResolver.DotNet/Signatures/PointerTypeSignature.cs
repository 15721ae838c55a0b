// Stand-in for AsmResolver.DotNet (Signatures.PointerTypeSignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet.Signatures;

public partial class PointerTypeSignature : TypeSpecificationSignature
{
    public PointerTypeSignature(TypeSignature baseType) : base(baseType)
    {
    }

    public override ElementType ElementType => ElementType.Ptr;

    public override bool IsValueType => true;

    protected override string Suffix => "*";

    public override TypeSignature InstantiateGenericTypes(GenericContext context) =>
        new PointerTypeSignature(BaseType.InstantiateGenericTypes(context));
}
