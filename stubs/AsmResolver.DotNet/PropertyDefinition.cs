// Stand-in for AsmResolver.DotNet (PropertyDefinition): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

public partial class PropertyDefinition : MetadataMember, IMemberDefinition, IHasCustomAttribute, IOwnedCollectionElement<TypeDefinition>
{
    private readonly List<CustomAttribute> _customAttributes = new();

    public PropertyDefinition(Utf8String? name, PropertyAttributes attributes, PropertySignature? signature)
        : base(new MetadataToken(TableIndex.Property, 0))
    {
        Name = name;
        Attributes = attributes;
        Signature = signature;
        Semantics = new List<MethodSemantics>();
    }

    public Utf8String? Name { get; set; }

    string? INameProvider.Name => Name;

    public PropertyAttributes Attributes { get; set; }

    public PropertySignature? Signature { get; set; }

    public TypeDefinition? DeclaringType { get; private set; }

    ITypeDescriptor? IMemberDescriptor.DeclaringType => DeclaringType;

    TypeDefinition? IOwnedCollectionElement<TypeDefinition>.Owner { get => DeclaringType; set => DeclaringType = value; }

    public ModuleDefinition? DeclaringModule => DeclaringType?.DeclaringModule;

    public ModuleDefinition? ContextModule => DeclaringModule;

    public IList<CustomAttribute> CustomAttributes => _customAttributes;

    /// <summary>The accessors, as the MethodSemantics table holds them.</summary>
    public IList<MethodSemantics> Semantics { get; }

    public Constant? Constant { get; set; }

    public MethodDefinition? GetMethod
    {
        get => GetSemantic(MethodSemanticsAttributes.Getter);
        set => SetSemantic(MethodSemanticsAttributes.Getter, value);
    }

    public MethodDefinition? SetMethod
    {
        get => GetSemantic(MethodSemanticsAttributes.Setter);
        set => SetSemantic(MethodSemanticsAttributes.Setter, value);
    }

    private MethodDefinition? GetSemantic(MethodSemanticsAttributes kind) => MethodSemantics.Get(Semantics, kind);

    private void SetSemantic(MethodSemanticsAttributes kind, MethodDefinition? method) => MethodSemantics.Set(Semantics, kind, method);

    public string FullName => $"{Signature?.ReturnType.FullName} {DeclaringType?.FullName}::{Name}";

    public override string ToString() => FullName;

    public PropertyDefinition Resolve() => this;

    IMemberDefinition IMemberDescriptor.Resolve() => this;

    public bool IsImportedInModule(ModuleDefinition module) => DeclaringModule == module;

    IImportable IImportable.ImportWith(ReferenceImporter importer) => throw new NotSupportedException("A property cannot be imported.");
}
