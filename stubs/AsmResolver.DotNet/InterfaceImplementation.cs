// Stand-in for AsmResolver.DotNet (InterfaceImplementation): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.Collections;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

public partial class InterfaceImplementation : MetadataMember, IHasCustomAttribute, IOwnedCollectionElement<TypeDefinition>
{
    private readonly List<CustomAttribute> _customAttributes = new();

    public InterfaceImplementation(ITypeDefOrRef? interfaceType) : base(new MetadataToken(TableIndex.InterfaceImpl, 0)) =>
        Interface = interfaceType;

    public ITypeDefOrRef? Interface { get; set; }

    public TypeDefinition? Class { get; private set; }

    TypeDefinition? IOwnedCollectionElement<TypeDefinition>.Owner { get => Class; set => Class = value; }

    public IList<CustomAttribute> CustomAttributes => _customAttributes;
}
