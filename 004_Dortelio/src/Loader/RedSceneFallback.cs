/*
 * Turns Unity scene load and unload callbacks into the loader's scene events. Initialize chains
 * handlers onto SceneManager. Each load queues a PendingScene and raises OnSceneWasLoaded, and an
 * unload removes that scene's queued entries. OnUpdate drains the queue, so OnSceneWasInitialized
 * fires one update after a scene is first seen there.
 */
using Il2CppInterop.Runtime.Injection;

using RedLoader;
using RedLoader.Support;
using RedLoader.Unity.IL2CPP.UnityEngine;

using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace Dortelio.Loader;

internal sealed class RedSceneFallback : ISceneHandlerFallbackDriver
{
    private static readonly RedSceneFallback Driver = new();

    /// <summary>
    /// Keeps the Scene and its handle alongside the base event fields, so unloads can match entries
    /// by handle and OnUpdate can check the scene is still loaded.
    /// </summary>
    private sealed class PendingScene : SceneHandler.SceneInitEvent
    {
        internal readonly Scene Scene;
        internal readonly int Handle;

        internal PendingScene(Scene scene)
        {
            Scene = scene;
            Handle = scene.handle;
            buildIndex = scene.buildIndex;
            name = scene.name;
        }
    }

    private bool _loadedHookInstalled;
    private bool _unloadedHookInstalled;
    private bool _updating;
    private int _loadingScenes;

    internal static ISceneHandlerFallbackDriver Create() => Driver;

    public void Initialize()
    {
        if (!_loadedHookInstalled)
        {
            try
            {
                // Existing subscribers are kept by combining delegates. The flag is set only after
                // success, so a failed attempt is retried on the next Initialize.
                SceneManager.sceneLoaded = SceneManager.sceneLoaded == null
                    ? (UnityAction<Scene, LoadSceneMode>)new Action<Scene, LoadSceneMode>(SceneHandler.OnSceneLoad)
                    : Il2CppSystem.Delegate.Combine(
                        SceneManager.sceneLoaded,
                        (UnityAction<Scene, LoadSceneMode>)new Action<Scene, LoadSceneMode>(SceneHandler.OnSceneLoad))
                        .Cast<UnityAction<Scene, LoadSceneMode>>();
                _loadedHookInstalled = true;
            }
            catch (Exception ex)
            {
                ReportError("SceneManager.sceneLoaded override failed", ex);
            }
        }

        if (!_unloadedHookInstalled)
        {
            try
            {
                SceneManager.sceneUnloaded = SceneManager.sceneUnloaded == null
                    ? (UnityAction<Scene>)new Action<Scene>(SceneHandler.OnSceneUnload)
                    : Il2CppSystem.Delegate.Combine(
                        SceneManager.sceneUnloaded,
                        (UnityAction<Scene>)new Action<Scene>(SceneHandler.OnSceneUnload))
                        .Cast<UnityAction<Scene>>();
                _unloadedHookInstalled = true;
            }
            catch (Exception ex)
            {
                ReportError("SceneManager.sceneUnloaded override failed", ex);
            }
        }
    }

    public void OnSceneLoad(Scene scene, LoadSceneMode mode)
    {
        var pendingScene = new PendingScene(scene);
        SceneHandler.scenesLoaded.Enqueue(pendingScene);
        // The counter stays raised while OnSceneWasLoaded listeners run, which holds off OnUpdate.
        // The finally lowers it even if a listener throws.
        _loadingScenes++;

        try
        {
            GlobalEvents.OnSceneWasLoaded.Invoke(
                pendingScene.buildIndex,
                pendingScene.name);
        }
        finally
        {
            _loadingScenes--;
        }
    }

    public void OnSceneUnload(Scene scene)
    {
        int handle = scene.handle;
        int queuedScenes = SceneHandler.scenesLoaded.Count;
        // Rotating exactly Count entries keeps the order of those that remain. For a queue A(1),
        // B(2), C(1), unloading handle 1 leaves only B.
        for (int i = queuedScenes; i > 0; i--)
        {
            var queuedScene = SceneHandler.scenesLoaded.Dequeue();
            if (queuedScene is not PendingScene pendingScene || pendingScene.Handle != handle)
                SceneHandler.scenesLoaded.Enqueue(queuedScene);
        }

        GlobalEvents.OnSceneWasUnloaded.Invoke(scene.buildIndex, scene.name);
    }

    public void OnUpdate()
    {
        // Skips re-entrant calls, calls made while a load event is being dispatched, and an empty
        // queue.
        if (_updating || _loadingScenes != 0 || SceneHandler.scenesLoaded.Count == 0)
            return;

        _updating = true;
        try
        {
            // Iterating over an array copy allows requeuing during the loop. An entry is handled
            // only while it is still at the head, so entries displaced by handlers during the pass
            // wait for a later update.
            foreach (var pendingScene in SceneHandler.scenesLoaded.ToArray())
            {
                if (SceneHandler.scenesLoaded.Count == 0 ||
                    !ReferenceEquals(SceneHandler.scenesLoaded.Peek(), pendingScene))
                    continue;

                SceneHandler.scenesLoaded.Dequeue();
                if (pendingScene is null)
                    continue;

                try
                {
                    // An entry whose scene is no longer valid or loaded is dropped without an
                    // event.
                    if (pendingScene is PendingScene loadedScene &&
                        (!loadedScene.Scene.IsValid() || !loadedScene.Scene.isLoaded))
                        continue;

                    if (pendingScene.wasLoadedThisTick)
                    {
                        GlobalEvents.OnSceneWasInitialized.Invoke(
                            pendingScene.buildIndex,
                            pendingScene.name);
                    }
                    else
                    {
                        // On the first pass the entry is marked and sent to the back. The copy
                        // holds it only once, so it fires OnSceneWasInitialized on the next update
                        // and then leaves the queue.
                        pendingScene.wasLoadedThisTick = true;
                        SceneHandler.scenesLoaded.Enqueue(pendingScene);
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and the loop moves on to the next entry.
                    ReportError("Scene initialization dispatch failed", ex);
                }
            }
        }
        finally
        {
            _updating = false;
        }
    }

    private static void ReportError(string message, Exception error)
    {
        // Logging failures are swallowed so error reporting never throws.
        try { RLog.Error($"{message}: {error}"); } catch { }
    }
}
