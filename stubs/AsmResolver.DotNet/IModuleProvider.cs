// Stand-in for AsmResolver.DotNet (IModuleProvider): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet;

public partial interface IModuleProvider
{
    /// <summary>The module the member lives in or is referenced from.</summary>
    ModuleDefinition? ContextModule { get; }
}
