// Stand-in for SonsSdk (SonsSdk.SdkEntryPoint): only the members Dortelio calls.
using HarmonyLib;
using RedLoader;

namespace SonsSdk;

/// <summary>The SDK's mod processor: hands out the registered mods and keeps the SDK's Harmony instance.</summary>
public partial class SdkEntryPoint : IModProcessor
{
    public static readonly Harmony Harmony = new("SonsSdk");

    public bool InitializedAfterUnity { get; private set; }

    public bool CreatedModManagerUi { get; private set; }

    public List<ModBase> LoadPlugins() => new(ModBase.RegisteredMelons);

    public void InitAfterUnity(bool createModManagerUi)
    {
        InitializedAfterUnity = true;
        CreatedModManagerUi = createModManagerUi;
    }
}
