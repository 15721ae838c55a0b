// Stand-in for AsmResolver.DotNet (Memory.TypeMemoryLayout): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Memory;

/// <summary>The callers import this namespace but use none of its members.</summary>
public partial class TypeMemoryLayout
{
}
