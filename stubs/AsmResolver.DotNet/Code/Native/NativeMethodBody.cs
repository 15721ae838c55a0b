// Stand-in for AsmResolver.DotNet (Code.Native.NativeMethodBody): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Code.Native;

/// <summary>The callers import this namespace but use none of its members.</summary>
public partial class NativeMethodBody : MethodBody
{
}
