#pragma warning disable RLBETA1010

using System;
using System.Threading;
using Bolt;
using HarmonyLib;
using PathologicalGames;
using Sons;
using Sons.Animation.PlayerControl;
using Sons.Multiplayer;
using Sons.Save;
using UnityEngine;

namespace Dortelio.Loader;

// World systems that race engine shutdown, and named save state crossing the
// network. Each prefix steps aside unless its own case applies, so native
// behavior is otherwise unchanged.
//
// * GreeblePlugin.Destroy(GameObject): once the game is quitting and the
//   greeble pool is gone, the greeble is destroyed directly.
// * DistanceActivatedGroup.OnEnable: skipped while the game is quitting and
//   the work scheduler instance is gone.
// * NamedIntDataLoadBoltSync.AfterLoadCallback: brackets the bulk load of
//   replicated save data on the current thread.
// * NamedIntDataBoltExtensions.UpdateInBoltNetwork: during that bulk load, a
//   network update runs only for state that is networked.
internal static class GameLifecycleFixes
{
    private static int _installationAttempted;
    private static int _reportedFailure;
    /// <summary>
    /// This is set only after every patch is applied. Until then, each prefix returns true and
    /// native behavior runs.
    /// </summary>
    private static bool _enabled;
    /// <summary>
    /// Per thread, so a bulk load on one thread does not filter network updates made on another.
    /// </summary>
    [ThreadStatic] private static bool _bulkNamedStateSync;

    internal static void InstallHarmonyPatches(
        HarmonySupportSnapshot support,
        Action<string>? warning)
    {
        // Installation happens at most once, whatever the outcome of the first attempt.
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
        {
            return;
        }

        if (support is null || !support.SafeForHarmonyPatches)
        {
            warning?.Invoke("World lifecycle fixes are unavailable: Harmony support is not ready.");
            return;
        }

        var harmony = new Harmony("com.solmerel.sotf.endnightloader.sons-game-lifecycle");
        try
        {
            if (!GameBuild.IsRecognized)
            {
                if (!GameBuild.IsDedicatedServer)
                {
                    warning?.Invoke("World lifecycle fixes skipped for an unrecognized game build.");
                }

                return;
            }

            var greebleDestroy = AccessTools.DeclaredMethod(
                typeof(GreeblePlugin),
                nameof(GreeblePlugin.Destroy),
                new[] { typeof(GameObject) })
                ?? throw new MissingMethodException(
                    nameof(GreeblePlugin.Destroy));
            var distanceGroupEnable = AccessTools.DeclaredMethod(
                typeof(DistanceActivatedGroup),
                nameof(DistanceActivatedGroup.OnEnable),
                Type.EmptyTypes)
                ?? throw new MissingMethodException(
                    nameof(DistanceActivatedGroup.OnEnable));
            var namedIntBoltLoad = AccessTools.DeclaredMethod(
                typeof(NamedIntDataLoadBoltSync),
                nameof(NamedIntDataLoadBoltSync.AfterLoadCallback),
                Type.EmptyTypes)
                ?? throw new MissingMethodException(
                    nameof(NamedIntDataLoadBoltSync.AfterLoadCallback));
            var namedIntBoltUpdate = AccessTools.DeclaredMethod(
                typeof(NamedIntDataBoltExtensions),
                nameof(NamedIntDataBoltExtensions.UpdateInBoltNetwork),
                new[] { typeof(NamedIntData), typeof(bool) })
                ?? throw new MissingMethodException(
                    nameof(NamedIntDataBoltExtensions.UpdateInBoltNetwork));

            harmony.Patch(
                greebleDestroy,
                prefix: new HarmonyMethod(
                    typeof(GameLifecycleFixes),
                    nameof(BeforeGreebleDestroy)));
            harmony.Patch(
                distanceGroupEnable,
                prefix: new HarmonyMethod(
                    typeof(GameLifecycleFixes),
                    nameof(BeforeDistanceGroupEnable)));
            harmony.Patch(
                namedIntBoltUpdate,
                prefix: new HarmonyMethod(
                    typeof(GameLifecycleFixes),
                    nameof(BeforeNamedIntUpdate)));
            // The update filter is patched before the load bracket, so the bulk flag can never be
            // raised without the filter in place.
            harmony.Patch(
                namedIntBoltLoad,
                prefix: new HarmonyMethod(
                    typeof(GameLifecycleFixes),
                    nameof(BeforeNamedIntLoad)),
                postfix: new HarmonyMethod(
                    typeof(GameLifecycleFixes),
                    nameof(AfterNamedIntLoad)));

            _enabled = true;
            RuntimeEntryPoint.LogSource?.LogInfo(
                "World lifecycle fixes registered for the recognized game build.");
        }
        catch (Exception error)
        {
            _enabled = false;
            harmony.UnpatchSelf();
            warning?.Invoke("World lifecycle fixes were not installed: " + error);
        }
    }

    private static bool BeforeGreebleDestroy(
        GameObject? __0,
        bool __runOriginal)
    {
        if (!_enabled || !__runOriginal)
        {
            return true;
        }

        try
        {
            // During a normal shutdown the pool still owns the greeble, so let
            // the game return it through the path it was written for. Once the
            // pool is gone, destroy directly — which is exactly what the game
            // does when it has no pool to return to.
            if (!__0 || !GameState.IsQuitting)
            {
                return true;
            }

            // While the Greebles pool still exists, the native destroy path handles the greeble.
            if (PoolManager.Pools.TryGetValue("Greebles", out var pool) && pool)
            {
                return true;
            }

            // The original is skipped here, because the greeble has already been destroyed.
            UnityEngine.Object.Destroy(__0);
            return false;
        }
        catch (Exception error)
        {
            ReportFailure(error);
            return true;
        }
    }

    private static bool BeforeDistanceGroupEnable(bool __runOriginal)
    {
        if (!_enabled || !__runOriginal)
        {
            return true;
        }

        try
        {
            // OnEnable is skipped only when the game is quitting and the work scheduler instance
            // is gone. Otherwise it runs as usual.
            return !GameState.IsQuitting || WorkScheduler._instance;
        }
        catch (Exception error)
        {
            ReportFailure(error);
            return true;
        }
    }

    /// <summary>
    /// Only the first failure across all these prefixes is logged. Every failing prefix still runs
    /// the original.
    /// </summary>
    private static void ReportFailure(Exception error)
    {
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0)
        {
            return;
        }

        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "World lifecycle correction failed; native behavior retained: " + error);
        }
        catch (Exception)
        {
        }
    }

    private static void BeforeNamedIntLoad(bool __runOriginal, out bool __state)
    {
        // The previous flag is kept and restored by the postfix, so a nested load cannot clear the
        // flag of an outer one.
        __state = _bulkNamedStateSync;
        if (_enabled && __runOriginal)
        {
            _bulkNamedStateSync = true;
        }
    }

    private static void AfterNamedIntLoad(bool __state)
    {
        _bulkNamedStateSync = __state;
    }

    private static bool BeforeNamedIntUpdate(
        NamedIntData __0,
        bool __1,
        bool __runOriginal)
    {
        // Filtering applies only inside a bulk load, when __1 is true and the data is non-null. A
        // false IsNetworked result skips the network update.
        if (!_enabled || !__runOriginal || !_bulkNamedStateSync || !__1 || ReferenceEquals(__0, null))
        {
            return true;
        }

        try
        {
            return GameState.IsNetworked(__0);
        }
        catch (Exception error)
        {
            ReportFailure(error);
            return true;
        }
    }
}
