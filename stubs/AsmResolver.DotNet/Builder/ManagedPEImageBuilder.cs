// Stand-in for AsmResolver.DotNet (Builder.ManagedPEImageBuilder): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Builder;

/// <summary>Image building is Mono.Cecil's here (ModuleDefinition.Write); the type keeps its namespace, which the callers import.</summary>
public partial class ManagedPEImageBuilder
{
}
