// Stand-in for AsmResolver.DotNet (IAssemblyResolver): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet;

public partial interface IAssemblyResolver
{
    AssemblyDefinition? Resolve(AssemblyDescriptor assembly);

    void AddToCache(AssemblyDescriptor descriptor, AssemblyDefinition definition);

    bool RemoveFromCache(AssemblyDescriptor descriptor);

    bool HasCached(AssemblyDescriptor descriptor);

    void ClearCache();
}
