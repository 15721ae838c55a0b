// Stand-in for AsmResolver.DotNet (FieldDefinition): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

public partial class FieldDefinition : MetadataMember, IFieldDescriptor, IMemberDefinition, IHasCustomAttribute,
    IOwnedCollectionElement<TypeDefinition>
{
    private readonly List<CustomAttribute> _customAttributes = new();

    public FieldDefinition(Utf8String? name, FieldAttributes attributes, FieldSignature? signature)
        : base(new MetadataToken(TableIndex.Field, 0))
    {
        Name = name;
        Attributes = attributes;
        Signature = signature;
    }

    public FieldDefinition(Utf8String? name, FieldAttributes attributes, TypeSignature? fieldType)
        : this(name, attributes, fieldType is null ? null : new FieldSignature(fieldType))
    {
    }

    public Utf8String? Name { get; set; }

    string? INameProvider.Name => Name;

    public FieldAttributes Attributes { get; set; }

    public FieldSignature? Signature { get; set; }

    public TypeDefinition? DeclaringType { get; private set; }

    ITypeDescriptor? IMemberDescriptor.DeclaringType => DeclaringType;

    TypeDefinition? IOwnedCollectionElement<TypeDefinition>.Owner { get => DeclaringType; set => DeclaringType = value; }

    public ModuleDefinition? DeclaringModule => DeclaringType?.DeclaringModule;

    public ModuleDefinition? Module => DeclaringModule;

    public ModuleDefinition? ContextModule => DeclaringModule;

    public IList<CustomAttribute> CustomAttributes => _customAttributes;

    /// <summary>The explicit offset of the field in an explicit-layout type.</summary>
    public int? FieldOffset { get; set; }

    /// <summary>The initial data of the field, from its RVA.</summary>
    public ISegment? FieldRva { get; set; }

    public Constant? Constant { get; set; }

    public MarshalDescriptor? MarshalDescriptor { get; set; }

    public ImplementationMap? ImplementationMap { get; set; }

    public bool HasFieldMarshal
    {
        get => MarshalDescriptor is not null || (Attributes & FieldAttributes.HasFieldMarshal) != 0;
        set
        {
            Attributes = value ? Attributes | FieldAttributes.HasFieldMarshal : Attributes & ~FieldAttributes.HasFieldMarshal;
            if (!value) MarshalDescriptor = null;
        }
    }

    public bool IsStatic
    {
        get => (Attributes & FieldAttributes.Static) != 0;
        set => Attributes = value ? Attributes | FieldAttributes.Static : Attributes & ~FieldAttributes.Static;
    }

    public bool IsInitOnly
    {
        get => (Attributes & FieldAttributes.InitOnly) != 0;
        set => Attributes = value ? Attributes | FieldAttributes.InitOnly : Attributes & ~FieldAttributes.InitOnly;
    }

    public bool IsLiteral
    {
        get => (Attributes & FieldAttributes.Literal) != 0;
        set => Attributes = value ? Attributes | FieldAttributes.Literal : Attributes & ~FieldAttributes.Literal;
    }

    public bool IsPublic
    {
        get => (Attributes & FieldAttributes.FieldAccessMask) == FieldAttributes.Public;
        set => Attributes = value ? (Attributes & ~FieldAttributes.FieldAccessMask) | FieldAttributes.Public : Attributes & ~FieldAttributes.FieldAccessMask;
    }

    public bool IsPrivate
    {
        get => (Attributes & FieldAttributes.FieldAccessMask) == FieldAttributes.Private;
        set => Attributes = value ? (Attributes & ~FieldAttributes.FieldAccessMask) | FieldAttributes.Private : Attributes & ~FieldAttributes.FieldAccessMask;
    }

    public bool IsAssembly
    {
        get => (Attributes & FieldAttributes.FieldAccessMask) == FieldAttributes.Assembly;
        set => Attributes = value ? (Attributes & ~FieldAttributes.FieldAccessMask) | FieldAttributes.Assembly : Attributes & ~FieldAttributes.FieldAccessMask;
    }

    public bool IsFamily
    {
        get => (Attributes & FieldAttributes.FieldAccessMask) == FieldAttributes.Family;
        set => Attributes = value ? (Attributes & ~FieldAttributes.FieldAccessMask) | FieldAttributes.Family : Attributes & ~FieldAttributes.FieldAccessMask;
    }

    public bool IsSpecialName
    {
        get => (Attributes & FieldAttributes.SpecialName) != 0;
        set => Attributes = value ? Attributes | FieldAttributes.SpecialName : Attributes & ~FieldAttributes.SpecialName;
    }

    public bool IsRuntimeSpecialName
    {
        get => (Attributes & FieldAttributes.RuntimeSpecialName) != 0;
        set => Attributes = value ? Attributes | FieldAttributes.RuntimeSpecialName : Attributes & ~FieldAttributes.RuntimeSpecialName;
    }

    public bool HasDefault
    {
        get => (Attributes & FieldAttributes.HasDefault) != 0;
        set => Attributes = value ? Attributes | FieldAttributes.HasDefault : Attributes & ~FieldAttributes.HasDefault;
    }

    public string FullName => TypeNameBuilder.GetFieldFullName(Name, DeclaringType, Signature);

    public override string ToString() => FullName;

    public FieldDefinition Resolve() => this;

    IMemberDefinition IMemberDescriptor.Resolve() => this;

    FieldDefinition IFieldDescriptor.Resolve() => this;

    public bool IsImportedInModule(ModuleDefinition module) => DeclaringModule == module;

    public IFieldDescriptor ImportWith(ReferenceImporter importer) => importer.ImportField(this);

    IImportable IImportable.ImportWith(ReferenceImporter importer) => ImportWith(importer);
}
