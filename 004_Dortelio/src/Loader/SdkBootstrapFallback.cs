/*
 * Installs the SDK's launch and dedicated-server Harmony patches and supplies the prefix bodies
 * they name. Initialize builds the shared patcher first, since every later patch goes through it,
 * and applies the server patches only on a dedicated server.
 */
using Sons.Multiplayer.Dedicated;
using Steamworks;

namespace Dortelio.Loader;

internal sealed class SdkBootstrapFallback : SonsSdk.ISdkBootstrapFallbackDriver
{
    private static readonly SdkBootstrapFallback Driver = new();

    internal static SonsSdk.ISdkBootstrapFallbackDriver Create() => Driver;

    public void Initialize()
    {
        SonsSdk.MiscPatches._patcher = new(SonsSdk.SdkEntryPoint.Harmony);
        SonsSdk.MiscPatches._patcher.Prefix<SonsLaunch>(nameof(SonsLaunch.Start), nameof(SonsLaunchStart));

        if (RedLoader.Utils.LoaderEnvironment.IsDedicatedServer)
            SonsSdk.MiscPatches.DoServerPatches();
    }

    public void DoServerPatches()
    {
        PlayerLimitPatch.TryApply();
        SonsSdk.MiscPatches._patcher.Prefix<DedicatedServerBoostrap>(nameof(DedicatedServerBoostrap.CreateDedicated), nameof(BeforeServerCreation));
        SonsSdk.MiscPatches._patcher.Prefix(typeof(SteamGameServer), nameof(SteamGameServer.SetServerName), nameof(AlterServerName));
    }

    /// <summary>
    /// Sets the title scene loader's delay to zero before SonsLaunch.Start runs.
    /// </summary>
    public void SonsLaunchStart(SonsLaunch __instance) =>
        __instance._titleSceneLoader._delay = 0f;

    /// <summary>
    /// Starts dedicated SDK initialization before the server is created.
    /// </summary>
    public void BeforeServerCreation(DedicatedServerBoostrap __instance) =>
        SonsSdk.MainInitializer.InitDedicatedServer();

    public void AlterServerName(ref string pszServerName)
    {
        // Changing the ref argument in a prefix changes the name the server receives, e.g. "Camp"
        // becomes "<color=red>[MODDED]</color> Camp".
        pszServerName = $"<color=red>[MODDED]</color> {pszServerName}";
    }

    public void PatchMaxPlayerLimit() => PlayerLimitPatch.Apply();
}
