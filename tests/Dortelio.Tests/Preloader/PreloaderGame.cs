using BepInEx;

namespace Dortelio.Tests.Preloader;

/// <summary>
/// A game folder in a temporary directory with BepInEx's paths pointed at it, for tests that call
/// the preloader's classes in this process.
/// </summary>
internal sealed class PreloaderGame : IDisposable
{
    internal PreloaderGame()
    {
        Root = Path.Combine(Path.GetTempPath(), "dortelio-preloader-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Root, "Game_Data"));
        File.WriteAllText(Path.Combine(Root, "Game.exe"), "MZ");
        Paths.SetExecutablePath(Path.Combine(Root, "Game.exe"));
        Directory.CreateDirectory(Paths.PluginPath);
        Directory.CreateDirectory(Paths.PatcherPluginPath);
        // BepInEx/core holds the loader's assemblies, where Cecil resolves plugin references.
        Directory.CreateDirectory(Paths.BepInExAssemblyDirectory);
        foreach (var core in Directory.EnumerateFiles(AppContext.BaseDirectory, "BepInEx.*.dll"))
            File.Copy(core, Path.Combine(Paths.BepInExAssemblyDirectory, Path.GetFileName(core)));
    }

    internal string Root { get; }

    internal string Interop => Path.Combine(Paths.BepInExRootPath, "interop");

    /// <summary>A name no earlier test loaded into this process.</summary>
    internal static string UniqueName(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    public void Dispose()
    {
        try { Directory.Delete(Root, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
