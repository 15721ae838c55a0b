using System.Text.Json;

namespace Dortelio.Tests.Bootstrap;

/// <summary>
/// The start as GameHost runs a fresh game: every preloader phase on the generated interop output,
/// the chainloader adapter, then the game's own part. The stand-in GameAssembly is no loadable
/// native library, so the adapter takes the BepInEx IL2CPP chainloader fallback, whose hook is not
/// armed, and no plugin starts.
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
    public void WithoutALoadableGameAssemblyTheFallbackChainloaderStartsNoPlugin()
    {
        using var run = new GameRun(interop: true).Start();

        JsonElement adapter = run.State(AdapterState);
        Assert.Equal("Dortelio chainloader port readiness is incomplete: GameAssembly, il2cpp_runtime_invoke",
            adapter.GetProperty("chainloaderPortPlanDetail").GetString());
        Assert.False(adapter.GetProperty("openAcaiDirectCoreInvocationArmed").GetBoolean());
        Assert.True(adapter.GetProperty("bepInExIl2CppChainloaderInstanceUsed").GetBoolean());
        string hookState = Directory.EnumerateFiles(Path.Combine(run.Game.Root, "BepInEx", "plugins"), "*il2cpp-hook-state.json",
            SearchOption.AllDirectories).Single();
        JsonElement hook = JsonDocument.Parse(File.ReadAllText(hookState)).RootElement;
        Assert.Equal("game-assembly-missing", hook.GetProperty("status").GetString());
        Assert.False(hook.GetProperty("chainloaderExecuted").GetBoolean());
        // The scene change reaches no hook, so the loader never starts and its console stays closed.
        Assert.Contains("GameHost: IL2CPP chainloader: plugins loaded: 0", run.Output);
        Assert.Contains("GameHost: Dortelio.Loader not loaded", run.Output);
        Assert.Contains("GameHost: console line \"status\": refused (Commands are unavailable until the Loader is ready.)", run.Output);
    }
}
