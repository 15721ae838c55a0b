// Stand-in for AsmResolver.DotNet (Signatures.GenericInstanceTypeSignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet.Signatures;

/// <summary>A generic type with its type arguments.</summary>
public partial class GenericInstanceTypeSignature : TypeSignature, IGenericArgumentsProvider
{
    public GenericInstanceTypeSignature(ITypeDefOrRef genericType, bool isValueType)
        : this(genericType, isValueType, Array.Empty<TypeSignature>())
    {
    }

    public GenericInstanceTypeSignature(ITypeDefOrRef genericType, bool isValueType, params TypeSignature[] typeArguments)
        : this(genericType, isValueType, (IEnumerable<TypeSignature>)typeArguments)
    {
    }

    public GenericInstanceTypeSignature(ITypeDefOrRef genericType, bool isValueType, IEnumerable<TypeSignature> typeArguments)
    {
        GenericType = genericType;
        IsValueType = isValueType;
        TypeArguments = new List<TypeSignature>(typeArguments);
    }

    public ITypeDefOrRef GenericType { get; set; }

    public IList<TypeSignature> TypeArguments { get; }

    public override ElementType ElementType => ElementType.GenericInst;

    public override string? Name => GenericType.Name;

    public override string? Namespace => GenericType.Namespace;

    public override string FullName =>
        $"{GenericType.FullName}<{string.Join(", ", TypeArguments.Select(argument => argument.FullName))}>";

    public override IResolutionScope? Scope => GenericType.Scope;

    public override bool IsValueType { get; }

    public override ModuleDefinition? ContextModule => GenericType.ContextModule;

    public override ITypeDefOrRef GetUnderlyingTypeDefOrRef() => GenericType;

    public override TypeSignature InstantiateGenericTypes(GenericContext context) =>
        new GenericInstanceTypeSignature(GenericType, IsValueType, TypeArguments.Select(argument => argument.InstantiateGenericTypes(context)));

    public override bool IsImportedInModule(ModuleDefinition module) =>
        GenericType.IsImportedInModule(module) && TypeArguments.All(argument => argument.IsImportedInModule(module));
}
