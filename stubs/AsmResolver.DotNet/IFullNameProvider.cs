// Stand-in for AsmResolver.DotNet (IFullNameProvider): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet;

public partial interface IFullNameProvider : INameProvider
{
    string FullName { get; }
}
