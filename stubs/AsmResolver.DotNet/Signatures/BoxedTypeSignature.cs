// Stand-in for AsmResolver.DotNet (Signatures.BoxedTypeSignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet.Signatures;

/// <summary>A boxed value in a custom attribute argument of type object.</summary>
public partial class BoxedTypeSignature : TypeSpecificationSignature
{
    public BoxedTypeSignature(TypeSignature baseType) : base(baseType)
    {
    }

    public override ElementType ElementType => ElementType.Boxed;

    public override bool IsValueType => false;

    protected override string Suffix => string.Empty;

    public override TypeSignature InstantiateGenericTypes(GenericContext context) =>
        new BoxedTypeSignature(BaseType.InstantiateGenericTypes(context));
}
