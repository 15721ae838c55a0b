// Stand-in for AsmResolver.DotNet (ICustomAttributeType): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet;

public partial interface ICustomAttributeType : IMethodDefOrRef
{
}
