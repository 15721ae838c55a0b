// Stand-in for SonsSdk (SonsSdk.SdkEvents): only the members Dortelio calls.
using System.Collections;
using System.Reflection;
using HarmonyLib;
using RedLoader;
using Sons.Gui;
using Sons.Inventory;
using Sons.Save;

namespace SonsSdk;

/// <summary>
/// The SDK's game events; the Loader's drivers invoke them. The lifecycle driver the host installs
/// with SetLifecycleDriver runs the SDK's callbacks; without one the event fallback driver does.
/// </summary>
public static partial class SdkEvents
{
    private static ISdkLifecycleDriver? _lifecycleDriver;
    private static ISdkEventFallbackDriver? _eventFallback;

    /// <summary>Set once the event setup of Init completed.</summary>
    public static bool _isInitialized;

    /// <summary>Set once OnAfterSpawn fired in the current world.</summary>
    public static bool _onAfterSpawnCalled;

    /// <summary>Every frame while the player is in a world.</summary>
    public static readonly MelonEvent OnInWorldUpdate = new();

    /// <summary>When one of the game's scenes was initialized.</summary>
    public static readonly MelonEvent<ESonsScene> OnSonsSceneInitialized = new();

    /// <summary>When the SDK's services are up, before the late event.</summary>
    public static readonly MelonEvent OnSdkInitialized = new();

    public static readonly MelonEvent OnSdkLateInitialized = new();

    /// <summary>Once when the SDK's initialization ends: null on success, else the failure.</summary>
    public static readonly MelonEvent<Exception?> OnSdkInitializationCompleted = new();

    public static readonly MelonEvent OnGameActivated = new();

    public static readonly MelonEvent OnAfterSpawn = new();

    public static readonly MelonEvent<PauseMenu> OnPauseMenuAvailable = new();

    public static readonly MelonEvent<PauseMenu> OnPauseMenuOpened = new();

    public static readonly MelonEvent<PauseMenu> OnPauseMenuClosed = new();

    public static readonly MelonEvent<ItemInstance.ItemInstanceAndCount> OnItemPickup = new();

    public static readonly MelonEvent<ItemInstance> OnItemConsumed = new();

    public static readonly MelonEvent<int> OnItemCrafted = new();

    public static readonly MelonEvent OnArmorEquipped = new();

    public static readonly MelonEvent<WorldSimActor> OnWorldSimActorAdded = new();

    public static readonly MelonEvent<WorldSimActor> OnWorldSimActorRemoved = new();

    public static readonly MelonEvent<bool> OnCheatsEnabledChanged = new();

    public static readonly MelonEvent BeforeLoadSave = new();

    public static readonly MelonEvent AfterLoadSave = new();

    public static readonly MelonEvent BeforeSaveLoading = new();

    /// <summary>After a save; the argument tells whether only the player was saved.</summary>
    public static readonly MelonEvent<bool> AfterSaveLoading = new();

    /// <summary>The installed lifecycle driver, or null.</summary>
    public static ISdkLifecycleDriver? LifecycleDriver => _lifecycleDriver;

    private static ISdkEventFallbackDriver EventFallback =>
        _eventFallback ??= FallbackDrivers.Create<ISdkEventFallbackDriver>("SdkEventFallback");

    public static void SetLifecycleDriver(ISdkLifecycleDriver? driver) => _lifecycleDriver = driver;

    /// <summary>The lifecycle driver that registers the game events and patches, or null when the fallback does.</summary>
    public static ISdkLifecycleDriver? BeginLifecycleSetup() => _lifecycleDriver;

    /// <summary>Sets up the SDK's events once.</summary>
    public static void Init() => EventFallback.Initialize();

    public static void OnSceneWasInitialized(int sceneIndex, string sceneName)
    {
        if (_lifecycleDriver != null) _lifecycleDriver.OnSceneInitialized(sceneIndex, sceneName);
        else EventFallback.OnSceneInitialized(sceneIndex, sceneName);
    }

    public static void OnUpdateInternal()
    {
        if (_lifecycleDriver != null) _lifecycleDriver.OnUpdate();
        else EventFallback.OnUpdate();
    }

    public static void OnGameActivation() => EventFallback.OnGameActivation();

    public static IEnumerator WaitForPauseMenu() => EventFallback.WaitForPauseMenu();

    public static void SonsEventsOnItemPickedUp(Il2CppSystem.Object value) => EventFallback.OnItemPickedUp(value);

    public static void SonsEventsOnGameStart(Il2CppSystem.Object value) => EventFallback.OnGameStart(value);

    public static void SonsEventOnItemCrafted(Il2CppSystem.Object value) => EventFallback.OnItemCrafted(value);

    public static void SonsEventOnItemConsumed(Il2CppSystem.Object value) => EventFallback.OnItemConsumed(value);

    public static void SonsEventOnArmorEquipped(Il2CppSystem.Object value) => EventFallback.OnArmorEquipped(value);

    /// <summary>The SDK's gameplay patches; each hands its call to the event fallback driver.</summary>
    public partial class Patches
    {
        public static ConfiguredPatcher<Patches>? _patcher;

        public static bool? _prevCheatsEnabledState;

        public static void Patch()
        {
            EventFallback.PatchGameplayEvents();
            OnSonsSceneInitialized.Subscribe(EventFallback.OnCheatsSceneInitialized);
        }

        [HarmonyPatch(typeof(global::Sons.Ai.Vail.VailWorldSimulation), nameof(global::Sons.Ai.Vail.VailWorldSimulation.AddActor))]
        private static void AddWorldSimActor(WorldSimActor actor, bool onLoad) => EventFallback.OnWorldSimActorAdded(actor, onLoad);

        [HarmonyPatch(typeof(global::Sons.Ai.Vail.VailWorldSimulation), nameof(global::Sons.Ai.Vail.VailWorldSimulation.RemoveActor))]
        private static void RemoveWorldSimActor(WorldSimActor removeActor) => EventFallback.OnWorldSimActorRemoved(removeActor);

        [HarmonyPatch(typeof(PauseMenu), nameof(PauseMenu.Open))]
        private static void OpenPauseMenu(PauseMenu __instance) => EventFallback.OnPauseMenuOpened(__instance);

        [HarmonyPatch(typeof(PauseMenu), nameof(PauseMenu.Close))]
        private static void ClosePauseMenu(PauseMenu __instance) => EventFallback.OnPauseMenuClosed(__instance);

        [HarmonyPatch(typeof(global::Sons.Save.GameState), nameof(global::Sons.Save.GameState.RunQuittingGameCallbacks))]
        private static void RunQuittingGameCallbacks() => EventFallback.OnWorldExited();

        [HarmonyPatch(typeof(global::Sons.Gameplay.GameSetup.GameSetupManager), nameof(global::Sons.Gameplay.GameSetup.GameSetupManager.GetMultiplayerCheatsSetting))]
        private static void GetMultiplayerCheatsSettingPatch(ref bool __result) => EventFallback.OnMultiplayerCheatsSetting(ref __result);
    }

    public static partial class SavingCallbackPatches
    {
        public static void Patch() => EventFallback.PatchSavingCallbacks();

        public static void ApplyPatch(MethodInfo target, string prefixName, string postfixName, ref SaveHookPatchState state) =>
            EventFallback.ApplySavePatch(target, prefixName, postfixName, ref state);

        // The patches take the saving methods' arguments by position (Harmony's __0, __1, __2), so they
        // bind whatever the game names its parameters.
        private static void BeforeLoad(string __0, SaveGameType __1)
        {
            if (_lifecycleDriver != null) _lifecycleDriver.BeforeLoad(__0, __1);
            else EventFallback.BeforeLoad(__0, __1);
        }

        private static void AfterLoad(string __0, SaveGameType __1)
        {
            if (_lifecycleDriver != null) _lifecycleDriver.AfterLoad(__0, __1);
            else EventFallback.AfterLoad(__0, __1);
        }

        private static void BeforeSave(string __0, string __1, bool __2)
        {
            if (_lifecycleDriver != null) _lifecycleDriver.BeforeSave(__0, __1, __2);
            else EventFallback.BeforeSave(__0, __1, __2);
        }

        private static void AfterSave(string __0, string __1, bool __2)
        {
            if (_lifecycleDriver != null) _lifecycleDriver.AfterSave(__0, __1, __2);
            else EventFallback.AfterSave(__0, __1, __2);
        }
    }
}
