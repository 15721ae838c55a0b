// Stand-in for AsmResolver.DotNet (IMethodDefOrRef): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet;

public partial interface IMethodDefOrRef : IMethodDescriptor, IHasCustomAttribute
{
}
