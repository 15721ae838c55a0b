/*
 * Unity component that drives the loader. Each engine callback forwards to a fixed, ordered list
 * of loader, host, game and mod steps, each passed to UnityLifecycle.InvokeLifecycle under its own
 * label. Start initializes subsystems; Update, FixedUpdate, LateUpdate and OnGUI pump them each
 * frame; and OnApplicationQuit shuts them down. The _quitting flag is set once quit begins. It
 * stops all later per-frame work, makes the quit sequence run once, and lets OnDestroy tell a real
 * quit from a plain destroy.
 */
using System;
using BepInEx.Logging;
using System.Collections.Concurrent;
using UnityEngine;

namespace Dortelio.Loader;

public sealed class RuntimeDriver : MonoBehaviour
{
    /// <summary>
    /// Only ever set, to true, in OnApplicationQuit; nothing clears it.
    /// </summary>
    private bool _quitting;

    /// <summary>
    /// The IntPtr constructor is the form the IL2CPP interop layer uses to bind this managed object
    /// to its native Unity object.
    /// </summary>
    public RuntimeDriver(IntPtr ptr)
        : base(ptr)
    {
    }

    private void Start()
    {
        // Marked first, so warning capture knows the Unity thread before any later step runs.
        WarningCapture.MarkMainThread();

        UnityLifecycle.InvokeLifecycle("DriverStarted", () => Dortelio.Sons.GameRuntime.PublishLifecycle("DriverStarted"));
        UnityLifecycle.InvokeLifecycle("InitialScene", UnityLifecycle.QueueInitialSceneIfAvailable);
        UnityLifecycle.InvokeLifecycle("Start", LegacyLifecycleBridge.PublishApplicationLateStart);
        UnityLifecycle.InvokeLifecycle("Start.NativeMods", ModRuntime.Start);
        UnityLifecycle.InvokeLifecycle("Start.Console", RuntimeConsole.Initialize);
        // Host records this Unity thread as its main thread. The console starts just before Host
        // and the overlay right after, so overlay setup sees an initialized host.
        UnityLifecycle.InvokeLifecycle("Start.Host", Host.Initialize);
        UnityLifecycle.InvokeLifecycle("Start.ConsoleOverlay", ConsoleOverlay.Initialize);
    }

    private void Update()
    {
        // Once quit has started, no frame step runs, so no subsystem ticks after it has shut down.
        if (_quitting)
        {
            return;
        }

        // The capture tick opens the frame, ahead of game, host and mod work.
        UnityLifecycle.InvokeLifecycle("Update.Capture", PerformanceCapture.Tick);
        UnityLifecycle.InvokeLifecycle("Update.Sons", Dortelio.Sons.GameRuntime.Tick);
        UnityLifecycle.InvokeLifecycle("Update.Console", RuntimeConsole.Update);
        // Host's posted work and subsystem ticks run here, between the console and overlay
        // updates.
        UnityLifecycle.InvokeLifecycle("Update.Host", Host.Tick);
        UnityLifecycle.InvokeLifecycle("Update.ConsoleOverlay", ConsoleOverlay.Update);
        UnityLifecycle.InvokeLifecycle("Update.OwnershipMigration", Dortelio.Sons.BoltMigrationCoordinator.Tick);
        UnityLifecycle.InvokeLifecycle("Update.PlayerBridge", Dortelio.Sons.PlayerBridge.Tick);
        UnityLifecycle.InvokeLifecycle("Update.PlayerClientMovement", Dortelio.Sons.PlayerClientMovement.Tick);
        UnityLifecycle.InvokeLifecycle("Update.PlayerEquipment", Dortelio.Sons.PlayerEquipment.Tick);
        UnityLifecycle.InvokeLifecycle("Update.PlayerInventory", Dortelio.Sons.PlayerInventoryEnforcement.Tick);
        UnityLifecycle.InvokeLifecycle("Update.ServerNotices", Dortelio.Sons.ServerNotices.Tick);
        UnityLifecycle.InvokeLifecycle("Update.LocatorRecords", Dortelio.Sons.LocatorRecordReads.Tick);
        UnityLifecycle.InvokeLifecycle("Update.CompanionJobs", Dortelio.Sons.CompanionJobs.Pump);
        UnityLifecycle.InvokeLifecycle("Update.Assets", Dortelio.Sons.Assets.Tick);
        UnityLifecycle.InvokeLifecycle("Update.PreviewStage", Dortelio.Sons.PreviewStage.Tick);
        UnityLifecycle.InvokeLifecycle("Update.ModMenu", MenuController.Update);
        UnityLifecycle.InvokeLifecycle("Update.ScreenHost", ScreenHost.Tick);
        // Queued scene-initialized notices are pumped after the game-side ticks and before the
        // legacy and native mod update hooks.
        UnityLifecycle.InvokeLifecycle("Update.Scenes", UnityLifecycle.PumpSceneInitialized);
        UnityLifecycle.InvokeLifecycle("Update", LegacyLifecycleBridge.PublishUpdate);
        UnityLifecycle.InvokeLifecycle("Update.NativeMods", () => ModRuntime.Dispatch(ModRuntime.Hook.Update));
        // The last step of each frame passes false; the quit sequence passes true for the final
        // flush.
        UnityLifecycle.InvokeLifecycle("LoaderStateRefresh", () => RuntimeEntryPoint.PumpLoaderStateRefresh(false));
    }

    private void FixedUpdate()
    {
        // The same quit guard covers each per-frame callback.
        if (_quitting)
        {
            return;
        }

        // Fixed-step order is capture, then ground movement, then the legacy and native mod hooks.
        UnityLifecycle.InvokeLifecycle("FixedUpdate.Capture", PerformanceCapture.FixedTick);
        UnityLifecycle.InvokeLifecycle("FixedUpdate.PlayerGroundMovement", Dortelio.Sons.PlayerGroundMovement.FixedTick);
        UnityLifecycle.InvokeLifecycle("FixedUpdate", LegacyLifecycleBridge.PublishFixedUpdate);
        UnityLifecycle.InvokeLifecycle("FixedUpdate.NativeMods", () => ModRuntime.Dispatch(ModRuntime.Hook.FixedUpdate));
    }

    private void LateUpdate()
    {
        if (_quitting)
        {
            return;
        }

        UnityLifecycle.InvokeLifecycle("LateUpdate", LegacyLifecycleBridge.PublishLateUpdate);
        UnityLifecycle.InvokeLifecycle("LateUpdate.NativeMods", () => ModRuntime.Dispatch(ModRuntime.Hook.LateUpdate));
    }

    private void OnGUI()
    {
        if (_quitting)
        {
            return;
        }

        // Mod GUI hooks draw before the mod menu, so the menu is drawn after them.
        UnityLifecycle.InvokeLifecycle("OnGUI", LegacyLifecycleBridge.PublishGui);
        UnityLifecycle.InvokeLifecycle("OnGUI.NativeMods", () => ModRuntime.Dispatch(ModRuntime.Hook.Gui));
        UnityLifecycle.InvokeLifecycle("OnGUI.ModMenu", MenuController.OnGUI);
    }

    /// <summary>
    /// The guard makes a repeated quit callback do nothing.
    /// </summary>
    private void OnApplicationQuit()
    {
        if (_quitting)
        {
            return;
        }

        // Set before any shutdown step, so frame callbacks stop while the shutdown runs.
        _quitting = true;
        UnityLifecycle.InvokeLifecycle("Quit.ScreenHost", ScreenHost.Shutdown);
        UnityLifecycle.InvokeLifecycle("Quit.PreviewStage", Dortelio.Sons.PreviewStage.Shutdown);
        UnityLifecycle.InvokeLifecycle("Quit.ConsoleOverlay", ConsoleOverlay.Shutdown);
        // Host shuts down after the screen host, preview stage and overlay, and before the
        // console.
        UnityLifecycle.InvokeLifecycle("Quit.Host", Host.Shutdown);
        UnityLifecycle.InvokeLifecycle("Quit.Console", RuntimeConsole.Shutdown);
        UnityLifecycle.InvokeLifecycle("Quit.Capture", () => PerformanceCapture.Stop("application-quit"));
        UnityLifecycle.InvokeLifecycle("ApplicationQuitting", () => Dortelio.Sons.GameRuntime.PublishLifecycle("ApplicationQuitting"));
        UnityLifecycle.InvokeLifecycle("Quit.LocatorRecords", Dortelio.Sons.LocatorRecordReads.RequestReset);
        UnityLifecycle.InvokeLifecycle("Quit.NativeMods", ModRuntime.Shutdown);
        UnityLifecycle.InvokeLifecycle("Quit.ServerNotices", Dortelio.Sons.ServerNotices.ClearHostCommandSession);
        UnityLifecycle.InvokeLifecycle("OnApplicationQuit", LegacyLifecycleBridge.PublishApplicationQuit);
        UnityLifecycle.InvokeLifecycle("Quit.AudioBanks", Dortelio.Sons.AudioBanks.Shutdown);
        UnityLifecycle.InvokeLifecycle("SavePreferences", LegacyLifecycleBridge.SavePreferences);
        // Warning capture and the Unity log source stop only after the other subsystems have shut
        // down.
        UnityLifecycle.InvokeLifecycle("Quit.WarningCapture", () => WarningCapture.Stop("application-quit"));
        UnityLifecycle.InvokeLifecycle("UnityLogShutdown", UnityLogSource.Shutdown);
        // The final loader state flush runs last, passing true, after every other quit step.
        UnityLifecycle.InvokeLifecycle("LoaderStateFlush", () => RuntimeEntryPoint.PumpLoaderStateRefresh(true));
    }

    private void OnDestroy()
    {
        // Definite quit is published only if OnApplicationQuit ran first; a destroy without a quit
        // publishes nothing.
        if (_quitting)
        {
            UnityLifecycle.InvokeLifecycle("ApplicationDefiniteQuit", LegacyLifecycleBridge.PublishApplicationDefiniteQuit);
        }
    }
}
