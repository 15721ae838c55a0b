// Stand-in for AsmResolver.DotNet (Signatures.FunctionPointerTypeSignature): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet.Signatures;

public partial class FunctionPointerTypeSignature : TypeSignature
{
    public FunctionPointerTypeSignature(MethodSignature signature) => Signature = signature;

    public MethodSignature Signature { get; set; }

    public override ElementType ElementType => ElementType.FnPtr;

    public override string Name => "method " + Signature;

    public override string? Namespace => null;

    public override string FullName => Name;

    public override IResolutionScope? Scope => Signature.ReturnType.Scope;

    public override bool IsValueType => false;

    public override ModuleDefinition? ContextModule => Signature.ReturnType.ContextModule;

    public override ITypeDefOrRef? GetUnderlyingTypeDefOrRef() => null;

    public override TypeDefinition? Resolve() => null;

    public override TypeSignature InstantiateGenericTypes(GenericContext context) =>
        new FunctionPointerTypeSignature(Signature.InstantiateGenericTypes(context));

    public override bool IsImportedInModule(ModuleDefinition module) => Signature.IsImportedInModule(module);
}
