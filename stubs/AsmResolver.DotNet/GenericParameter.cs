// Stand-in for AsmResolver.DotNet (GenericParameter): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.Collections;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

public partial class GenericParameter : MetadataMember, IHasCustomAttribute, INameProvider, IModuleProvider, IOwnedCollectionElement<IHasGenericParameters>
{
    private readonly List<CustomAttribute> _customAttributes = new();

    public GenericParameter(Utf8String? name) : this(name, 0)
    {
    }

    public GenericParameter(Utf8String? name, GenericParameterAttributes attributes)
        : base(new MetadataToken(TableIndex.GenericParam, 0))
    {
        Name = name;
        Attributes = attributes;
        Constraints = new OwnedCollection<GenericParameter, GenericParameterConstraint>(this);
    }

    public Utf8String? Name { get; set; }

    string? INameProvider.Name => Name;

    public GenericParameterAttributes Attributes { get; set; }

    public IHasGenericParameters? Owner { get; private set; }

    IHasGenericParameters? IOwnedCollectionElement<IHasGenericParameters>.Owner { get => Owner; set => Owner = value; }

    /// <summary>The position of the parameter in its owner's list.</summary>
    public ushort Number => (ushort)Math.Max(0, Owner?.GenericParameters.IndexOf(this) ?? 0);

    public IList<GenericParameterConstraint> Constraints { get; }

    public IList<CustomAttribute> CustomAttributes => _customAttributes;

    public ModuleDefinition? ContextModule => Owner?.ContextModule;

    public ModuleDefinition? DeclaringModule => ContextModule;

    public bool HasDefaultConstructorConstraint => (Attributes & GenericParameterAttributes.DefaultConstructorConstraint) != 0;

    public bool HasReferenceTypeConstraint => (Attributes & GenericParameterAttributes.ReferenceTypeConstraint) != 0;

    public bool HasNotNullableValueTypeConstraint => (Attributes & GenericParameterAttributes.NotNullableValueTypeConstraint) != 0;

    public override string ToString() => Name ?? string.Empty;
}
