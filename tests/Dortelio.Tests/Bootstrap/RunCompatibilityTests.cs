extern alias bootstrap;

using GameHost;
using BootstrapEntrypoint = bootstrap::Doorstop.Entrypoint;

namespace Dortelio.Tests.Bootstrap;

/// <summary>
/// RunCompatibility's once-per-process rule, in this process: the bootstrap's entry state and the
/// environment are process-wide.
/// </summary>
[Collection(ProcessCollection.Name)]
public class RunCompatibilityTests
{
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
}
