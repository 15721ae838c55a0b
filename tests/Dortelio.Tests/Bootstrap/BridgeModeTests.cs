namespace Dortelio.Tests.Bootstrap;

/// <summary>
/// The start in compatibility-bridge mode: the bridge hands back to the bootstrap, whose preloader
/// creates the BepInEx IL2CPP chainloader; on the first scene change it loads the plugins in
/// BepInEx/plugins, among them the Loader from its plugin folder OpenACAILoader.
/// </summary>
public class BridgeModeTests
{
    [Fact]
    public void TheBridgeStartsTheLoaderAsItsBepInExPluginAndTheLoaderRunsTheNativeMod()
    {
        using var run = new GameRun(interop: true).WithFixtures()
            .Start(("SOLMEREL_BOOTSTRAP_MODE", "compatibility-bridge"), ("DORTELIO_HOST_STATUS", "1"));

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("GameHost: IL2CPP chainloader: plugins loaded: 2 (com.solmerel.sotf.endnightloader, fixture.plugin)", run.Output);
        Assert.Equal(run.Game.LoaderPluginPath, run.LoaderFolder);
        Assert.Equal("fixture.plugin\n", File.ReadAllText(Path.Combine(run.PluginFolder, "loaded.log")));
        Assert.Equal("Boot\nLoad\nEnable\n", File.ReadAllText(Path.Combine(run.ModFolder, "hooks.log")));
        Assert.Contains("GameHost: console answered: Dortelio Loader: 2 mods. · ready", run.Output);
    }
}
