using System.Runtime.InteropServices;
using System.Text;

namespace Dortelio.Tests.Bootstrap;

/// <summary>
/// Each test starts the stand-in game, whose Doorstop host stand-in calls Doorstop.Entrypoint.Start.
/// Until Dortelio.Preloader builds, the preloader phases stop at the first one that needs it.
/// </summary>
public class BootstrapStartTests
{
    private const string BootstrapState = "solmerel-bootstrap-state.json";
    private const string ChainloaderState = "openacai-chainloader-state.json";
    private static readonly string[] PhasesBeforePreloader =
        { "openacai.harmony-backend", "openacai.console-output-redirect", "openacai.unity-info", "openacai.console-manager" };

    [Fact]
    public void NativeStartRunsThePhasesInOrderAndWritesTraceAndStateFiles()
    {
        using var run = new GameRun().Start();

        Assert.Equal("solmerel-native", run.State(BootstrapState).GetProperty("mode").GetString());
        string[] statuses = run.PhaseStatuses();
        int ready = statuses.TakeWhile(status => status == "READY").Count();
        Assert.True(ready >= PhasesBeforePreloader.Length, string.Join(", ", statuses));
        // The runner stops at the first failure: one FAILED phase, the rest never started.
        Assert.Equal(statuses.Skip(ready).Select((_, index) => index == 0 ? "FAILED" : "PENDING"), statuses.Skip(ready));
        string finalStatus = ready == statuses.Length ? "READY" : "FAILED";
        Assert.Equal(finalStatus == "READY" ? 0 : 1, run.ExitCode);
        Assert.Equal(finalStatus, run.State(BootstrapState).GetProperty("status").GetString());
        Assert.Equal(finalStatus, run.PreloaderState.GetProperty("status").GetString());
        // Each phase's state is read under the names its writer sets.
        Assert.All(new[] { "openAcaiHarmonyBackendOwned", "openAcaiConsoleOutputRedirectOwned", "openAcaiConsoleManagerOwned" },
            name => Assert.True(run.PreloaderState.GetProperty(name).GetBoolean(), name));
        // The chainloader boundary looks for the preloader state under the name the runner writes.
        Assert.True(run.State(ChainloaderState).GetProperty("il2CppPreloaderStateFileExists").GetBoolean());
        string trace = run.TraceLog;
        Assert.Contains("Dortelio bootstrap entered; mode solmerel-native.", trace);
        int[] started = PhasesBeforePreloader.Select(name => trace.IndexOf("phase started: " + name, StringComparison.Ordinal)).ToArray();
        Assert.All(started, index => Assert.True(index >= 0));
        Assert.Equal(started.Order(), started);
    }

    [Fact]
    public void CompatibilityBridgeModeHandsOverToTheBridgeAndComesBackThroughRunCompatibility()
    {
        using var run = new GameRun().Start(("SOLMEREL_BOOTSTRAP_MODE", "compatibility-bridge"));

        Assert.Contains("Loading compatibility bridge " + Path.Combine(run.Game.BepInExCorePath, "BepInEx.Unity.IL2CPP.dll"), run.TraceLog);
        // Only RunCompatibility runs the preloader in the bridge's mode.
        Assert.Equal("compatibility-bridge", run.PreloaderState.GetProperty("mode").GetString());
        Assert.All(PhasesBeforePreloader, name => Assert.Equal("READY", run.PhaseStatus(name)));
    }

    [Fact]
    public void CompatibilityBridgeModeFailsWhenTheBridgeIsMissing()
    {
        using var run = new GameRun();
        File.Delete(Path.Combine(run.Game.BepInExCorePath, "BepInEx.Unity.IL2CPP.dll"));
        run.Start(("SOLMEREL_BOOTSTRAP_MODE", "compatibility-bridge"));

        Assert.Equal(1, run.ExitCode);
        Assert.Equal("System.IO.FileNotFoundException", run.State(BootstrapState).GetProperty("exceptionType").GetString());
        Assert.Equal("FAILED", run.State(ChainloaderState).GetProperty("status").GetString());
    }

    [Fact]
    public void UnsupportedModeFailsWithTheExceptionInTheStateFiles()
    {
        using var run = new GameRun().Start(("SOLMEREL_BOOTSTRAP_MODE", "bogus"));

        Assert.Equal(1, run.ExitCode);
        Assert.Contains("System.InvalidOperationException: Unsupported Dortelio bootstrap mode: bogus.", run.Output);
        var state = run.State(BootstrapState);
        Assert.Equal("FAILED", state.GetProperty("status").GetString());
        Assert.Equal("System.InvalidOperationException", state.GetProperty("exceptionType").GetString());
        Assert.Equal("Unsupported Dortelio bootstrap mode: bogus.", state.GetProperty("detail").GetString());
        var chainloader = run.State(ChainloaderState);
        Assert.Equal("FAILED", chainloader.GetProperty("status").GetString());
        Assert.False(chainloader.GetProperty("pluginExecutionStarted").GetBoolean());
        Assert.False(File.Exists(Path.Combine(run.Game.RuntimePath, "openacai-il2cpp-preloader-state.json")));
    }

    [Fact]
    public void LegacyFoldersMoveToDortelioUnlessDortelioHasThemAlready()
    {
        using var run = new GameRun();
        string legacy = Path.Combine(run.Game.Root, "OpenACAI");
        Directory.CreateDirectory(Path.Combine(legacy, "Mods", "Sample"));
        File.WriteAllText(Path.Combine(legacy, "Mods", "Sample", "sample.dll"), "mod");
        Directory.CreateDirectory(Path.Combine(legacy, "UserData"));
        File.WriteAllText(Path.Combine(legacy, "UserData", "settings.cfg"), "legacy");
        Directory.CreateDirectory(Path.Combine(run.Game.Root, "Dortelio", "UserData"));
        run.Start();

        Assert.True(File.Exists(Path.Combine(run.Game.Root, "Dortelio", "Mods", "Sample", "sample.dll")));
        Assert.True(File.Exists(Path.Combine(legacy, "UserData", "settings.cfg")));
        var migration = run.State(BootstrapState).GetProperty("rootMigration");
        Assert.Equal((1, 1, 0), (migration.GetProperty("moved").GetInt32(), migration.GetProperty("skipped").GetInt32(), migration.GetProperty("failed").GetInt32()));
    }

    [Fact]
    public void AssembliesResolveFromTheSearchFoldersBeyondBepInExCore()
    {
        using var run = new GameRun();
        run.Move("BepInEx/core/BepInEx.Core.dll", "Dortelio/Runtime/Compatibility/BepInEx.Core.dll");
        run.Move("BepInEx/core/BepInEx.Unity.Common.dll", "BepInEx/patchers/BepInEx.Unity.Common.dll");
        run.Move("BepInEx/core/MonoMod.Core.dll", "BepInEx/plugins/OpenACAILoader/MonoMod.Core.dll");
        run.Start();

        Assert.All(PhasesBeforePreloader, name => Assert.Equal("READY", run.PhaseStatus(name)));
        Assert.NotEqual("", run.PreloaderState.GetProperty("monoModCoreAssemblyVersion").GetString());
    }

    [Fact]
    public void BepInExPathsAreFilledFromTheDoorstopVariables()
    {
        using var run = new GameRun().Start();

        var state = run.PreloaderState;
        Assert.Equal(run.Game.ExecutablePath, state.GetProperty("unityInfoExecutablePath").GetString());
        Assert.Equal(run.Game.Root, state.GetProperty("unityInfoGameRootPath").GetString());
        Assert.Equal(run.Game.DataPath, state.GetProperty("unityInfoGameDataPath").GetString());
        Assert.Equal(Path.GetFullPath(RuntimeEnvironment.GetRuntimeDirectory()), state.GetProperty("unityInfoManagedPath").GetString());
    }

    [Fact]
    public void StartFailsWithoutAGameDataFolder()
    {
        using var run = new GameRun();
        Directory.Delete(run.Game.DataPath, true);
        run.Start();

        Assert.Equal(1, run.ExitCode);
        Assert.Equal("System.IO.DirectoryNotFoundException", run.State(BootstrapState).GetProperty("exceptionType").GetString());
        Assert.False(File.Exists(Path.Combine(run.Game.RuntimePath, "openacai-il2cpp-preloader-state.json")));
    }

    [Theory]
    [InlineData("globalgamemanagers", 48, "globalgamemanagers")]
    [InlineData("data.unity3d", 18, "data.unity3d")]
    [InlineData(null, 0, "default")]
    public void UnityVersionIsReadFromTheDataFiles(string? file, int offset, string source)
    {
        using var run = new GameRun();
        File.Delete(Path.Combine(run.Game.DataPath, "globalgamemanagers"));
        if (file is not null)
        {
            byte[] content = new byte[offset + 32];
            Encoding.ASCII.GetBytes("2021.3.45f1").CopyTo(content, offset);
            File.WriteAllBytes(Path.Combine(run.Game.DataPath, file), content);
        }
        run.Start();

        var state = run.PreloaderState;
        Assert.Equal(source, state.GetProperty("unityInfoVersionSource").GetString());
        Assert.Equal(file is null ? "" : "2021.3.45f1", state.GetProperty("unityInfoVersionRaw").GetString());
        Assert.Equal("READY", run.PhaseStatus("openacai.unity-info"));
    }

    [Theory]
    [InlineData(null, null, null, "default", "auto")]
    [InlineData("SOLMEREL_HARMONY_BACKEND", "Cecil", "HarmonyBackend = dynamicmethod", "solmerel-environment", "cecil")]
    [InlineData("SOLMEREL_MONOMOD_DMD_TYPE", "dynamic", null, "solmerel-dmd-environment", "dynamicmethod")]
    [InlineData("MONOMOD_DMD_TYPE", "bogus", null, "monomod-environment", "auto")]
    [InlineData(null, null, "HarmonyBackend = 'Method-Builders'", "bepinex-config", "methodbuilder")]
    public void HarmonyBackendComesFromTheVariablesThenBepInExCfg(string? variable, string? value, string? preloaderSetting, string source, string backend)
    {
        using var run = new GameRun();
        if (preloaderSetting is not null)
            File.WriteAllText(Path.Combine(run.Game.Root, "BepInEx", "config", "BepInEx.cfg"), "[Logging]\nHarmonyBackend = cecil\n\n[Preloader]\n# comment\n" + preloaderSetting + "\n");
        run.Start(variable is null ? Array.Empty<(string, string)>() : new[] { (variable, value!) });

        var state = run.PreloaderState;
        Assert.Equal(source, state.GetProperty("harmonyBackendSource").GetString());
        Assert.Equal(backend, state.GetProperty("harmonyBackend").GetString());
        Assert.Equal(backend != "auto", state.GetProperty("harmonyBackendEnvironmentApplied").GetBoolean());
    }

    [Fact]
    public void UnsupportedDortelioHarmonyBackendFailsTheFirstPhase()
    {
        using var run = new GameRun().Start(("SOLMEREL_HARMONY_BACKEND", "bogus"));

        Assert.Equal(1, run.ExitCode);
        Assert.Equal("FAILED", run.PhaseStatus("openacai.harmony-backend"));
        Assert.Equal("System.ArgumentOutOfRangeException", run.PreloaderState.GetProperty("exceptionType").GetString());
    }

    [Fact]
    public void ConsoleOutputGoesThroughTheLoggingWriterAndStillReachesTheConsole()
    {
        using var run = new GameRun().Start();

        var state = run.PreloaderState;
        Assert.True(state.GetProperty("consoleWriterInstalled").GetBoolean());
        Assert.Equal("BepInEx.Logging.ManualLogSource", state.GetProperty("consoleLogSourceType").GetString());
        // Console.SetOut wraps the writer in the runtime's synchronized writer.
        Assert.True(state.GetProperty("consoleWriterWrappedByRuntime").GetBoolean());
        Assert.Contains("GameHost: Doorstop.Entrypoint.Start", run.Output);
    }
}
