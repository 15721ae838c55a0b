// Stand-in for AsmResolver.DotNet (Signatures.TypeSpecificationSignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Signatures;

/// <summary>A signature built on another one (array, pointer, by-reference, modifier...).</summary>
public abstract partial class TypeSpecificationSignature : TypeSignature
{
    protected TypeSpecificationSignature(TypeSignature baseType) => BaseType = baseType;

    public TypeSignature BaseType { get; set; }

    public override string? Namespace => BaseType.Namespace;

    public override IResolutionScope? Scope => BaseType.Scope;

    public override ModuleDefinition? ContextModule => BaseType.ContextModule;

    public override ITypeDefOrRef? GetUnderlyingTypeDefOrRef() => BaseType.GetUnderlyingTypeDefOrRef();

    public override string FullName => BaseType.FullName + Suffix;

    public override string? Name => BaseType.Name + Suffix;

    protected abstract string Suffix { get; }

    public override bool IsImportedInModule(ModuleDefinition module) => BaseType.IsImportedInModule(module);
}
