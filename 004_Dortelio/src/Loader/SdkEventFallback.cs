/*
 * Bridges game and loader events into the SDK's own events when this driver is used in place of
 * the SDK lifecycle path. Initialize subscribes to the loader's scene and update events and then
 * hooks game events, through the SDK lifecycle object if one exists or through this class
 * otherwise. Most other methods forward one game callback or patched call to the matching
 * SdkEvents event. The forwarding keeps small shared state in SdkEvents: a once-per-world spawn
 * flag and the last cheats setting seen. It also tracks a per-target state for the save hooks, so
 * that a failed patch is not retried.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Collections;
using HarmonyLib;
using SonsSdk;
using RedLoader;
using RedLoader.Utils;
using Il2CppInterop.Runtime;
using Sons.Inventory;
using Sons.Gameplay.GameSetup;
using Sons.Events;
using Sons.Save;
using Sons.Ai.Vail;
using Sons.Gui;
using TheForest.Utils;

namespace Dortelio.Loader;

internal sealed class SdkEventFallback : ISdkEventFallbackDriver
{
    /// <summary>
    /// One shared instance; Create hands out this same object every time.
    /// </summary>
    private static readonly SdkEventFallback Driver = new();
    /// <summary>
    /// Kept across scene loads so the same delegate can later be removed from LoadSave.OnGameStart.
    /// </summary>
    private static Il2CppSystem.Action _gameActivationHandler = null;

    internal static ISdkEventFallbackDriver Create() => Driver;

    public void Initialize()
    {
        // The flag is only set at the end, so a call that throws partway leaves it false and a
        // later call runs setup again.
        if (SdkEvents._isInitialized)
            return;

        var sdkLifecycle = SdkEvents.BeginLifecycleSetup();

        GlobalEvents.OnSceneWasInitialized.Subscribe(SdkEvents.OnSceneWasInitialized, 800, false);
        GlobalEvents.OnUpdate.Subscribe(SdkEvents.OnUpdateInternal, 800, false);

        // A null lifecycle means hooks go through this class's own registration and
        // SdkEvents.Patches instead.
        if (sdkLifecycle != null)
        {
            sdkLifecycle.RegisterGameEvents();
            sdkLifecycle.PatchGameplayEvents();
        }
        else
        {
            RegisterGameEvents();
            SdkEvents.Patches.Patch();
        }

        // Save and load hooks are applied on both paths.
        SdkEvents.SavingCallbackPatches.Patch();

        SdkEvents._isInitialized = true;
    }

    private static void RegisterGameEvents()
    {
        // Each game event payload arrives as an Il2Cpp object; the casts pick the Action overload
        // of Register.
        EventRegistry.Register(GameEvent.ItemPickedUp, (Action<Il2CppSystem.Object>)SdkEvents.SonsEventsOnItemPickedUp);
        EventRegistry.Register(GameEvent.LoadedMainScene, (Action<Il2CppSystem.Object>)SdkEvents.SonsEventsOnGameStart);
        EventRegistry.Register(GameEvent.ItemCrafted, (Action<Il2CppSystem.Object>)SdkEvents.SonsEventOnItemCrafted);
        EventRegistry.Register(GameEvent.ItemConsumed, (Action<Il2CppSystem.Object>)SdkEvents.SonsEventOnItemConsumed);
        EventRegistry.Register(GameEvent.ArmorEquipped, (Action<Il2CppSystem.Object>)SdkEvents.SonsEventOnArmorEquipped);
    }

    public IEnumerator WaitForPauseMenu()
    {
        if (LoaderEnvironment.IsDedicatedServer)
            yield break;
        // Polls once per frame until the menu instance exists and tests true as a Unity object.
        while (!PauseMenu._instance) { yield return null; }

        // The SUI hook runs before OnPauseMenuAvailable subscribers are told.
        SUI.SUI.OnPauseMenuCreated(PauseMenu._instance);

        SdkEvents.OnPauseMenuAvailable.Invoke(PauseMenu._instance);
    }

    public void OnSceneInitialized(int sceneIndex, string sceneName)
    {
        switch (sceneName)
        {
            case "SonsTitleScene":
                {
                    MainInitializer.InitTitleScene();
                    // Clearing the flag here lets OnAfterSpawn fire again the next time a player
                    // enters a world.
                    SdkEvents._onAfterSpawnCalled = false;
                    SdkEvents.OnSonsSceneInitialized.Invoke(ESonsScene.Title);
                    break;
                }
            case "SonsMainLoading":
                {
                    SdkEvents.OnSonsSceneInitialized.Invoke(ESonsScene.Lobby);
                    break;
                }
            case "SonsMain":
                {
                    RLog.Msg(Color.DeepPink, $"=== Game Scene Initialized ===");

                    // Drop any prior subscription before re-subscribing so OnGameActivated cannot
                    // fire more than once per scene transition.
                    _gameActivationHandler ??= (Action)SdkEvents.OnGameActivation;
                    // Reusing the cached delegate makes the removal match the instance added on an
                    // earlier transition.
                    LoadSave.OnGameStart -= _gameActivationHandler;
                    LoadSave.OnGameStart += _gameActivationHandler;

                    SdkEvents.OnSonsSceneInitialized.Invoke(ESonsScene.Game);

                    if (!LoaderEnvironment.IsDedicatedServer)
                        SdkEvents.WaitForPauseMenu().RunCoro();

                    break;
                }
        }
    }

    public void OnUpdate()
    {
        if (LoaderEnvironment.IsDedicatedServer)
            return;

        // Mod input is checked every frame, even outside a world, but never on a dedicated server.
        ModInputCache.CheckAll();
        if (!LocalPlayer.IsInWorld)
            return;

        // OnAfterSpawn fires on the first in-world frame only, until the title scene resets the
        // flag.
        if (!SdkEvents._onAfterSpawnCalled)
        {
            SdkEvents._onAfterSpawnCalled = true;
            SdkEvents.OnAfterSpawn.Invoke();
        }

        SdkEvents.OnInWorldUpdate.Invoke();
    }

    public void OnItemPickedUp(Il2CppSystem.Object value)
    {
        // TryCast gives null when the payload is some other type; such events are dropped without
        // raising OnItemPickup.
        var itemAndCount = value.TryCast<ItemInstance.ItemInstanceAndCount>();
        if (itemAndCount is null)
            return;
        SdkEvents.OnItemPickup.Invoke(itemAndCount);
    }

    public void OnItemConsumed(Il2CppSystem.Object value)
    {
        var itemInstance = value.TryCast<ItemInstance>();
        if (itemInstance is null)
            return;
        SdkEvents.OnItemConsumed.Invoke(itemInstance);
    }

    public void OnArmorEquipped(object value)
        => SdkEvents.OnArmorEquipped.Invoke();

    public void OnItemCrafted(Il2CppSystem.Object value)
    {
        // The crafted event carries the item id as a boxed int.
        var itemId = value.Unbox<int>();
        SdkEvents.OnItemCrafted.Invoke(itemId);
    }

    public void OnGameStart(object value)
    {
        SdkEvents.OnGameStart.Invoke();

        //flush item callbacks
        ItemTools.ItemHookAdder.Flush();
    }

    public void OnGameActivation()
    {
        RLog.Msg(Color.DeepPink, $"||| Game Activated |||");
        SdkEvents.OnGameActivated.Invoke();
    }

    public void PatchGameplayEvents()
    {
        SdkEvents.Patches._patcher = new ConfiguredPatcher<SdkEvents.Patches>(SdkEntryPoint.Harmony);
        // Each name selects one patch on SdkEvents.Patches for the configured patcher.
        SdkEvents.Patches._patcher.Patch("AddWorldSimActor", true);
        SdkEvents.Patches._patcher.Patch("RemoveWorldSimActor", true);
        SdkEvents.Patches._patcher.Patch("OpenPauseMenu", true);
        SdkEvents.Patches._patcher.Patch("ClosePauseMenu", true);
        SdkEvents.Patches._patcher.Patch("RunQuittingGameCallbacks", true);
        SdkEvents.Patches._patcher.Patch("GetMultiplayerCheatsSettingPatch", true);
    }

    public void OnCheatsSceneInitialized(ESonsScene scene)
    {
        // Forgetting the last cheats value on the title scene makes the next game report its
        // setting afresh.
        if (scene == ESonsScene.Title)
            SdkEvents.Patches._prevCheatsEnabledState = null;
    }

    public void OnWorldSimActorAdded(WorldSimActor actor, bool onLoad)
        => SdkEvents.OnWorldSimActorAdded.Invoke(actor);

    public void OnWorldSimActorRemoved(WorldSimActor actor)
        => SdkEvents.OnWorldSimActorRemoved.Invoke(actor);

    public void OnPauseMenuOpened(PauseMenu menu)
        => SdkEvents.OnPauseMenuOpened.Invoke(menu);

    public void OnPauseMenuClosed(PauseMenu menu)
        => SdkEvents.OnPauseMenuClosed.Invoke(menu);

    public void OnWorldExited()
        => SdkEvents.OnWorldExited.Invoke();

    public void OnMultiplayerCheatsSetting(ref bool result)
    {
        // Fires on the first value seen and on each change: null then true fires, true again does
        // not, false then fires.
        if (!SdkEvents.Patches._prevCheatsEnabledState.HasValue || SdkEvents.Patches._prevCheatsEnabledState.Value != result)
        {
            SdkEvents.OnCheatsEnabledChanged.Invoke(result);
            SdkEvents.Patches._prevCheatsEnabledState = result;
        }
    }

    public void BeforeLoad(string directory, SaveGameType saveGameType)
        => SdkLifecycle.LegacyFallback.BeforeLoad(directory, saveGameType);

    public void AfterLoad(string directory, SaveGameType saveGameType)
        => SdkLifecycle.LegacyFallback.AfterLoad(directory, saveGameType);

    public void BeforeSave(string directory, string gameName, bool savePlayerOnly)
        => SdkLifecycle.LegacyFallback.BeforeSave(directory, gameName, savePlayerOnly);

    public void AfterSave(string directory, string gameName, bool savePlayerOnly)
        => SdkLifecycle.LegacyFallback.AfterSave(directory, gameName, savePlayerOnly);

    public void PatchSavingCallbacks()
    {
        // The prefix and postfix names refer to methods on SavingCallbackPatches; each state field
        // is passed by ref so its value outlasts the call.
        SdkEvents.SavingCallbackPatches.ApplyPatch(
            AccessTools.Method(typeof(SaveGameManager), nameof(SaveGameManager.Load), [typeof(string), typeof(SaveGameType)]),
            "BeforeLoad",
            "AfterLoad",
            ref SdkEvents.SavingCallbackPatches._loadPatchState);
        SdkEvents.SavingCallbackPatches.ApplyPatch(
            AccessTools.Method(typeof(SaveGameManager), nameof(SaveGameManager.Save), [typeof(string), typeof(string), typeof(bool)]),
            "BeforeSave",
            "AfterSave",
            ref SdkEvents.SavingCallbackPatches._savePatchState);
    }

    public void ApplySavePatch(MethodInfo target, string prefixName, string postfixName, ref SaveHookPatchState state)
    {
        // Patched returns at once; Applying or Indeterminate throws, so a patch that failed midway
        // is not applied again.
        if (state == SaveHookPatchState.Patched)
            return;
        if (state != SaveHookPatchState.NotPatched)
            throw new InvalidOperationException("Save callback patching cannot be retried while native hook state is uncertain.");

        ArgumentNullException.ThrowIfNull(target);
        HarmonyMethod prefix = new(typeof(SdkEvents.SavingCallbackPatches), prefixName);
        HarmonyMethod postfix = new(typeof(SdkEvents.SavingCallbackPatches), postfixName);
        // Marked Applying before the Harmony call so that a throw leaves Indeterminate rather than
        // NotPatched.
        state = SaveHookPatchState.Applying;
        try
        {
            SdkEntryPoint.Harmony.Patch(target, prefix, postfix);
            state = SaveHookPatchState.Patched;
        }
        catch
        {
            state = SaveHookPatchState.Indeterminate;
            throw;
        }
    }
}
