// Stand-in for SonsSdk (SonsSdk.ISdkBootstrapFallbackDriver): the members its Dortelio implementers provide.
using Sons.Multiplayer.Dedicated;

namespace SonsSdk;

public partial interface ISdkBootstrapFallbackDriver
{
    void Initialize();

    void DoServerPatches();

    void SonsLaunchStart(SonsLaunch __instance);

    void BeforeServerCreation(DedicatedServerBoostrap __instance);

    void AlterServerName(ref string pszServerName);

    void PatchMaxPlayerLimit();
}
