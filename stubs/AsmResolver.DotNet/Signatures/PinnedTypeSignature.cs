// Stand-in for AsmResolver.DotNet (Signatures.PinnedTypeSignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet.Signatures;

public partial class PinnedTypeSignature : TypeSpecificationSignature
{
    public PinnedTypeSignature(TypeSignature baseType) : base(baseType)
    {
    }

    public override ElementType ElementType => ElementType.Pinned;

    public override bool IsValueType => BaseType.IsValueType;

    protected override string Suffix => " pinned";

    public override TypeSignature StripModifiers() => BaseType.StripModifiers();

    public override TypeSignature InstantiateGenericTypes(GenericContext context) =>
        new PinnedTypeSignature(BaseType.InstantiateGenericTypes(context));
}
