// Stand-in for AsmResolver.DotNet (Signatures.FieldSignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Signatures;

public partial class FieldSignature : MemberSignature
{
    public FieldSignature(TypeSignature fieldType) : this(CallingConventionAttributes.Field, fieldType)
    {
    }

    public FieldSignature(CallingConventionAttributes attributes, TypeSignature fieldType) : base(attributes) => FieldType = fieldType;

    public TypeSignature FieldType { get; set; }

    public override TypeSignature MemberReturnType => FieldType;

    public static FieldSignature CreateStatic(TypeSignature fieldType) => new(fieldType);

    /// <summary>
    /// No HasThis here, unlike AsmResolver, whose instance field signature sets it.
    /// </summary>
    public static FieldSignature CreateInstance(TypeSignature fieldType) => new(fieldType);

    public FieldSignature InstantiateGenericTypes(GenericContext context) =>
        new(Attributes, FieldType.InstantiateGenericTypes(context));

    public override bool IsImportedInModule(ModuleDefinition module) => FieldType.IsImportedInModule(module);

    public override IImportable ImportWith(ReferenceImporter importer) => importer.ImportFieldSignature(this);

    public override string ToString() => FieldType.FullName;
}
