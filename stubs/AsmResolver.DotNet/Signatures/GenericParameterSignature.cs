// Stand-in for AsmResolver.DotNet (Signatures.GenericParameterSignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet.Signatures;

/// <summary>A reference to a generic parameter of the type (!n) or the method (!!n).</summary>
public partial class GenericParameterSignature : TypeSignature
{
    public GenericParameterSignature(GenericParameterType parameterType, int index) : this(null, parameterType, index)
    {
    }

    public GenericParameterSignature(ModuleDefinition? module, GenericParameterType parameterType, int index)
    {
        ContextModule = module;
        ParameterType = parameterType;
        Index = index;
    }

    public GenericParameterType ParameterType { get; set; }

    public int Index { get; set; }

    public override ElementType ElementType => ParameterType == GenericParameterType.Type ? ElementType.Var : ElementType.MVar;

    public override string Name => (ParameterType == GenericParameterType.Type ? "!" : "!!") + Index;

    public override string? Namespace => null;

    public override IResolutionScope? Scope => ContextModule;

    public override bool IsValueType => false;

    public override ModuleDefinition? ContextModule { get; }

    public override ITypeDefOrRef? GetUnderlyingTypeDefOrRef() => null;

    public override TypeDefinition? Resolve() => null;

    public override TypeSignature InstantiateGenericTypes(GenericContext context) => context.GetTypeArgument(this);

    public override bool IsImportedInModule(ModuleDefinition module) => true;
}
