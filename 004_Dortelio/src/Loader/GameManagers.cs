/*
 * Finds the game's manager root transform and hands out components from beneath it, caching the
 * root in SonsSdk.GameManagers._instance. Initialize binds the driver to the first thread that
 * calls it and subscribes to SDK events; Create clears the cache, marks the game as activated and
 * tries to resolve the root, while world exit and the title or loading scenes clear both. Every
 * lookup except GetManager first checks the calling thread and the activated flag. It then reuses
 * the cached root while its scene is loaded, or rediscovers the root as the parent of the
 * DebugConsole transform. Failures are reported through ManagerAccessStatus rather than thrown.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes;
using Dortelio.Sons;
using RedLoader;
using SonsSdk;
using TheForest;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dortelio.Loader;

internal sealed class GameManagers : ISdkGameManagerDriver
{
    internal static readonly GameManagers Instance = new();

    private bool _gameActivated;
    private int _ownerThreadId;

    private GameManagers() { }

    public void Initialize()
    {
        // Only the first caller swaps its thread id into _ownerThreadId, which starts at 0. Later
        // calls from any thread return without subscribing again, and that first thread becomes
        // the only one CheckThread accepts.
        if (System.Threading.Interlocked.CompareExchange(
                ref _ownerThreadId, Environment.CurrentManagedThreadId, 0) != 0)
        {
            return;
        }

        SdkEvents.OnGameActivated.Subscribe(SonsSdk.GameManagers.Create);
        SdkEvents.OnWorldExited.Subscribe(Reset);
        SdkEvents.OnSonsSceneInitialized.Subscribe(OnSceneInitialized);
    }

    public void Create()
    {
        if (CheckThread() != ManagerAccessStatus.Ready) return;

        // Dropping the cached wrapper makes TryGetRoot rediscover the root for the newly activated
        // world instead of keeping one from an earlier world.
        SonsSdk.GameManagers._instance = null;
        _gameActivated = true;

        _ = TryGetRoot(out _, out _);
    }

    /// <summary>
    /// Unlike TryGetManager, this skips the thread and activation checks and never rediscovers the
    /// root, so it returns null until something has been cached.
    /// </summary>
    public T? GetManager<T>(string managerName) where T : Component
    {
        var manager = SonsSdk.GameManagers._instance;
        if (manager == null || !manager._gameManagersTr) return null;

        var child = manager._gameManagersTr.Find(managerName);
        return child ? child.GetComponent<T>() : null;
    }

    internal bool TryGetManager<T>(
        string managerPath,
        out T? manager,
        out ManagerAccessStatus status) where T : Component
    {
        manager = null;
        status = CheckThread();
        if (status != ManagerAccessStatus.Ready) return false;

        // Paths must be relative to the root. A leading '/' would make Transform.Find search from
        // the scene's top level instead of under the root.
        if (string.IsNullOrWhiteSpace(managerPath) || managerPath[0] == '/')
        {
            status = ManagerAccessStatus.InvalidPath;
            return false;
        }

        if (!TryGetRoot(out var root, out status)) return false;
        try
        {
            var child = root!.Find(managerPath);
            // Checks both the managed wrapper (null or collected) and Unity's overloaded bool,
            // which is false for destroyed native objects.
            if (child == null || child.WasCollected || !child)
            {
                status = ManagerAccessStatus.ManagerNotFound;
                return false;
            }

            var component = child.GetComponent<T>();
            if (component == null || component.WasCollected || !component)
            {
                status = ManagerAccessStatus.ComponentNotFound;
                return false;
            }

            manager = component;
            return true;
        }
        catch (Exception)
        {
            // Any exception from the native calls is reported as Failed instead of propagating to
            // the caller.
            status = ManagerAccessStatus.Failed;
            return false;
        }
    }

    /// <summary>
    /// Reports the status a lookup would reach before resolving its path. As a side effect it may
    /// discover and cache the root.
    /// </summary>
    internal ManagerAccessStatus GetReadiness()
    {
        _ = TryGetRoot(out _, out var status);
        return status;
    }

    private bool TryGetRoot(
        out Transform? root,
        out ManagerAccessStatus status)
    {
        root = null;
        status = CheckThread();
        if (status != ManagerAccessStatus.Ready) return false;
        if (!_gameActivated)
        {
            status = ManagerAccessStatus.WorldUnavailable;
            return false;
        }

        try
        {
            var cached = SonsSdk.GameManagers._instance?._gameManagersTr;
            if (IsLoadedRoot(cached))
            {
                root = cached!;
                return true;
            }

            // The stale cache is cleared before rediscovery, and the status is preset so every
            // early return below reports RootUnavailable.
            SonsSdk.GameManagers._instance = null;
            status = ManagerAccessStatus.RootUnavailable;

            var console = DebugConsole.Instance;
            if (console == null || console.WasCollected || !console)
                return false;

            var managedConsole = console.transform;
            if (managedConsole == null ||
                managedConsole.WasCollected || !managedConsole)
            {
                return false;
            }

            // The manager root is taken to be the transform that holds the debug console.
            var discoveredRoot = managedConsole.parent;
            if (!IsLoadedRoot(discoveredRoot))
                return false;

            SonsSdk.GameManagers._instance = new SonsSdk.GameManagers(discoveredRoot!);
            root = discoveredRoot;
            status = ManagerAccessStatus.Ready;
            return true;
        }
        catch (Exception)
        {
            SonsSdk.GameManagers._instance = null;
            status = ManagerAccessStatus.Failed;
            return false;
        }
    }

    private ManagerAccessStatus CheckThread()
    {
        var owner = System.Threading.Volatile.Read(ref _ownerThreadId);
        // 0 means Initialize has not run yet.
        if (owner == 0) return ManagerAccessStatus.Unavailable;
        if (Environment.CurrentManagedThreadId != owner)
            return ManagerAccessStatus.WrongThread;
        return ManagerAccessStatus.Ready;
    }

    private static bool IsLoadedRoot(Transform? root)
    {
        if (root == null || root.WasCollected || !root) return false;
        var scene = root.gameObject.scene;
        // A root whose scene is invalid or unloaded counts as absent, which forces rediscovery.
        return scene.IsValid() && scene.isLoaded;
    }

    private void OnSceneInitialized(ESonsScene scene)
    {
        if (scene is ESonsScene.TitleScene or ESonsScene.MainLoading)
            Reset();
    }

    private void Reset()
    {
        // Calls from any thread other than the owner leave the flag and cache untouched.
        if (CheckThread() != ManagerAccessStatus.Ready) return;

        _gameActivated = false;
        SonsSdk.GameManagers._instance = null;
    }
}
