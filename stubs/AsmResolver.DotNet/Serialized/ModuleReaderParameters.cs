// Stand-in for AsmResolver.DotNet (Serialized.ModuleReaderParameters): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Serialized;

/// <summary>Reading options. The Preloader sets none; the type keeps its namespace, which the callers import.</summary>
public partial class ModuleReaderParameters
{
}
