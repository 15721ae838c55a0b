// Stand-in for AsmResolver.DotNet (INameProvider): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet;

public partial interface INameProvider
{
    string? Name { get; }
}
