// Stand-in for AsmResolver.DotNet (Signatures.SentinelTypeSignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet.Signatures;

/// <summary>The vararg sentinel in a call site signature.</summary>
public partial class SentinelTypeSignature : TypeSignature
{
    public override ElementType ElementType => ElementType.Sentinel;

    public override string Name => "<<<SENTINEL>>>";

    public override string? Namespace => null;

    public override IResolutionScope? Scope => null;

    public override bool IsValueType => false;

    public override ModuleDefinition? ContextModule => null;

    public override ITypeDefOrRef? GetUnderlyingTypeDefOrRef() => null;

    public override TypeDefinition? Resolve() => null;

    public override TypeSignature InstantiateGenericTypes(GenericContext context) => this;

    public override bool IsImportedInModule(ModuleDefinition module) => true;
}
