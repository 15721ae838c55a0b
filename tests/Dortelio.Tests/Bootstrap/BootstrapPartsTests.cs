extern alias bootstrap;

using System.Text.Json;
using GameHost;
using BootstrapEntrypoint = bootstrap::Doorstop.Entrypoint;
using EnvironmentBannerWriter = bootstrap::Dortelio.Bootstrap.EnvironmentBannerWriter;
using StdErrRedirector = bootstrap::Dortelio.Bootstrap.StdErrRedirector;

namespace Dortelio.Tests.Bootstrap;

/// <summary>
/// The jobs that a start cannot reach yet (the banner and stderr phases come after the preloader's
/// first phase), and RunCompatibility's once-per-process rule. They run in this process: the console
/// title, standard error and the bootstrap's entry state are process-wide.
/// </summary>
[Collection(ProcessCollection.Name)]
public class BootstrapPartsTests
{
    [Fact]
    public void EnvironmentBannerGoesToThePreloaderLogFromTheManifest()
    {
        using var run = new GameRun();
        File.WriteAllText(Path.Combine(run.Game.RuntimePath, "openacai-loader.manifest.json"),
            JsonSerializer.Serialize(new { name = "Dortelio Test Loader", version = "2.5", runtime = new { dotnetRuntime = "1.0.0" } }));
        var log = new RecordingLogSource();

        var state = EnvironmentBannerWriter.Write(run.Game.Root, run.Game.RuntimePath, log, _ => { });

        Assert.True(state.BannerWritten);
        Assert.Equal("Dortelio Test Loader", state.LoaderName);
        // The title names the running process's executable, as in the game.
        Assert.StartsWith("LogMessage Dortelio Test Loader v2.5", log.Lines[0]);
        Assert.Contains(" by SolmeRel - ", log.Lines[0]);
        Assert.Contains(log.Lines, line => line.StartsWith("LogInfo Loader components: Bootstrap ", StringComparison.Ordinal));
        Assert.Contains(log.Lines, line => line.StartsWith("LogWarning This loader package expects .NET 1.0.0", StringComparison.Ordinal));
    }

    [Fact]
    public void StdErrRedirectTargetsTheBepInExErrorLogOnWindowsOnly()
    {
        string root = Path.Combine(Path.GetTempPath(), "dortelio-bepinex-" + Guid.NewGuid().ToString("N"));
        TestPaths.BepInExRootPath = root;
        var requested = new List<string>();

        var state = StdErrRedirector.Apply((assembly, type) => { requested.Add(assembly + "/" + type); return typeof(TestPaths); }, _ => { });

        Assert.Equal(new[] { "BepInEx.Core/BepInEx.Paths" }, requested);
        Assert.Equal(Path.Combine(root, "ErrorLog.log"), state.ErrorLogPath);
        Assert.Equal(OperatingSystem.IsWindows(), state.Windows);
        Assert.Equal(OperatingSystem.IsWindows(), state.Redirected);
        Assert.Equal(OperatingSystem.IsWindows(), File.Exists(state.ErrorLogPath));
    }

    [Fact]
    public void RunCompatibilityRunsOncePerProcess()
    {
        string root = Path.Combine(Path.GetTempPath(), "dortelio-empty-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        string? processPath = Environment.GetEnvironmentVariable("DOORSTOP_PROCESS_PATH");
        Environment.SetEnvironmentVariable("DOORSTOP_PROCESS_PATH", Path.Combine(root, GameFolder.ExecutableName));
        try
        {
            // The empty folder holds no BepInEx, so the first attempt fails; it still counts.
            Exception? first = Record.Exception(BootstrapEntrypoint.RunCompatibility);
            var second = Assert.Throws<InvalidOperationException>(BootstrapEntrypoint.RunCompatibility);

            Assert.NotNull(first);
            Assert.NotEqual(second.Message, first.Message);
            Assert.Equal("Compatibility startup has already been attempted.", second.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DOORSTOP_PROCESS_PATH", processPath);
            try { Directory.Delete(root, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private static class TestPaths
    {
        public static string BepInExRootPath { get; set; } = "";
    }

    private sealed class RecordingLogSource
    {
        internal List<string> Lines { get; } = new();
        public void LogMessage(object data) => Lines.Add("LogMessage " + data);
        public void LogInfo(object data) => Lines.Add("LogInfo " + data);
        public void LogWarning(object data) => Lines.Add("LogWarning " + data);
    }
}
