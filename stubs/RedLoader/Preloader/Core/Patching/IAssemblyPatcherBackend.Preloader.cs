// Stand-in for RedLoader (RedLoader.Preloader.Core.Patching.IAssemblyPatcherBackend, a seam of the fork): the host's patching engine.
namespace RedLoader.Preloader.Core.Patching;

public partial interface IAssemblyPatcherBackend : IDisposable
{
    void AddPatchersFromDirectory(string directory);

    void LoadAssemblyDirectories(IEnumerable<string> directories, IEnumerable<string> assemblyExtensions);

    void PatchAndLoad();
}
