// Stand-in for AsmResolver.DotNet (Signatures.GenericInstanceMethodSignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Signatures;

/// <summary>The type arguments of a generic method instance.</summary>
public partial class GenericInstanceMethodSignature : CallingConventionSignature, IGenericArgumentsProvider
{
    public GenericInstanceMethodSignature(params TypeSignature[] typeArguments) : this((IEnumerable<TypeSignature>)typeArguments)
    {
    }

    public GenericInstanceMethodSignature(IEnumerable<TypeSignature> typeArguments) : base(CallingConventionAttributes.GenericInstance) =>
        TypeArguments = new List<TypeSignature>(typeArguments);

    public IList<TypeSignature> TypeArguments { get; }

    public override bool IsImportedInModule(ModuleDefinition module) => TypeArguments.All(type => type.IsImportedInModule(module));

    public override IImportable ImportWith(ReferenceImporter importer) =>
        new GenericInstanceMethodSignature(TypeArguments.Select(importer.ImportTypeSignature));

    public override string ToString() => $"<{string.Join(", ", TypeArguments.Select(type => type.FullName))}>";
}
