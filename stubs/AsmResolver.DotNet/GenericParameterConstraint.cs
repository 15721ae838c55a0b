// Stand-in for AsmResolver.DotNet (GenericParameterConstraint): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.Collections;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

public partial class GenericParameterConstraint : MetadataMember, IHasCustomAttribute, IOwnedCollectionElement<GenericParameter>
{
    private readonly List<CustomAttribute> _customAttributes = new();

    public GenericParameterConstraint(ITypeDefOrRef? constraint) : base(new MetadataToken(TableIndex.GenericParamConstraint, 0)) =>
        Constraint = constraint;

    public ITypeDefOrRef? Constraint { get; set; }

    public GenericParameter? Owner { get; private set; }

    GenericParameter? IOwnedCollectionElement<GenericParameter>.Owner { get => Owner; set => Owner = value; }

    public IList<CustomAttribute> CustomAttributes => _customAttributes;
}
