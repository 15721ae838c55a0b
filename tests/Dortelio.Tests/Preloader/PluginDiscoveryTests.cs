using BepInEx;
using BepInEx.Unity.IL2CPP;
using Dortelio.Preloader;
using Mono.Cecil;

namespace Dortelio.Tests.Preloader;

/// <summary>
/// The chainloader's discovery of BepInEx plugins in BepInEx/plugins (Cecil scan with its type
/// cache) and their ordering by dependency, as the chainloader calls them.
/// </summary>
[Collection(ProcessCollection.Name)]
public sealed class PluginDiscoveryTests : IDisposable
{
    private readonly PreloaderGame _game = new();
    private int _examined;

    private Dictionary<string, List<PluginInfo>> Find(bool cache = true)
    {
        // References to BepInEx resolve from the test output folder.
        using var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(AppContext.BaseDirectory);
        // Only assemblies that pass the BepInEx.Core check are read. The "chainloader" name gives
        // the cache file chainloader_typeloader.dat. The last argument switches caching on or off.
        return CompatibilityTypeDiscovery.Find(Paths.PluginPath,
            (type, path) =>
            {
                // <Module> is left out of the count, so _examined counts plugin types read fresh.
                // Types taken from the cache are never counted.
                if (type.Name != "<Module>")
                    _examined++;
                return CompatibilityPluginCatalog.Read(type, path, typeof(BasePlugin));
            },
            assembly => CompatibilityPluginCatalog.HasPlugins(assembly, "BepInEx.Core"),
            "chainloader", new ReaderParameters { AssemblyResolver = resolver }, () => cache);
    }

    /// <summary>
    /// The empty dictionary means no plugins are loaded already. A null errors list is replaced by
    /// a throwaway list.
    /// </summary>
    private static IList<PluginInfo> Order(IEnumerable<PluginInfo> plugins, List<string>? errors = null) =>
        CompatibilityPluginCatalog.Order(plugins.ToList(), new Dictionary<string, PluginInfo>(), errors ?? [],
            typeof(Paths).Assembly.GetName().Version!);

    [Fact]
    public void PluginsAreFoundAndOrderedAfterTheirDependencies()
    {
        // First depends on test.second, so Second must come first whatever order the files are
        // found in.
        TestAssemblies.Plugin(Paths.PluginPath, "First", typeof(BasePlugin), "test.first", "1.0.0", "test.second");
        TestAssemblies.Plugin(Paths.PluginPath, "Second", typeof(BasePlugin), "test.second", "1.0.0");

        var found = Find();

        Assert.Equal(["test.second", "test.first"], Order(found.Values.SelectMany(list => list)).Select(plugin => plugin.Metadata.GUID));
    }

    [Fact]
    public void UnchangedFilesAreTakenFromTheCache()
    {
        TestAssemblies.Plugin(Paths.PluginPath, "Cached", typeof(BasePlugin), "test.cached", "2.0.0");
        Find();
        var examinedFirst = _examined;

        var again = Find();

        // One plugin type was read on the first call and none on the second.
        Assert.Equal(1, examinedFirst);
        Assert.Equal(examinedFirst, _examined);
        Assert.True(File.Exists(Path.Combine(Paths.CachePath, "chainloader_typeloader.dat")));
        Assert.Equal("test.cached", Assert.Single(again.Values.SelectMany(list => list)).Metadata.GUID);
    }

    [Fact]
    public void AChangedFileIsScannedAgain()
    {
        TestAssemblies.Plugin(Paths.PluginPath, "Changing", typeof(BasePlugin), "test.changing", "1.0.0");
        Find();
        // Rewriting the same file under a new version no longer matches its cache entry. The total
        // of 2 counts both scans.
        TestAssemblies.Plugin(Paths.PluginPath, "Changing", typeof(BasePlugin), "test.changing", "1.1.0");

        var again = Find();

        Assert.Equal(2, _examined);
        Assert.Equal("1.1.0", Assert.Single(again.Values.SelectMany(list => list)).Metadata.Version.ToString());
    }

    [Fact]
    public void OlderDuplicatesAreDropped()
    {
        TestAssemblies.Plugin(Paths.PluginPath, "OldCopy", typeof(BasePlugin), "test.copy", "1.0.0");
        TestAssemblies.Plugin(Paths.PluginPath, "NewCopy", typeof(BasePlugin), "test.copy", "1.2.0");
        var errors = new List<string>();

        // With the cache off, both copies are read. The newer version wins, and the drop is not
        // recorded as an error.
        var ordered = Order(Find(cache: false).Values.SelectMany(list => list), errors);

        Assert.Equal("1.2.0", Assert.Single(ordered).Metadata.Version.ToString());
        Assert.Empty(errors);
    }

    [Fact]
    public void TypesThatAreNotPluginsAndInvalidGuidsAreSkipped()
    {
        TestAssemblies.Library(Paths.PluginPath, "NoPlugins", "Helper");
        // The GUID contains a space and '!', so it is rejected.
        TestAssemblies.Plugin(Paths.PluginPath, "BadGuid", typeof(BasePlugin), "bad guid!", "1.0.0");

        var found = Find(cache: false);

        Assert.Empty(found.Values.SelectMany(list => list));
    }

    public void Dispose() => _game.Dispose();
}
