// Stand-in for AsmResolver.DotNet (IResolutionScope): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet;

public partial interface IResolutionScope : IMetadataMember, INameProvider, IModuleProvider
{
    AssemblyDescriptor? GetAssembly();
}
