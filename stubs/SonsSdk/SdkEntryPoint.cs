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

    /// <summary>
    /// The SDK's start: the registered lifecycle driver sets the SDK's events up at the late start
    /// and builds the SDK's UI once the SDK is initialized.
    /// </summary>
    public void InitAfterUnity(bool createModManagerUi)
    {
        InitializedAfterUnity = true;
        CreatedModManagerUi = createModManagerUi;
        if (SdkEvents.LifecycleDriver is not { } driver) return;
        GlobalEvents.OnApplicationLateStart.Subscribe(driver.OnApplicationLateStart, 0, true);
        SdkEvents.OnSdkInitialized.Subscribe(() => driver.OnSdkInitialized(createModManagerUi), 0, true);
    }
}
