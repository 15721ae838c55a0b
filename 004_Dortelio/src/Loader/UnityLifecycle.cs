/*
 * Turns Unity scene load and unload events into lifecycle publications for the menu bridge, the
 * modding layer, the Sons game runtime and the legacy RedLoader bridge. InstallSceneHooks chains
 * OnSceneLoaded and OnSceneUnloaded onto SceneManager's delegates; a load publishes at once and
 * also queues a SceneInitEvent, which a later PumpSceneInitialized call turns into an initialized
 * publication on a frame after the load. Unloads purge matching queued events so an unloaded scene
 * is not later reported as initialized. Callbacks run through InvokeLifecycle, which times them,
 * catches their exceptions and throttles warnings. CreateDriver builds the hidden persistent
 * object carrying RuntimeDriver.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Hook;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using System.Linq;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using System.Security.Cryptography;
using UdpKit;
using UdpKit.Platform;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
namespace Dortelio.Loader
{
    internal static class UnityLifecycle
    {
        /// <summary>
        /// Set by the first valid scene load seen through the hook or the initial probe; once true,
        /// QueueInitialSceneIfAvailable does nothing, so the active scene is not queued twice.
        /// </summary>
        private static bool _sceneLoadObserved;
        /// <summary>
        /// These flags keep each hook from being chained twice; a hook whose install threw stays
        /// false and is tried again on the next InstallSceneHooks call.
        /// </summary>
        private static bool _sceneLoadedHookInstalled;
        private static bool _sceneUnloadedHookInstalled;
        /// <summary>
        /// Pending initialization events in load order, capped at 64 by PublishSceneLoaded. No lock
        /// is used, so every access has to stay on the thread that raises scene events and runs the
        /// pump.
        /// </summary>
        private static readonly Queue<SceneInitEvent> SceneInitQueue =
            new Queue<SceneInitEvent>();

        /// <summary>
        /// Copies handle, build index and name at load time so the purge on unload and the later
        /// publications can use them without reading the Scene again; LoadedFrame records the frame
        /// the load was seen on.
        /// </summary>
        private sealed class SceneInitEvent
        {
            internal SceneInitEvent(Scene scene)
            {
                Scene = scene;
                Handle = scene.handle;
                BuildIndex = scene.buildIndex;
                Name = scene.name;
                LoadedFrame = Time.frameCount;
            }

            internal Scene Scene { get; }
            internal int Handle { get; }
            internal int BuildIndex { get; }
            internal string Name { get; }
            internal int LoadedFrame { get; }
        }

        internal static void InstallSceneHooks(Action<string> addStartupWarning)
        {
            if (!_sceneLoadedHookInstalled)
            {
                try
                {
                    // An existing delegate is combined with the new handler so other subscribers
                    // are kept; a null event is simply assigned. The managed Action is converted
                    // to a UnityAction for Combine, and the combined result is cast back to the
                    // IL2CPP delegate type.
                    SceneManager.sceneLoaded =
                        SceneManager.sceneLoaded == null
                            ? (UnityAction<Scene, LoadSceneMode>)new Action<Scene, LoadSceneMode>(OnSceneLoaded)
                            : Il2CppSystem.Delegate.Combine(
                                SceneManager.sceneLoaded,
                                (UnityAction<Scene, LoadSceneMode>)new Action<Scene, LoadSceneMode>(OnSceneLoaded))
                                .Cast<UnityAction<Scene, LoadSceneMode>>();
                    _sceneLoadedHookInstalled = true;
                }
                catch (Exception error)
                {
                    // The warning is sent through InvokeLifecycle so a throwing warning sink is
                    // caught and counted instead of aborting the unloaded-hook install that
                    // follows.
                    Exception capturedError = error;
                    InvokeLifecycle("SceneLoadedHook.Warning", () =>
                        addStartupWarning?.Invoke(
                            "Scene loaded hook failed: " + capturedError.Message));
                }
            }

            if (!_sceneUnloadedHookInstalled)
            {
                try
                {
                    SceneManager.sceneUnloaded =
                        SceneManager.sceneUnloaded == null
                            ? (UnityAction<Scene>)new Action<Scene>(OnSceneUnloaded)
                            : Il2CppSystem.Delegate.Combine(
                                SceneManager.sceneUnloaded,
                                (UnityAction<Scene>)new Action<Scene>(OnSceneUnloaded))
                                .Cast<UnityAction<Scene>>();
                    _sceneUnloadedHookInstalled = true;
                }
                catch (Exception error)
                {
                    Exception capturedError = error;
                    InvokeLifecycle("SceneUnloadedHook.Warning", () =>
                        addStartupWarning?.Invoke(
                            "Scene unloaded hook failed: " + capturedError.Message));
                }
            }
        }

        /// <summary>
        /// Covers a scene that was already active before the hooks were installed by treating it as
        /// a Single load, so it gets the same queue entry and publications as a hooked load. Only a
        /// valid, loaded scene with a non-empty name qualifies.
        /// </summary>
        internal static void QueueInitialSceneIfAvailable()
        {
            if (_sceneLoadObserved) return;

            try
            {
                Scene scene = SceneManager.GetActiveScene();
                if (scene.IsValid() && scene.isLoaded && !string.IsNullOrEmpty(scene.name))
                    OnSceneLoaded(scene, LoadSceneMode.Single);
            }
            catch (Exception error)
            {
                RuntimeEntryPoint.LogSource.LogWarning(
                    "Initial scene probe failed: " + error.Message);
            }
        }

        /// <summary>
        /// Processes at most as many events as were queued on entry, so events re-queued during
        /// this pass wait for the next call; with 3 queued and one put back, the loop stops after 3
        /// dequeues and the returned one stays.
        /// </summary>
        internal static void PumpSceneInitialized()
        {
            if (SceneInitQueue.Count == 0) return;

            // One frame value is captured for the whole pass, so every event is compared against
            // the same frame.
            int frame = Time.frameCount;
            int remaining = SceneInitQueue.Count;
            while (remaining-- > 0 && SceneInitQueue.Count > 0)
            {
                SceneInitEvent scene = SceneInitQueue.Dequeue();
                InvokeLifecycle("SceneInitialized", () =>
                    InitializeScene(scene, frame));
            }
        }

        private static void InitializeScene(SceneInitEvent scene, int frame)
        {
            // Events for scenes no longer valid or loaded are dropped without any publication.
            if (!scene.Scene.IsValid() || !scene.Scene.isLoaded) return;

            // Initialization waits for a later frame.
            if (scene.LoadedFrame == frame)
            {
                // The event goes back to the tail; for example a scene loaded on frame 100 and
                // pumped on frame 100 is re-queued and initialized by the first pump on frame 101
                // or later.
                SceneInitQueue.Enqueue(scene);
                return;
            }

            // Initialized goes to the legacy bridge, then modding, then Sons, each in its own
            // InvokeLifecycle so one failing consumer does not stop the others.
            InvokeLifecycle("SceneInitialized.RedLoader", () =>
                LegacyLifecycleBridge.PublishSceneInitialized(scene.BuildIndex, scene.Name));
            InvokeLifecycle("SceneInitialized.Modding", () =>
                Modding.PublishScene(
                    "initialized", scene.BuildIndex, scene.Name));
            InvokeLifecycle("SceneInitialized.Sons", () =>
                Dortelio.Sons.GameRuntime.PublishScene(
                    "Initialized", scene.BuildIndex, scene.Name));
        }

        /// <summary>
        /// Runs the action inside a timing scope named after it and catches its exception. Failures
        /// are counted per name: the first logs the full exception, then every 300th logs the count
        /// with type and message, so failures 1, 300 and 600 are logged and 2 to 299 are not.
        /// </summary>
        internal static void InvokeLifecycle(string name, Action action)
        {
            try
            {
                using (CaptureTimingScope timing = PerformanceCapture.MeasureCallback(name))
                    action();
            }
            catch (Exception error)
            {
                int count;
                LifecycleErrorCounts.TryGetValue(name, out count);
                // unchecked lets the counter wrap rather than throw once it passes int.MaxValue.
                count = unchecked(count + 1);
                LifecycleErrorCounts[name] = count;

                if (count == 1 || count % 300 == 0)
                    try
                    {
                        RuntimeEntryPoint.LogSource?.LogWarning(
                            name + " failed" +
                            (count == 1 ? ": " + error
                                : " " + count + " times: " +
                                  error.GetType().Name + ": " + error.Message));
                    }
                    catch (Exception logError)
                    {
                        // If writing the warning itself fails, only the logger exception's type
                        // name is traced, so the report does not go back through the failing
                        // logger.
                        RuntimeEntryPoint.TraceCompat(
                            "Lifecycle failure logging failed for " + name + ": " +
                            logError.GetType().FullName);
                    }
            }
        }

        /// <summary>
        /// Keyed by lifecycle name with ordinal comparison; counts only grow, so throttling spans
        /// the whole process.
        /// </summary>
        private static readonly Dictionary<string, int> LifecycleErrorCounts =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Creates the hidden DontDestroyOnLoad object carrying RuntimeDriver unless a live driver
        /// exists. A registration failure is only a warning; a failure while attaching destroys the
        /// half-built host and rethrows, leaving no live driver so a later call can try again.
        /// </summary>
        internal static void CreateDriver()
        {
            // Unity's bool conversion is false for both null and a destroyed component, so a
            // destroyed driver gets recreated.
            if (_driver)
                return;

            try
            {
                ClassInjector.RegisterTypeInIl2Cpp<RuntimeDriver>();
            }
            catch (Exception exception)
            {
                RuntimeEntryPoint.LogSource.LogWarning(
                    "Driver type registration warning: " + exception.Message);
            }

            GameObject host = new GameObject(
                $"SolmeRel Endnight Loader Core");
            try
            {
                UnityEngine.Object.DontDestroyOnLoad(host);
                host.hideFlags = HideFlags.HideAndDontSave;
                _driver = host.AddComponent<RuntimeDriver>();
                if (!_driver)
                    throw new InvalidOperationException(
                        "The loader runtime driver could not be attached.");
            }
            catch
            {
                UnityEngine.Object.Destroy(host);
                throw;
            }
        }

        private static RuntimeDriver _driver;

        /// <summary>
        /// The load mode is ignored; single and additive loads are handled alike.
        /// </summary>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            InvokeLifecycle("SceneLoaded", () => PublishSceneLoaded(scene));
        }

        private static void PublishSceneLoaded(Scene scene)
        {
            if (!scene.IsValid())
                return;

            // The snapshot is taken before any publication so the queued event and every load
            // publication share one build index and name.
            SceneInitEvent pending = new SceneInitEvent(scene);
            _sceneLoadObserved = true;
            // At 64 pending events the oldest is dropped and a warning logged, so that scene never
            // gets an initialized publication; a 65th load removes the first entry before
            // enqueueing.
            if (SceneInitQueue.Count >= 64)
            {
                SceneInitQueue.Dequeue();
                InvokeLifecycle("SceneInitQueueOverflow", () =>
                    RuntimeEntryPoint.LogSource?.LogWarning(
                        "Scene initialization queue reached 64 entries; dropping " +
                        "the oldest scene event."));
            }
            SceneInitQueue.Enqueue(pending);
            // Load publications go to the menu bridge, modding, Sons and then the legacy bridge,
            // each isolated by InvokeLifecycle.
            InvokeLifecycle("SceneLoaded.MenuBridge", () =>
                GameMenuBridge.OnSceneLoaded(scene));
            InvokeLifecycle("SceneLoaded.Modding", () =>
                Modding.PublishScene(
                    "loaded", pending.BuildIndex, pending.Name));
            InvokeLifecycle("SceneLoaded.Sons", () =>
                Dortelio.Sons.GameRuntime.PublishScene(
                    "Loaded", pending.BuildIndex, pending.Name));
            InvokeLifecycle("SceneLoaded.RedLoader", () =>
                LegacyLifecycleBridge.PublishSceneLoaded(pending.BuildIndex, pending.Name));
        }

        private static void OnSceneUnloaded(Scene scene)
        {
            InvokeLifecycle("SceneUnloaded", () => PublishSceneUnloaded(scene));
        }

        /// <summary>
        /// The menu bridge hears of the unload before validity is checked, so it is told even about
        /// an invalid scene.
        /// </summary>
        private static void PublishSceneUnloaded(Scene scene)
        {
            InvokeLifecycle("SceneUnloaded.MenuBridge", () =>
                GameMenuBridge.OnSceneUnloaded(scene));
            // Rotates the queue once, dropping every event with the unloaded scene's handle and
            // keeping the rest in order; queued handles 5, 7, 5 with handle 5 unloaded leave only
            // 7.
            int handle = scene.handle;
            int pending = SceneInitQueue.Count;
            while (pending-- > 0)
            {
                SceneInitEvent queued = SceneInitQueue.Dequeue();
                if (queued.Handle != handle)
                    SceneInitQueue.Enqueue(queued);
            }

            // Build index and name are read only for a valid scene and copied into locals for the
            // closures below.
            if (!scene.IsValid())
                return;
            int buildIndex = scene.buildIndex;
            string name = scene.name;
            InvokeLifecycle("SceneUnloaded.RedLoader", () =>
                LegacyLifecycleBridge.PublishSceneUnloaded(buildIndex, name));
            InvokeLifecycle("SceneUnloaded.Modding", () =>
                Modding.PublishScene("unloaded", buildIndex, name));
            InvokeLifecycle("SceneUnloaded.Sons", () =>
                Dortelio.Sons.GameRuntime.PublishScene("Unloaded", buildIndex, name));
        }

    }
}
