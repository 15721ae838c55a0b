// Stand-in for AsmResolver.DotNet (writing): lets Mono.Cecil encode enum attribute arguments without loading the enum's assembly.
using C = Mono.Cecil;

namespace AsmResolver.DotNet;

/// <summary>
/// Mono.Cecil resolves an enum type to learn its underlying type when it writes an attribute argument. The model
/// already knows it (the boxed value's type), so the enum resolves to a small stand-in definition with that field.
/// </summary>
internal sealed partial class CecilEnumResolver : C.MetadataResolver
{
    private readonly Dictionary<C.TypeReference, C.TypeDefinition> _enums = new(ReferenceEqualityComparer.Instance);

    internal CecilEnumResolver(C.IAssemblyResolver assemblyResolver) : base(assemblyResolver)
    {
    }

    internal void Register(C.TypeReference enumType, C.TypeReference underlyingType, C.TypeReference enumBase)
    {
        if (enumType is C.TypeDefinition || _enums.ContainsKey(enumType)) return;
        var definition = new C.TypeDefinition(enumType.Namespace, enumType.Name, C.TypeAttributes.Public | C.TypeAttributes.Sealed, enumBase);
        definition.Fields.Add(new C.FieldDefinition("value__",
            C.FieldAttributes.Public | C.FieldAttributes.SpecialName | C.FieldAttributes.RTSpecialName, underlyingType));
        _enums[enumType] = definition;
    }

    public override C.TypeDefinition Resolve(C.TypeReference type) =>
        _enums.TryGetValue(type, out var known) ? known : base.Resolve(type);
}
