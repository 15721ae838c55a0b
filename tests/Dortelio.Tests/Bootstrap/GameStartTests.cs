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
        using var run = new GameRun(interop: true).WithFixtures().Start(("DORTELIO_HOST_STATUS", "1"));

        JsonElement adapter = run.State(AdapterState);
        Assert.True(adapter.GetProperty("openAcaiDirectCoreInvocationExecuted").GetBoolean());
        Assert.False(adapter.GetProperty("bepInExIl2CppChainloaderInstanceUsed").GetBoolean());
        Assert.Equal("Internal_ActiveSceneChanged", adapter.GetProperty("directCoreTriggerMethod").GetString());
        Assert.Contains("GameHost: chainloader adapter: direct core executed", run.Output);
        // One copy of the Loader runs, the direct core's in Dortelio/Runtime, not its plugin copy in BepInEx/plugins/OpenACAILoader.
        Assert.Equal("GameHost: Dortelio.Loader loaded from " + Path.Combine(run.Game.RuntimePath, "Dortelio.Loader.dll"),
            Assert.Single(run.Output.Split('\n'), line => line.StartsWith("GameHost: Dortelio.Loader loaded", StringComparison.Ordinal)).TrimEnd());
        Assert.Equal(run.Game.RuntimePath, run.LoaderFolder);
        Assert.Equal("fixture.plugin\n", File.ReadAllText(Path.Combine(run.PluginFolder, "loaded.log")));
        Assert.Equal("Boot\nLoad\nEnable\n", File.ReadAllText(Path.Combine(run.ModFolder, "hooks.log")));
        // The loader's console takes the queued line on a frame and answers it (host commands opted in).
        Assert.Contains("GameHost: console answered: Dortelio Loader: 2 mods. · ready", run.Output);
    }

    [Fact]
    public void ADedicatedServerHostsAWorldThatTheAdminSavesAndAnswersItsAdminOverTheTokenProtectedTcpChannel()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var run = new GameRun(interop: true, server: true).Start(("DORTELIO_HOST_PORT", port.ToString()),
            ("DORTELIO_HOST_TOKEN", "admin-token-0123456789"));

        Assert.Contains("GameHost: TCP channel: {\"id\":null,\"command\":\"auth\",\"ok\":true", run.Output);
        Assert.Contains("GameHost: TCP answered: {\"id\":\"host\",\"command\":\"status\",\"ok\":true", run.Output);
        Assert.Contains("\"dedicatedServer\":true", run.Output);
        // The server hosts a world as the game's server does: the main scene with its clock, whose day the host
        // reads, and the admin's save has the game write the world's save archive.
        Assert.Contains("GameHost: world hosted: scene SonsMain, clock at 1.08:00:00", run.Output);
        Assert.Contains("\"world\":{\"slot\":null,\"day\":1,", run.Output);
        Assert.Contains("GameHost: world save written: " + Path.Combine(run.Game.Root, "Saves", "Multiplayer", "1", "SaveData.zip"), run.Output);
    }

    [Fact]
    public void WithoutADetourLibraryTheTriggerCannotBeArmedAndTheFallbackStartsNoPlugin()
    {
        using var run = new GameRun(interop: true);
        File.Delete(Path.Combine(run.Game.BepInExCorePath, "dobby.so"));
        run.Start();

        JsonElement adapter = run.State(AdapterState);
        Assert.StartsWith("Dortelio direct core invocation trigger setup failed: No native detour provider is available.",
            adapter.GetProperty("directCoreInvocationFallbackReason").GetString());
        Assert.True(adapter.GetProperty("bepInExIl2CppChainloaderInstanceUsed").GetBoolean());
        // The compatibility chainloader cannot patch the export either, so the scene change starts nothing.
        Assert.Contains("openacai-il2cpp-hook-state.json: runtime-invoke-patch-failed", run.Output);
        Assert.Contains("GameHost: Dortelio.Loader not loaded", run.Output);
        Assert.Contains("GameHost: console line \"status\": refused (Commands are unavailable until the Loader is ready.)", run.Output);
    }
}
