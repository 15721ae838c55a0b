// Stand-in for BepInEx.Preloader.Core (BepInEx.Preloader.Core.Patching.IAssemblyPatcherBackend, a seam of the fork): only the members Dortelio calls.
namespace BepInEx.Preloader.Core.Patching;

/// <summary>The host engine that finds patchers, reads the target assemblies, patches and loads them.</summary>
public partial interface IAssemblyPatcherBackend : IDisposable
{
    PatcherContext Context { get; }

    void AddPatchersFromDirectory(string directory);

    void LoadAssemblyDirectories(IEnumerable<string> directories, IEnumerable<string> assemblyExtensions);

    void PatchAndLoad();
}
