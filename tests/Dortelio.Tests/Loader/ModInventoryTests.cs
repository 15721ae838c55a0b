using Dortelio.Loader;

namespace Dortelio.Tests.Loader;

[Collection(ProcessCollection.Name)]
public sealed class ModInventoryTests
{
    [Fact]
    public void ScanFindsEveryFamilyWithItsManifest()
    {
        ModInventoryState inventory = ModInventoryScanner.Create(LoaderGame.Root, BepInEx.Paths.PluginPath, []);

        ModInventoryEntry red = Assert.Single(inventory.Entries, entry => entry.Id == "RedFoo");
        Assert.Equal(("redloader-mod", "Red Foo", "1.0.0", "Tester"), (red.LoaderType, red.Name, red.Version, red.Author));
        Assert.True(red.HasAssembly);
        Assert.Equal("redloader-library", Assert.Single(inventory.Entries, entry => entry.Id == "SharedLib").LoaderType);
        // This dll has no manifest, so it is matched by its file path.
        Assert.Equal("bepinex-plugin", Assert.Single(inventory.Entries, entry => entry.AssemblyPath?.EndsWith("SomePlugin.dll") == true).LoaderType);
        ModInventoryEntry good = Assert.Single(inventory.Entries, entry => entry.Id == "fixture.good");
        Assert.Equal("openacai-mod", good.LoaderType);
        Assert.Equal(Path.Combine(LoaderGame.NativeMods, "good", "GoodMod.dll"), good.AssemblyPath);
        Assert.Equal((1, 1, 2), (inventory.Summary.Libraries, inventory.Summary.LegacyRedLoader, inventory.Summary.LegacyBepInEx));
    }

    [Fact]
    public void ManifestThatIsNotJsonIsReportedAndLeftOut()
    {
        ModInventoryState inventory = ModInventoryScanner.Create(LoaderGame.Root, BepInEx.Paths.PluginPath, []);

        Assert.DoesNotContain(inventory.Entries, entry => entry.PackagePath?.EndsWith("broken") == true);
        // One unreadable manifest marks discovery incomplete. The other mods are still listed.
        Assert.False(inventory.DiscoveryComplete);
        Assert.Contains(inventory.DiscoveryErrors, error => error.Contains(Path.Combine("broken", "openacai.mod.json")));
    }
}
