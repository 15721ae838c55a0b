/*
 * Carries out RedLoader coroutine start and stop requests on the shared host behaviour, and tracks
 * each routine it starts so that routine can be torn down later. Start goes through PrepareStart,
 * which either confirms the support module is ready or queues the routine. StartOnHost then wraps
 * the routine in a ManagedEnumerator, starts it on the host and records it in Running, keyed by
 * the native token pointer. Completion removes the entry through Forget. Each update drops
 * routines whose owner is gone or inactive, and application quit stops everything and blocks
 * further starts. All state is static and tied to the thread recorded by InitializeOwnerThread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RedLoader.Unity.IL2CPP.Utils.Collections;
using BepGlobal = RedLoader.Unity.IL2CPP.UnityEngine.GlobalBehaviour;
using UnityEngine;

namespace Dortelio.Loader;

internal sealed class Coroutines : RedLoader.ICoroutineDriver
{
    private static readonly Coroutines Driver = new();
    /// <summary>
    /// Maps a native coroutine pointer to its record. _runningSnapshot caches the values as an
    /// array and is set to null after every change, so GetRunningSnapshot rebuilds it on next use.
    /// </summary>
    private static readonly Dictionary<IntPtr, RunningCoroutine> Running = new();
    private static RunningCoroutine[] _runningSnapshot = Array.Empty<RunningCoroutine>();
    /// <summary>
    /// Zero means no owner thread is bound yet, and in that state RequireOwnerThread lets any
    /// thread through.
    /// </summary>
    private static int _ownerThreadId;
    private static bool _observingLifecycle;
    private static bool _stopping;

    private Coroutines()
    {
    }

    internal static void Install()
    {
        RedLoader.Coroutines.SetDriver(Driver);
    }

    public Coroutine Start(IEnumerator routine)
    {
        // A false result means the routine was queued for later, so the caller gets a null
        // Coroutine instead of a token.
        if (!PrepareStart(routine))
        {
            return null;
        }

        return StartOnHost(routine);
    }

    public void Stop(Coroutine coroutineToken)
    {
        if (coroutineToken == null)
        {
            return;
        }

        RequireOwnerThread();
        // Tokens started through this driver are stopped and disposed here. Other tokens fall
        // through to the host's StopCoroutine, but only once the support module is ready.
        if (StopOwned(coroutineToken))
        {
            return;
        }

        if (!CanStop())
        {
            return;
        }

        if (BepGlobal.Instance == null)
        {
            throw new NotSupportedException(
                "Support module must be initialized before stopping coroutines");
        }
        BepGlobal.Instance.StopCoroutine(coroutineToken);
    }

    internal static bool PrepareStart(IEnumerator routine)
    {
        ArgumentNullException.ThrowIfNull(routine);
        RequireOwnerThread();
        if (_stopping)
        {
            throw new InvalidOperationException("Coroutines cannot be started while the application is quitting.");
        }
        if (LegacyRedLoaderCompatibility.IsSupportModuleReady())
        {
            return true;
        }

        // Makes one attempt to bring the support module up on demand before falling back to the
        // queue.
        LegacyRedLoaderCompatibility.TryInitializeSupportModule(null);
        if (LegacyRedLoaderCompatibility.IsSupportModuleReady())
        {
            return true;
        }

        LegacyRedLoaderCompatibility.QueueCoroutineStart(routine);
        RuntimeEntryPoint.TraceCompat(
            "Queued RedLoader coroutine start because support module was not initialized.");
        return false;
    }

    internal static bool CanStop()
    {
        RequireOwnerThread();
        if (LegacyRedLoaderCompatibility.IsSupportModuleReady())
        {
            return true;
        }

        RuntimeEntryPoint.TraceCompat(
            "Blocked RedLoader coroutine stop because support module is not initialized yet.");
        return false;
    }

    internal static void InitializeOwnerThread()
    {
        RequireOwnerThread();
        // The check above already rejects any other bound thread, so this only changes the value
        // while it is still zero. The handlers below are subscribed only once.
        _ownerThreadId = Environment.CurrentManagedThreadId;
        if (_observingLifecycle)
        {
            return;
        }

        RedLoader.GlobalEvents.OnUpdate.Subscribe(CleanupDestroyedOwners);
        RedLoader.GlobalEvents.OnApplicationQuit.Subscribe(Shutdown);
        _observingLifecycle = true;
    }

    internal static void RequireOwnerThread()
    {
        if (_ownerThreadId != 0 &&
            _ownerThreadId != Environment.CurrentManagedThreadId)
        {
            throw new InvalidOperationException(
                "Coroutine operations must run on the Unity owner thread.");
        }
    }

    internal static bool TryStartObserved(IEnumerator routine, Action<bool, Exception> completed,
        out Coroutine token, out string problem)
    {
        ArgumentNullException.ThrowIfNull(routine);
        ArgumentNullException.ThrowIfNull(completed);
        token = null;
        problem = "Coroutine observation requires the initialized Unity owner thread.";
        // Unlike the public start path, this never initializes or queues anything. It refuses
        // unless the lifecycle handlers are hooked and the caller is the bound owner thread, and
        // it reports the reason in problem.
        if (!_observingLifecycle || _ownerThreadId != Environment.CurrentManagedThreadId)
        {
            return false;
        }
        if (_stopping)
        {
            problem = "Coroutines cannot be started while the application is quitting.";
            return false;
        }

        BepGlobal owner;
        try
        {
            owner = BepGlobal.Instance;
            if (owner == null || !owner.gameObject.activeInHierarchy)
            {
                problem = "The coroutine host is unavailable or inactive.";
                return false;
            }
        }
        catch (Exception hostProblem)
        {
            problem = "The coroutine host could not be read: " + hostProblem.Message;
            return false;
        }

        ManagedEnumerator managed = ManagedEnumerator.CreateRedLoader(routine);
        // The observer stays held back until ReleaseCompletionNotification in the finally block.
        // This keeps it from firing mid-start, even if the routine finishes at once or the start
        // throws.
        managed.ObserveCompletion(completed);
        try
        {
            token = StartOnHost(owner, managed);
        }
        catch (Exception error)
        {
            managed.RecordFailure(error);
            try
            {
                managed.Dispose();
            }
            catch (Exception cleanup)
            {
                managed.RecordFailure(cleanup);
            }
        }
        finally
        {
            managed.ReleaseCompletionNotification();
        }
        problem = null;
        return true;
    }

    internal static Coroutine StartOnHost(IEnumerator routine)
    {
        ArgumentNullException.ThrowIfNull(routine);
        RequireOwnerThread();
        if (_stopping)
        {
            throw new InvalidOperationException("Coroutines cannot be started while the application is quitting.");
        }
        BepGlobal owner = BepGlobal.Instance;
        if (owner == null)
        {
            throw new NotSupportedException(
                "Support module must be initialized before starting coroutines");
        }
        InitializeOwnerThread();
        ManagedEnumerator managedRoutine = ManagedEnumerator.CreateRedLoader(routine);
        return StartOnHost(owner, managedRoutine);
    }

    private static Coroutine StartOnHost(BepGlobal owner, ManagedEnumerator managed)
    {
        RunningCoroutine running = new(owner, managed);
        // Registered before the start call, so a routine that ends during StartCoroutine still
        // runs it. Forget ignores records that were never added.
        managed.OnCompleted(() => Forget(running));

        try
        {
            // Token is assigned only after StartCoroutine returns. Until then Forget sees a null
            // token and does nothing.
            Coroutine token = owner.StartCoroutine(managed.WrapToIl2Cpp());
            running.Token = token;
            // A null token means Unity did not run the routine. A failure is recorded only if the
            // routine had not already finished on its own, and the routine is then disposed.
            if (token == null)
            {
                if (!managed.IsFinished)
                {
                    managed.RecordFailure(new InvalidOperationException(
                        "Unity did not start the coroutine."));
                }
                managed.Dispose();
            }
            else if (_stopping || owner == null)
            {
                StopRunning(running);
            }
            else if (!managed.IsFinished)
            {
                Running.Add(token.Pointer, running);
                _runningSnapshot = null;
            }
            return token;
        }
        catch (Exception error)
        {
            managed.RecordFailure(error);
            try
            {
                managed.Dispose();
            }
            catch (Exception cleanup)
            {
                throw new AggregateException(
                    "Coroutine start and cleanup failed.", error, cleanup);
            }
            throw;
        }
    }


    internal static bool StopOwned(Coroutine token)
    {
        RequireOwnerThread();
        if (token == null)
        {
            // A null token is treated as already stopped.
            return true;
        }
        if (!Running.Remove(token.Pointer, out RunningCoroutine running))
        {
            return false;
        }
        _runningSnapshot = null;
        StopRunning(running);
        return true;
    }

    private static void StopRunning(RunningCoroutine running)
    {
        // Both the stop and the dispose are attempted. A stop failure is rethrown with its
        // original stack only after the dispose, and if both fail they are combined.
        Exception failure = null;
        try
        {
            if (running.Owner != null && running.Token != null)
            {
                running.Owner.StopCoroutine(running.Token);
            }
        }
        catch (Exception ex)
        {
            failure = ex;
            running.Routine.RecordFailure(ex);
        }

        try
        {
            running.Routine.Dispose();
        }
        catch (Exception cleanup)
        {
            if (failure != null)
            {
                throw new AggregateException(
                    "Coroutine stop and cleanup failed.", failure, cleanup);
            }
            throw;
        }
        if (failure != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    private static void Forget(RunningCoroutine running)
    {
        Coroutine token = running.Token;
        // Removes the entry only when it still holds this very record, so a late callback cannot
        // evict a newer routine that reuses the same native pointer.
        if (token != null &&
            Running.TryGetValue(token.Pointer, out RunningCoroutine current) &&
            ReferenceEquals(current, running))
        {
            Running.Remove(token.Pointer);
            _runningSnapshot = null;
        }
    }

    private static void CleanupDestroyedOwners()
    {
        RequireOwnerThread();
        if (Running.Count == 0)
        {
            return;
        }

        RunningCoroutine[] snapshot = GetRunningSnapshot();
        BepGlobal owner = null;
        bool ownerActive = false;
        foreach (RunningCoroutine running in snapshot)
        {
            // The activeInHierarchy check is repeated only when an entry's owner differs from the
            // previous entry's owner.
            if (!ReferenceEquals(owner, running.Owner))
            {
                owner = running.Owner;
                ownerActive = owner != null && owner.gameObject.activeInHierarchy;
            }
            if (!ownerActive)
            {
                // The loop walks the snapshot array, which Forget only detaches by nulling the
                // cache, so removals do not disturb it. Dispose errors are traced so one routine
                // cannot end the sweep.
                Forget(running);
                try
                {
                    running.Routine.Dispose();
                }
                catch (Exception ex)
                {
                    RuntimeEntryPoint.TraceCompat("Destroyed coroutine owner cleanup failed: " + ex);
                }
            }
        }
    }

    private static void Shutdown()
    {
        RequireOwnerThread();
        // Set before anything is stopped, so starts attempted from cleanup callbacks throw or
        // report a problem instead of registering new routines.
        _stopping = true;
        RunningCoroutine[] snapshot = GetRunningSnapshot();
        // The map and cache are emptied before the stops, so Forget calls from completion
        // callbacks find nothing to remove. Each stop failure is traced and the rest still run.
        Running.Clear();
        _runningSnapshot = Array.Empty<RunningCoroutine>();

        foreach (RunningCoroutine running in snapshot)
        {
            try
            {
                StopRunning(running);
            }
            catch (Exception ex)
            {
                RuntimeEntryPoint.TraceCompat("Coroutine shutdown cleanup failed: " + ex);
            }
        }
    }

    private static RunningCoroutine[] GetRunningSnapshot()
    {
        if (_runningSnapshot == null)
        {
            _runningSnapshot = new RunningCoroutine[Running.Count];
            Running.Values.CopyTo(_runningSnapshot, 0);
        }
        return _runningSnapshot;
    }

    /// <summary>
    /// Pairs the host that started a routine with its wrapper and native token. Token is set after
    /// construction because it exists only once StartCoroutine returns.
    /// </summary>
    private sealed class RunningCoroutine
    {
        internal readonly BepGlobal Owner;
        internal readonly ManagedEnumerator Routine;
        internal Coroutine Token;

        internal RunningCoroutine(BepGlobal owner, ManagedEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
        }
    }
}
