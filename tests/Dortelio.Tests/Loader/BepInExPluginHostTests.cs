using BepInEx;
using BepInEx.Unity.IL2CPP;
using Dortelio.Loader;

namespace Dortelio.Tests.Loader;

[Collection(ProcessCollection.Name)]
public sealed class BepInExPluginHostTests
{
    [Fact]
    public void PluginsAreReadAndLoadedUnlessAHardDependencyIsMissing()
    {
        ModInventoryState inventory = ModInventoryScanner.Create(LoaderGame.Root, BepInEx.Paths.PluginPath, []);
        var registry = new BepInExRegistry(null);
        // The host registers plugins through the chainloader's static instance, so the test
        // installs its own registry and clears it in finally before other tests in the collection
        // run.
        IL2CPPChainloader.Instance = registry;
        var warnings = new List<string>();
        try
        {
            BepInExPluginHostResult result = BepInExPluginHost.LoadPlugins(inventory, warnings.Add);

            // Only "fixture.plugin" loads. "fixture.dependent" is left out because its hard
            // dependency "fixture.absent" is not installed, and that is reported as a warning.
            Assert.Equal(1, result.LoadedThisRunCount);
            Assert.Equal(["fixture.plugin"], File.ReadAllLines(LoaderGame.PluginsLog));
            Assert.True(registry.Plugins.ContainsKey("fixture.plugin"));
            Assert.IsAssignableFrom<BasePlugin>(registry.Plugins["fixture.plugin"].Instance);
            Assert.False(registry.Plugins.ContainsKey("fixture.dependent"));
            Assert.Contains(warnings, warning => warning.Contains("fixture.absent"));
        }
        finally
        {
            IL2CPPChainloader.Instance = null;
        }
    }

    [Fact]
    public void CoreRegistersItselfFirstAndASecondCoreIsRefused()
    {
        var registry = new BepInExRegistry(null);

        PluginInfo core = registry.BeginCorePlugin();

        Assert.Equal("com.solmerel.sotf.endnightloader", core.Metadata.GUID);
        Assert.Same(core, Assert.Single(registry.Plugins).Value);
        Assert.Equal(typeof(Plugin).FullName, core.TypeName);
        // The core GUID is already in the registry, so a second core is refused.
        Assert.Throws<ArgumentException>(() => registry.BeginCorePlugin());
    }
}
