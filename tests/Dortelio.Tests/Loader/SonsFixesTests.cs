using Dortelio.Loader;

namespace Dortelio.Tests.Loader;

/// <summary>The placement collision and impact audio fixes on the stand-in game.</summary>
[Collection(ProcessCollection.Name)]
public sealed class SonsFixesTests
{
    [Fact]
    public void PlacementAndImpactFixesWaitForHarmonySupportAndInstallOnce()
    {
        _ = LoaderGame.Root;
        var warnings = new List<string>();

        // Nothing published Harmony support in this process, so it reads as not ready; the second
        // call of each installer returns at once.
        PlacementCollisionPatch.InstallHarmonyPatch(HarmonySupport.CreateState(), warnings.Add);
        PlacementCollisionPatch.InstallHarmonyPatch(HarmonySupport.CreateState(), warnings.Add);
        ImpactAudioPatch.InstallHarmonyPatch(HarmonySupport.CreateState(), warnings.Add);
        ImpactAudioPatch.InstallHarmonyPatch(HarmonySupport.CreateState(), warnings.Add);

        Assert.Equal(
            [
                "Placement collision fix is unavailable: Harmony support is not ready.",
                "Impact audio fix is unavailable: Harmony support is not ready."
            ],
            warnings);
    }
}
