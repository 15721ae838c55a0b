// Stand-in for SonsSdk (SonsSdk.MiscPatches): only the members Dortelio calls.
using RedLoader;
using Sons.Multiplayer.Dedicated;

namespace SonsSdk;

/// <summary>The SDK's start-up patches; each hands its call to the bootstrap fallback driver.</summary>
public partial class MiscPatches
{
    public static ConfiguredPatcher<MiscPatches> _patcher = null!;

    private static ISdkBootstrapFallbackDriver Driver => FallbackDrivers.Create<ISdkBootstrapFallbackDriver>("SdkBootstrapFallback");

    public static void Init() => Driver.Initialize();

    public static void DoServerPatches() => Driver.DoServerPatches();

    private static void SonsLaunchStart(SonsLaunch __instance) => Driver.SonsLaunchStart(__instance);

    private static void BeforeServerCreation(DedicatedServerBoostrap __instance) => Driver.BeforeServerCreation(__instance);

    private static void AlterServerName(ref string pszServerName) => Driver.AlterServerName(ref pszServerName);
}
