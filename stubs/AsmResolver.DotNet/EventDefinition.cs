// Stand-in for AsmResolver.DotNet (EventDefinition): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.Collections;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

public partial class EventDefinition : MetadataMember, IMemberDefinition, IHasCustomAttribute, IOwnedCollectionElement<TypeDefinition>
{
    private readonly List<CustomAttribute> _customAttributes = new();

    public EventDefinition(Utf8String? name, EventAttributes attributes, ITypeDefOrRef? eventType)
        : base(new MetadataToken(TableIndex.Event, 0))
    {
        Name = name;
        Attributes = attributes;
        EventType = eventType;
        Semantics = new List<MethodSemantics>();
    }

    public Utf8String? Name { get; set; }

    string? INameProvider.Name => Name;

    public EventAttributes Attributes { get; set; }

    public ITypeDefOrRef? EventType { get; set; }

    public TypeDefinition? DeclaringType { get; private set; }

    ITypeDescriptor? IMemberDescriptor.DeclaringType => DeclaringType;

    TypeDefinition? IOwnedCollectionElement<TypeDefinition>.Owner { get => DeclaringType; set => DeclaringType = value; }

    public ModuleDefinition? DeclaringModule => DeclaringType?.DeclaringModule;

    public ModuleDefinition? ContextModule => DeclaringModule;

    public IList<CustomAttribute> CustomAttributes => _customAttributes;

    public IList<MethodSemantics> Semantics { get; }

    public MethodDefinition? AddMethod
    {
        get => GetSemantic(MethodSemanticsAttributes.AddOn);
        set => SetSemantic(MethodSemanticsAttributes.AddOn, value);
    }

    public MethodDefinition? RemoveMethod
    {
        get => GetSemantic(MethodSemanticsAttributes.RemoveOn);
        set => SetSemantic(MethodSemanticsAttributes.RemoveOn, value);
    }

    public MethodDefinition? FireMethod
    {
        get => GetSemantic(MethodSemanticsAttributes.Fire);
        set => SetSemantic(MethodSemanticsAttributes.Fire, value);
    }

    private MethodDefinition? GetSemantic(MethodSemanticsAttributes kind) => MethodSemantics.Get(Semantics, kind);

    private void SetSemantic(MethodSemanticsAttributes kind, MethodDefinition? method) => MethodSemantics.Set(Semantics, kind, method);

    public string FullName => $"{EventType?.FullName} {DeclaringType?.FullName}::{Name}";

    public override string ToString() => FullName;

    public EventDefinition Resolve() => this;

    IMemberDefinition IMemberDescriptor.Resolve() => this;

    public bool IsImportedInModule(ModuleDefinition module) => DeclaringModule == module;

    IImportable IImportable.ImportWith(ReferenceImporter importer) => throw new NotSupportedException("An event cannot be imported.");
}
