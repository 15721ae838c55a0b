using System.Text.Json;

namespace Dortelio.Tests.Bootstrap;

/// <summary>
/// The start as GameHost runs a fresh game: every preloader phase on the generated interop output,
/// the chainloader adapter, then the game's own part. The game folder carries the native
/// GameAssembly and Dobby stand-ins, so the adapter arms its direct core trigger on
/// il2cpp_runtime_invoke and the engine's first scene change starts the loader.
/// </summary>
public class GameStartTests
{
    private const string AdapterState = "openacai-il2cpp-chainloader-state.json";

    [Fact]
    public void AFreshGameRunsEveryPhaseThenPlaysToACleanQuit()
    {
        using var run = new GameRun(interop: true).Start();

        Assert.Equal(0, run.ExitCode);
        Assert.All(run.PhaseStatuses(), status => Assert.Equal("READY", status));
        Assert.Equal("READY", run.State("solmerel-bootstrap-state.json").GetProperty("status").GetString());
        Assert.Equal("READY", run.State(AdapterState).GetProperty("status").GetString());
        Assert.Contains("GameHost: first scene change: active scene SonsTitleScene", run.Output);
        Assert.Contains("GameHost: ran 120 frames", run.Output);
        Assert.Contains("GameHost: quit", run.Output);
    }

    [Fact]
    public void TheFirstSceneChangeRunsTheLoaderCoreThroughTheHookedRuntimeInvoke()
    {
        using var run = new GameRun(interop: true);
        string plugins = Path.Combine(run.Game.Root, "BepInEx", "plugins", "Fixture");
        Directory.CreateDirectory(plugins);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "BepInExPluginFixture.dll"), Path.Combine(plugins, "BepInExPluginFixture.dll"));
        run.Start(("DORTELIO_HOST_STATUS", "1"));

        JsonElement adapter = run.State(AdapterState);
        Assert.True(adapter.GetProperty("openAcaiDirectCoreInvocationExecuted").GetBoolean());
        Assert.False(adapter.GetProperty("bepInExIl2CppChainloaderInstanceUsed").GetBoolean());
        Assert.Equal("Internal_ActiveSceneChanged", adapter.GetProperty("directCoreTriggerMethod").GetString());
        Assert.Contains("GameHost: chainloader adapter: direct core executed", run.Output);
        Assert.Contains("GameHost: Dortelio.Loader loaded", run.Output);
        Assert.Equal("fixture.plugin\n", File.ReadAllText(Path.Combine(plugins, "loaded.log")));
        // The loader's console takes the queued line on a frame and answers it (host commands opted in).
        Assert.Contains("GameHost: console answered: Dortelio Loader: 1 mod. · ready", run.Output);
    }
}
