using Dortelio.Loader;

namespace Dortelio.Tests.Loader;

/// <summary>The automatic game fixes on the stand-in game, whose build matches no pinned hash.</summary>
[Collection(ProcessCollection.Name)]
public sealed class GameFixesTests
{
    [Fact]
    public void WorldLifecycleFixesWaitForHarmonySupportAndInstallOnce()
    {
        _ = LoaderGame.Root;
        var warnings = new List<string>();

        // Nothing published Harmony support in this process, so it reads as not ready.
        GameLifecycleFixes.InstallHarmonyPatches(HarmonySupport.CreateState(), warnings.Add);
        GameLifecycleFixes.InstallHarmonyPatches(HarmonySupport.CreateState(), warnings.Add);

        Assert.Equal(["World lifecycle fixes are unavailable: Harmony support is not ready."], warnings);
    }

    [Fact]
    public void EntrypointlessPortIsOffByDefaultOnNet10()
    {
        string path = Path.Combine(LoaderGame.Root, "Mods", "FasterLogs.dll");
        File.WriteAllBytes(path, []);
        var warnings = new List<string>();
        try
        {
            Environment.SetEnvironmentVariable("SOLMEREL_ENABLE_ENTRYPOINTLESS_REDLOADER_PORTS", null);
            EntrypointlessModPorts.Apply(warnings.Add);
        }
        finally
        {
            File.Delete(path);
        }

        string warning = Assert.Single(warnings);
        Assert.StartsWith("Entrypointless RedLoader mod ports are disabled on", warning);
        Assert.EndsWith("SOLMEREL_ENABLE_ENTRYPOINTLESS_REDLOADER_PORTS=1 for diagnostics.", warning);
    }
}
