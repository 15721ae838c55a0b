/*
 * Implements the SDK lifecycle driver. Install registers the single instance with SdkEvents, and
 * the driver's interface methods turn scene loads, per-frame updates, game start, saves and loads
 * into SdkEvents invocations. It also exposes the loader's other drivers as properties, applies
 * Harmony patches for startup, dedicated servers and gameplay hooks, and forwards native
 * EventRegistry events. State kept across calls includes whether the after-spawn event has already
 * fired, the cached game-activation delegate, the cheats setting to apply at game start and the
 * last cheats value seen. Most UI work is skipped on dedicated servers.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx.Unity.IL2CPP.Utils;
using Endnight.Types;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Dortelio.Loader;
using RedLoader;
using RedLoader.Utils;
using Sons;
using Sons.Ai.Vail;
using Sons.Events;
using Sons.Gameplay.GameSetup;
using Sons.Gui;
using Sons.Inventory;
using Sons.Multiplayer.Dedicated;
using Sons.Save;
using SonsGameManager;
using SonsSdk;
using SonsSdk.Building;
using SonsSdk.Networking;
using SonsSdk.Private;
using SUI;
using Steamworks;
using TheForest;
using TheForest.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

using RUtils = RedLoader.Utils;
using SonsToolsHost = SonsSdk.SonsTools;

namespace Dortelio.Loader;

internal sealed class SdkLifecycle : ISdkLifecycleDriver
{
    /// <summary>
    /// Exposes the same singleton that Install registers, typed as the interface.
    /// </summary>
    internal static ISdkLifecycleDriver LegacyFallback => Driver;

    /// <summary>
    /// Cleared when the title scene loads and set on the first in-world update, so OnAfterSpawn
    /// fires once per world entry from the title screen.
    /// </summary>
    private bool _afterSpawnInvoked;
    private static Il2CppSystem.Action? _gameActivationHandler;
    private static readonly SdkLifecycle Driver = new();
    /// <summary>
    /// Carries the last value from OnCheatsEnabledChanged into OnSdkGameStart; it is forced to true
    /// there when Bolt is not running.
    /// </summary>
    private bool _shouldCheatsBeEnabled;

    private SdkLifecycle() { }

    public ISdkOverlayDriver Overlay => SdkOverlay.Instance;
    public SUI.ISdkPanelBlurDriver Blur => SdkPanelBlur.Instance;
    public ISdkUiPrefabDriver UiPrefabs => Dortelio.Loader.UiPrefabs.Instance;
    public ISdkUiViewportDriver UiViewport => Dortelio.Loader.UiViewport.Instance;
    public SUI.ISdkUiPanelDriver UiPanels => Dortelio.Loader.UiPanels.Instance;
    public ISdkMenuButtonDriver MenuButtons => UiMenuButtons.Instance;
    public ISdkInputIconDriver InputIcons => Dortelio.Loader.InputIcons.Instance;
    public ISdkKeybindDriver Keybinds => Dortelio.Loader.Keybinds.Instance;
    public ISdkGlobalInputDriver GlobalInput => Dortelio.Loader.GlobalInput.Instance;
    public SUI.ISdkSettingsRegistrationDriver Settings => SettingsRegistration.Instance;
    public ISdkModalDialogDriver Dialogs => ModalDialogs.Instance;
    public ISdkTooltipDriver Tooltips => Dortelio.Loader.Tooltips.Instance;
    public ISdkBlueprintRegistrationDriver Blueprints => BlueprintRegistration.Instance;
    public ISdkNetworkPrefabDriver NetworkPrefabs => Dortelio.Loader.NetworkPrefabs.Instance;
    public ISdkPacketDriver Packets => Dortelio.Loader.Packets.Instance;
    public ISdkServerCommandDriver ServerCommands => Dortelio.Loader.ServerCommands.Instance;
    public ISdkGameManagerDriver GameManagers => Dortelio.Loader.GameManagers.Instance;

    internal static void Install()
    {
        SdkEvents.SetLifecycleDriver(Driver);
    }

    public void OnSceneInitialized(int sceneIndex, string sceneName)
    {
        // Scenes are matched by exact name. Resetting the spawn flag here lets the next world
        // entry raise OnAfterSpawn again.
        if (sceneName == "SonsTitleScene")
        {
            MainInitializer.InitTitleScene();
            _afterSpawnInvoked = false;
            SdkEvents.OnSonsSceneInitialized.Invoke(ESonsScene.TitleScene);
            return;
        }
        if (sceneName == "SonsMainLoading")
        {
            SdkEvents.OnSonsSceneInitialized.Invoke(ESonsScene.MainLoading);
            return;
        }

        if (sceneName != "SonsMain") return;

        RLog.Msg(System.Drawing.Color.DeepPink, "=== Game Scene Initialized ===");

        // The delegate is created once and kept, so the -= removes the same instance added
        // earlier. Remove-then-add leaves exactly one subscription, however many times SonsMain
        // initializes.
        _gameActivationHandler ??= (Il2CppSystem.Action)(Action)OnGameActivation;
        LoadSave.OnGameStart -= _gameActivationHandler;
        LoadSave.OnGameStart += _gameActivationHandler;

        // Loading the SonsMain scene is reported to subscribers as the main menu.
        SdkEvents.OnSonsSceneInitialized.Invoke(ESonsScene.MainMenu);

        if (!LoaderEnvironment.IsDedicatedServer)
            CoroutineExtensions.RunCoro(WaitForPauseMenu());
    }

    public void OnUpdate()
    {
        // Keybinds are polled on every client frame. The world events below run only while the
        // local player is in the world.
        if (LoaderEnvironment.IsDedicatedServer) return;
        Keybinds.CheckAll();
        if (!LocalPlayer.IsInWorld) return;

        // On the first frame with IsInWorld true after a reset, OnAfterSpawn fires before
        // OnInWorldUpdate. Later frames raise only OnInWorldUpdate.
        if (!_afterSpawnInvoked)
        {
            _afterSpawnInvoked = true;
            SdkEvents.OnAfterSpawn.Invoke();
        }

        SdkEvents.OnInWorldUpdate.Invoke();
    }

    public void OnGameStart()
    {
        SdkEvents.OnGameStart.Invoke();
        // Queued item hooks are flushed after the game-start subscribers have run.
        ItemTools.ItemHookAdder.Flush();
    }

    private static void OnGameActivation()
    {
        RLog.Msg(System.Drawing.Color.DeepPink, "||| Game Activated |||");
        SdkEvents.OnGameActivated.Invoke();
    }

    private static IEnumerator WaitForPauseMenu()
    {
        // Polls once per frame until the pause menu singleton exists. It then notifies SUI before
        // the SDK subscribers.
        while (!PauseMenu._instance)
            yield return null;

        SUI.SUI.OnPauseMenuCreated(PauseMenu._instance);
        SdkEvents.OnPauseMenuAvailable.Invoke(PauseMenu._instance);
    }

    public void InitializeBootstrapPatches()
    {
        BootstrapPatches.Apply();
    }

    public void PatchMaxPlayerLimit()
    {
        PlayerLimitPatch.Apply();
    }

    public void RegisterCommands(Type targetType, object instance)
    {
        // A new fallback is created for every registration call.
        SdkCommandFallback.Create().RegisterCommands(targetType, instance);
    }

    public void RegisterCommand(string command, Func<string, bool> callback)
    {
        SdkCommandFallback.Create().RegisterCommand(command, callback);
    }

    public void OnApplicationLateStart()
    {
        // Nothing runs after a failed initialization. Errors raised here are handed to the failure
        // report instead of propagating.
        if (MainInitializer.InitializationFailed)
            return;
        try
        {
            if (!LoaderEnvironment.IsDedicatedServer)
                GlobalOverlays.CreateBlackScreen();
            SdkEvents.Init();
            MainInitializer.CompleteEventSetup();
        }
        catch (Exception error)
        {
            MainInitializer.ReportInitializationFailure(error);
        }
    }

    public void OnSdkInitialized(bool createModManagerUi)
    {
        if (LoaderEnvironment.IsDedicatedServer) return;

        if (createModManagerUi)
            ModManagerUi.Create();
        ModSettingsUi.Create();

        // For example, "--savegame 3" parses to slot 3, and that slot's single-player data is
        // loaded through the panel named SinglePlayerLoadPanel. A missing or non-numeric value is
        // ignored.
        var saveGameArg = Utility.GetCommandLineArgValue("--savegame");

        if (string.IsNullOrEmpty(saveGameArg) || !int.TryParse(saveGameArg, out var slotNumber)) return;

        RLog.Msg($"Found save game argument ({saveGameArg}). Loading now...");
        Resources.FindObjectsOfTypeAll<LoadMenu>().First(menu => menu.name == "SinglePlayerLoadPanel")
            .LoadSlotActivated(slotNumber, SaveGameManager.GetData<GameStateData>(SaveGameType.SinglePlayer, slotNumber));
    }

    public void OnSdkGameStart()
    {
        GameCommands.Init();

        // With Bolt not running, cheats are turned on. Otherwise the last value from
        // OnCheatsEnabledChanged is used, which is false if that method has not run.
        if (!BoltNetwork.isRunning)
            _shouldCheatsBeEnabled = true;

        SetConsoleEnabled(_shouldCheatsBeEnabled);

        if (!LoaderEnvironment.IsDedicatedServer)
            PanelBlur.SetupBlur();

        LoadBootFile();
    }

    public void OnCheatsEnabledChanged(bool isEnabled)
    {
        SetConsoleEnabled(isEnabled);

        // The on-screen message needs a local player; the flag is stored either way.
        if (LocalPlayer._instance)
            SonsToolsHost.ShowMessage($"Cheats have been {(isEnabled ? "enabled" : "disabled")}", 3f);

        _shouldCheatsBeEnabled = isEnabled;
    }

    private static void SetConsoleEnabled(bool shouldEnable)
    {
        // The cheats flag is always set. The console block is changed only when a console instance
        // exists.
        DebugConsole.SetCheatsAllowed(shouldEnable);
        if (DebugConsole.Instance)
            DebugConsole.Instance.SetBlockConsole(!shouldEnable);
    }

    private static void LoadBootFile()
    {
        try
        {
            // Each line of boot.txt in the game root is sent to the console in file order. A
            // missing file is skipped silently. Any error is logged and ends processing, so the
            // remaining lines are not sent.
            var bootFilePath = Path.Combine(LoaderEnvironment.GameRootDirectory, "boot.txt");
            if (!File.Exists(bootFilePath)) return;
            var lines = File.ReadAllLines(bootFilePath);
            foreach (var line in lines)
                DebugConsole.Instance.SendCommand(line);
        }
        catch (Exception ex)
        {
            RLog.Error("Error loading boot file: " + ex);
        }
    }

    public void RegisterGameEvents()
    {
        // Each handler converts the untyped native payload before raising the matching SDK event.
        EventRegistry.Register(GameEvent.ItemPickedUp, (Action<Il2CppSystem.Object>)OnItemPickedUp);
        EventRegistry.Register(GameEvent.LoadedMainScene, (Action<Il2CppSystem.Object>)OnNativeGameStart);
        EventRegistry.Register(GameEvent.ItemCrafted, (Action<Il2CppSystem.Object>)OnItemCrafted);
        EventRegistry.Register(GameEvent.ItemConsumed, (Action<Il2CppSystem.Object>)OnItemConsumed);
        EventRegistry.Register(GameEvent.ArmorEquipped, (Action<Il2CppSystem.Object>)OnArmorEquipped);
    }

    private static void OnItemPickedUp(Il2CppSystem.Object value)
    {
        // TryCast yields null when the payload is not this type, and the event is then skipped.
        var itemInfo = value.TryCast<ItemInstance.ItemInstanceAndCount>();
        if (itemInfo == null) return;
        SdkEvents.OnItemPickup.Invoke(itemInfo);
    }

    private static void OnItemConsumed(Il2CppSystem.Object value)
    {
        var item = value.TryCast<ItemInstance>();
        if (item == null) return;
        SdkEvents.OnItemConsumed.Invoke(item);
    }

    private static void OnItemCrafted(Il2CppSystem.Object value)
    {
        // The ItemCrafted payload is unboxed as an int item id.
        var itemId = value.Unbox<int>();
        SdkEvents.OnItemCrafted.Invoke(itemId);
    }

    private static void OnArmorEquipped(Il2CppSystem.Object value)
    {
        SdkEvents.OnArmorEquipped.Invoke();
    }
    
    /// <summary>
    /// The native LoadedMainScene event reuses OnGameStart, so the SDK event and the hook flush
    /// both run.
    /// </summary>
    private void OnNativeGameStart(Il2CppSystem.Object value) => OnGameStart();

    public void PatchGameplayEvents()
    {
        GameplayPatches.Apply();
    }

    public void BeforeLoad(string directory, SaveGameType saveGameType)
    {
        if (!SingletonBehaviour<SaveGameManager>.HasInstance)
        {
            RLog.Error("SaveGameManager not initialized, aborting load callback.");
            return;
        }

        // The selected save id is recorded before subscribers run, so they can read it.
        SonsSdk.GameState.LastLoadedSaveId = GameSetupManager.GetSelectedSaveId();
        SdkEvents.BeforeLoadSave.Invoke();
    }

    public void AfterLoad(string directory, SaveGameType saveGameType)
    {
        // The After callbacks skip silently without a save manager, while the Before callbacks log
        // an error.
        if (!SingletonBehaviour<SaveGameManager>.HasInstance) return;

        SdkEvents.AfterLoadSave.Invoke();
    }

    public void BeforeSave(string directory, string gameName, bool savePlayerOnly)
    {
        if (!SingletonBehaviour<SaveGameManager>.HasInstance)
        {
            RLog.Error("SaveGameManager not initialized, aborting save callback.");
            return;
        }

        SdkEvents.BeforeSaveLoading.Invoke();
    }

    public void AfterSave(string directory, string gameName, bool savePlayerOnly)
    {
        if (!SingletonBehaviour<SaveGameManager>.HasInstance) return;

        SdkEvents.AfterSaveLoading.Invoke(savePlayerOnly);
    }

    private sealed class BootstrapPatches
    {
        internal static void Apply()
        {
            // SonsLaunchStart is registered as a prefix on SonsLaunch.Start for every process.
            var patcher = new ConfiguredPatcher<BootstrapPatches>(SdkEntryPoint.Harmony);
            patcher.Prefix<SonsLaunch>(
                nameof(SonsLaunch.Start),
                nameof(SonsLaunchStart));
            // The remaining patches apply only to dedicated servers.
            if (!LoaderEnvironment.IsDedicatedServer) return;

            PlayerLimitPatch.TryApply();
            patcher.Prefix<DedicatedServerBoostrap>(
                nameof(DedicatedServerBoostrap.CreateDedicated),
                nameof(BeforeServerCreation));
            patcher.Prefix(typeof(SteamGameServer),
                nameof(SteamGameServer.SetServerName),
                nameof(AlterServerName));
        }

        private static void SonsLaunchStart(SonsLaunch __instance)
        {
            // Runs before Start, so the title scene loader starts with zero delay.
            __instance._titleSceneLoader._delay = 0f;
        }

        private static void BeforeServerCreation(DedicatedServerBoostrap __instance)
        {
            // Dedicated-server initialization runs before CreateDedicated executes.
            MainInitializer.InitDedicatedServer();
        }

        private static void AlterServerName(ref string pszServerName)
        {
            // The ref parameter rewrites the argument itself; for example, "My Server" becomes
            // "<color=red>[MODDED]</color> My Server".
            pszServerName = "<color=red>[MODDED]</color> " + pszServerName;
        }
    }

    private sealed class GameplayPatches
    {
        /// <summary>
        /// Null means no value has been seen since the title scene, so the next read always raises
        /// the event.
        /// </summary>
        private static bool? _previousCheatsEnabled;

        internal static void Apply()
        {
            var patcher = new ConfiguredPatcher<GameplayPatches>(SdkEntryPoint.Harmony);
            // Each named method is hooked onto the target in its HarmonyPatch attribute.
            patcher.Patch(nameof(AddWorldSimActor), true);
            patcher.Patch(nameof(RemoveWorldSimActor), true);
            patcher.Patch(nameof(OpenPauseMenu), true);
            patcher.Patch(nameof(ClosePauseMenu), true);
            patcher.Patch(nameof(RunQuittingGameCallbacks), true);
            patcher.Patch(nameof(GetMultiplayerCheatsSettingPatch), true);
            SdkEvents.OnSonsSceneInitialized.Subscribe(OnSceneInitialized);
        }

        private static void OnSceneInitialized(ESonsScene scene)
        {
            if (scene == ESonsScene.TitleScene)
                _previousCheatsEnabled = null;
        }

        [HarmonyPatch(typeof(VailWorldSimulation), nameof(VailWorldSimulation.AddActor))]
        private static void AddWorldSimActor(WorldSimActor actor, bool onLoad)
        {
            SdkEvents.OnWorldSimActorAdded.Invoke(actor);
        }

        [HarmonyPatch(typeof(VailWorldSimulation), nameof(VailWorldSimulation.RemoveActor))]
        private static void RemoveWorldSimActor(WorldSimActor removeActor)
        {
            SdkEvents.OnWorldSimActorRemoved.Invoke(removeActor);
        }

        [HarmonyPatch(typeof(PauseMenu), nameof(PauseMenu.Open))]
        private static void OpenPauseMenu(PauseMenu __instance)
        {
            SdkEvents.OnPauseMenuOpened.Invoke(__instance);
        }

        [HarmonyPatch(typeof(PauseMenu), nameof(PauseMenu.Close))]
        private static void ClosePauseMenu(PauseMenu __instance)
        {
            SdkEvents.OnPauseMenuClosed.Invoke(__instance);
        }

        [HarmonyPatch(typeof(global::Sons.Save.GameState), nameof(global::Sons.Save.GameState.RunQuittingGameCallbacks))]
        private static void RunQuittingGameCallbacks()
        {
            // GameManagers subscribes to OnWorldExited to clear its activated flag and cached
            // root.
            SdkEvents.OnWorldExited.Invoke();
        }

        [HarmonyPatch(typeof(GameSetupManager), nameof(GameSetupManager.GetMultiplayerCheatsSetting))]
        private static void GetMultiplayerCheatsSettingPatch(ref bool __result)
        {
            // Only changes are reported. After a reset, a first read of false raises
            // OnCheatsEnabledChanged(false), repeated false reads stay silent, and a read of true
            // raises the event again.
            if (_previousCheatsEnabled == null || _previousCheatsEnabled.Value != __result)
            {
                SdkEvents.OnCheatsEnabledChanged.Invoke(__result);
                _previousCheatsEnabled = __result;
            }
        }
    }
}
