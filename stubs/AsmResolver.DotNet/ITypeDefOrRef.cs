// Stand-in for AsmResolver.DotNet (ITypeDefOrRef): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet;

public partial interface ITypeDefOrRef : ITypeDescriptor, IMemberRefParent, IHasCustomAttribute
{
    new ITypeDefOrRef? DeclaringType { get; }
}
