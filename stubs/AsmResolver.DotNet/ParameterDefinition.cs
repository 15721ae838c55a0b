// Stand-in for AsmResolver.DotNet (ParameterDefinition): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

/// <summary>The metadata row of a parameter: its sequence (0 is the return value), name and attributes.</summary>
public partial class ParameterDefinition : MetadataMember, IHasCustomAttribute, INameProvider, IOwnedCollectionElement<MethodDefinition>
{
    private readonly List<CustomAttribute> _customAttributes = new();

    public ParameterDefinition(Utf8String? name) : this(0, name, 0)
    {
    }

    public ParameterDefinition(ushort sequence, Utf8String? name, ParameterAttributes attributes)
        : base(new MetadataToken(TableIndex.Param, 0))
    {
        Sequence = sequence;
        Name = name;
        Attributes = attributes;
    }

    public ushort Sequence { get; set; }

    public Utf8String? Name { get; set; }

    string? INameProvider.Name => Name;

    public ParameterAttributes Attributes { get; set; }

    public MethodDefinition? Method { get; private set; }

    MethodDefinition? IOwnedCollectionElement<MethodDefinition>.Owner { get => Method; set => Method = value; }

    public Constant? Constant { get; set; }

    public MarshalDescriptor? MarshalDescriptor { get; set; }

    public IList<CustomAttribute> CustomAttributes => _customAttributes;

    public bool IsIn
    {
        get => (Attributes & ParameterAttributes.In) != 0;
        set => Attributes = value ? Attributes | ParameterAttributes.In : Attributes & ~ParameterAttributes.In;
    }

    public bool IsOut
    {
        get => (Attributes & ParameterAttributes.Out) != 0;
        set => Attributes = value ? Attributes | ParameterAttributes.Out : Attributes & ~ParameterAttributes.Out;
    }

    public bool IsOptional
    {
        get => (Attributes & ParameterAttributes.Optional) != 0;
        set => Attributes = value ? Attributes | ParameterAttributes.Optional : Attributes & ~ParameterAttributes.Optional;
    }

    public bool HasDefault
    {
        get => (Attributes & ParameterAttributes.HasDefault) != 0;
        set => Attributes = value ? Attributes | ParameterAttributes.HasDefault : Attributes & ~ParameterAttributes.HasDefault;
    }

    public bool HasFieldMarshal => MarshalDescriptor is not null;

    public override string ToString() => Name ?? $"A_{Sequence}";
}
