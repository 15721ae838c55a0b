// Stand-in for AsmResolver.DotNet (Signatures.PropertySignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Signatures;

public partial class PropertySignature : MethodSignatureBase
{
    public PropertySignature(CallingConventionAttributes attributes, TypeSignature propertyType, IEnumerable<TypeSignature> parameterTypes)
        : base(attributes | CallingConventionAttributes.Property, propertyType, parameterTypes)
    {
    }

    public static PropertySignature CreateStatic(TypeSignature propertyType, params TypeSignature[] parameterTypes) =>
        new(CallingConventionAttributes.Property, propertyType, parameterTypes);

    public static PropertySignature CreateInstance(TypeSignature propertyType, params TypeSignature[] parameterTypes) =>
        new(CallingConventionAttributes.Property | CallingConventionAttributes.HasThis, propertyType, parameterTypes);

    public override IImportable ImportWith(ReferenceImporter importer) => importer.ImportPropertySignature(this);
}
