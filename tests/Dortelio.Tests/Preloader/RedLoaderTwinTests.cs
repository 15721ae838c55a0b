using System.Reflection;
using Dortelio.Preloader;
using RedLoader;
using RedLoader.Preloader.Core.Patching;
using RedLoader.Utils;

namespace Dortelio.Tests.Preloader;

/// <summary>
/// The RedLoader twins of the BepInEx jobs, as the RedLoader fork calls them: the patcher backend,
/// type discovery with its cache, the Dobby detour and the chainloader's runtime invoke hook.
/// </summary>
[Collection(ProcessCollection.Name)]
public sealed class RedLoaderTwinTests : IDisposable
{
    private readonly PreloaderGame _game = new();
    private readonly string _patchers;

    private delegate void Callback();

    public RedLoaderTwinTests()
    {
        // RedLoader keeps its own paths, set here apart from BepInEx's Paths.
        LoaderEnvironment.SetExecutablePath(Path.Combine(_game.Root, "Game.exe"), []);
        _patchers = LoaderEnvironment.PatcherPluginPath;
    }

    private static ConfigEntry<bool> Off() => new(false);

    [Fact]
    public void PatcherBackendPatchesAndLoadsThroughTheRedLoaderContract()
    {
        var target = PreloaderGame.UniqueName("RedTarget");
        TestAssemblies.Library(_game.Interop, target, "Original");
        // RedLoader's own base types are passed, so the patcher is built against the RedLoader
        // contract.
        TestAssemblies.Patcher(_patchers, PreloaderGame.UniqueName("RedPatcher"), "test.red", target + ".dll", "AddedByRedPatcher",
            typeof(BasePatcher), typeof(PatcherPluginInfoAttribute), typeof(TargetAssemblyAttribute));
        var context = new PatcherContext();
        var loaded = new List<string>();
        // The callback records each path it loads, so `loaded` lists exactly the assemblies
        // loaded.
        using var backend = RedAssemblyPatcher.Create(context, (bytes, path) =>
        {
            loaded.Add(path);
            return Assembly.Load(bytes);
        }, Off(), Off(), Off());

        backend.AddPatchersFromDirectory(_patchers);
        backend.LoadAssemblyDirectories([_game.Interop], ["dll"]);
        backend.PatchAndLoad();

        // Only the patched target is loaded.
        Assert.Equal([Path.Combine(_game.Interop, target + ".dll")], loaded);
        Assert.NotNull(context.LoadedAssemblies[target + ".dll"].GetType("AddedByRedPatcher"));
    }

    [Fact]
    public void TypeDiscoveryCachesUnchangedFiles()
    {
        TestAssemblies.Patcher(_patchers, PreloaderGame.UniqueName("CachedRedPatcher"), "test.cached", "Any.dll", "Never",
            typeof(BasePatcher), typeof(PatcherPluginInfoAttribute), typeof(TargetAssemblyAttribute));
        var examined = 0;
        // <Module> returns null and is not counted. There is no assembly filter, and caching is
        // always on.
        Dictionary<string, List<PatcherPluginMetadata>> Find() => RedTypeDiscovery.Find(_patchers, (type, _) =>
        {
            if (type.Name == "<Module>")
                return null;
            examined++;
            return new PatcherPluginMetadata { TypeName = type.FullName };
        }, null, "red", new Mono.Cecil.ReaderParameters(), () => true);

        Find();
        var again = Find();

        // Two calls read the type only once.
        Assert.Equal(1, examined);
        Assert.True(File.Exists(Path.Combine(LoaderEnvironment.CachePath, "red_typeloader.dat")));
        Assert.StartsWith("TestPatchers.CachedRedPatcher", Assert.Single(again.Values.SelectMany(list => list)).TypeName);
    }

    [Fact]
    public void DobbyDetourReportsTheMissingLibraryWhenApplied()
    {
        // Creation succeeds without dobby. The missing library only shows when Apply runs.
        var detour = RedNativeDetourCompatibility.Create(0x2000, (Callback)(static () => { }));

        var error = Assert.Throws<DllNotFoundException>(detour.Apply);

        Assert.Contains("'dobby'", error.Message);
        // A failed Apply leaves the detour unapplied.
        Assert.False(detour.IsApplied);
    }

    [Fact]
    public void RuntimeInvokeHookWithoutGameAssemblyLogsAndStaysOff()
    {
        var output = new StringWriter();
        var previous = Console.Out;
        // Console output is captured here, and the previous writer is restored in finally so later
        // tests write to the real console.
        Console.SetOut(output);
        try
        {
            var started = false;
            // The callback must not run while the hook is off.
            RedChainloaderBootstrap.InstallRuntimeInvokeHook(() => started = true);
            Assert.False(started);
        }
        finally
        {
            Console.SetOut(previous);
        }

        Assert.Contains("Could not locate Il2Cpp game assembly", output.ToString());
    }

    public void Dispose() => _game.Dispose();
}
