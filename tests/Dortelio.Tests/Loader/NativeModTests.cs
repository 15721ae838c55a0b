using Dortelio.Loader;

namespace Dortelio.Tests.Loader;

[Collection(ProcessCollection.Name)]
public sealed class NativeModTests
{
    private static ModInventoryState Scan() => ModInventoryScanner.Create(LoaderGame.Root, BepInEx.Paths.PluginPath, []);

    [Fact]
    public void StartupRunsTheHooksOfModsThatPassTheirChecks()
    {
        // Boot is the entry method, then the lifecycle hooks Load and Enable run in that order.
        ModRuntime.Load(Scan(), ownedDriverActive: true);

        Assert.Equal(["Boot", "Load", "Enable"], File.ReadAllLines(LoaderGame.GoodHooksLog));
        ModRuntimeEntry good = Assert.Single(ModRuntime.State.Mods, mod => mod.ModId == "fixture.good");
        Assert.True(good.Loaded);
        ModRuntimeEntry needy = Assert.Single(ModRuntime.State.Mods, mod => mod.ModId == "fixture.needy");
        Assert.True(needy.Failed);
        Assert.Contains("fixture.absent", needy.Detail);
        ModRuntimeEntry shadowed = Assert.Single(ModRuntime.State.Mods, mod => mod.ModId == "fixture.shadowed");
        Assert.True(shadowed.Failed);
        // The runtime already bound NativeModFixture from the test folder, not this package's
        // copy.
        Assert.Contains("different native assembly", shadowed.Detail);
        // Only "good" loads.
        Assert.Equal(1, ModRuntime.State.LoadedCount);
    }

    [Fact]
    public void MissingDependencyBlocksTheDependentInThePlan()
    {
        ModCandidateSnapshot[] candidates = ModHost.GetStartupCandidates(Scan());

        // Planning works on the candidates alone. Nothing is loaded.
        ModDependencyPlan plan = ModDependencies.Plan(candidates);

        ModCandidateSnapshot needy = Assert.Single(candidates, candidate => candidate.ModId == "fixture.needy");
        Assert.Equal("Required native mod 'fixture.absent' has no enabled executable candidate.", plan.Issues[needy]);
        Assert.DoesNotContain(plan.Issues.Keys, candidate => candidate.ModId == "fixture.good");
    }

    [Fact]
    public void ManifestChangedAfterTheScanIsRefused()
    {
        ModCandidateSnapshot needy = Assert.Single(ModHost.GetStartupCandidates(Scan()), candidate => candidate.ModId == "fixture.needy");
        string text = File.ReadAllText(needy.ManifestPath);
        try
        {
            // Any edit after the scan, here the version, must be refused before the mod runs. The
            // file is restored because other tests scan it.
            File.WriteAllText(needy.ManifestPath, text.Replace("\"1.0.0\"", "\"1.0.1\""));

            Assert.ThrowsAny<Exception>(() => ModHost.RequireUnchangedManifest(needy));
        }
        finally
        {
            File.WriteAllText(needy.ManifestPath, text);
        }
    }
}
