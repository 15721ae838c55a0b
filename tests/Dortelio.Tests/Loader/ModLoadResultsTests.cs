using Dortelio.Loader;

namespace Dortelio.Tests.Loader;

[Collection(ProcessCollection.Name)]
public sealed class ModLoadResultsTests
{
    [Fact]
    public void ModsThatFailedToLoadCountAsIssuesOnTheMenuHome()
    {
        ModInventoryState inventory = ModInventoryScanner.Create(LoaderGame.Root, BepInEx.Paths.PluginPath, []);
        ModRuntime.Load(inventory, ownedDriverActive: true);

        MenuPage home = MenuViewBuilder.BuildHome(MenuState.ViewState, inventory, []);

        // "needy" (a missing dependency) and "shadowed" (another assembly bound) were found fine but failed to load.
        Assert.Equal("2", Assert.Single(home.Sections[0].Rows[0].Stats, stat => stat.Label == "Issues").Value);
    }
}
