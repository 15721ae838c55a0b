// Stand-in for AsmResolver.DotNet (IMemberDescriptor): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet;

public partial interface IMemberDescriptor : IFullNameProvider, IModuleProvider, IImportable
{
    ITypeDescriptor? DeclaringType { get; }

    /// <summary>The module the member is referenced from (older name of ContextModule).</summary>
    ModuleDefinition? Module => ContextModule;

    IMemberDefinition? Resolve();
}
