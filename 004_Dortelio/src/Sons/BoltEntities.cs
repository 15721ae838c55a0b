using System.Numerics;
using BepInEx.Unity.IL2CPP;
using Bolt;
using HarmonyLib;
using Dortelio.Loader;
using UdpKit;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Reports Bolt entity lifecycle state changes during connect/resync.
/// Detach operations are reported because unloaded disconnect handling may leave
/// a native entity/object state change beyond the managed callstack. The exact
/// caller and completion are still not recovered here: this is not disk-loss proof.
/// </summary>
public static class BoltEntities
{
    /// <summary>Public service key for entity lifecycle observation and support status.</summary>
    public const string ServiceKey = "solmerel.sons.boltEntities";

    private static BoltEntityHookState _state = new(
        BoltEntityHookStatus.NotAttempted,
        "Entity lifecycle observation has not been registered."
    );

    /// <summary>
    /// A monitored entity lifecycle operation completed normally or with an
    /// observer failure. This is not a complete list of Bolt calls or of
    /// candidate persistent-state mutations in every multiplayer scenario.
    /// </summary>
    public static event Action<BoltEntityChange> Changed
    {
        // A null handler is ignored, as with ordinary events.
        add
        {
            if (value is not null)
            {
                ChangeHandlers(value, add: true);
            }
        }
        remove
        {
            if (value is not null)
            {
                ChangeHandlers(value, add: false);
            }
        }
    }

    /// <summary>
    /// Current installation or unavailable-boundary status.
    /// </summary>
    public static BoltEntityHookState State => Volatile.Read(ref _state);

    /// <summary>
    /// Rebuilds the list under the lock and publishes a fresh array. A published array is never
    /// changed afterwards, so readers need no lock. Adding a handler twice calls it twice. Removal
    /// follows delegate subtraction, taking the last matching occurrence and ignoring absent
    /// handlers.
    /// </summary>
    private static void ChangeHandlers(Action<BoltEntityChange> value, bool add)
    {
        lock (HandlerLock)
        {
            Action<BoltEntityChange> updated = null;

            foreach (var current in _handlers)
            {
                updated += current;
            }

            updated = add ? updated + value : updated - value;
            // Handlers can remove themselves while dispatching. Snapshots make
            // that mutation safe without taking the lock during native work.
            var invocation = updated?.GetInvocationList();
            // An empty list becomes an empty array, never null. BeforeOperation reads Length
            // without a null check.
            var copy = invocation is null
                ? []
                : new Action<BoltEntityChange>[invocation.Length];

            for (var index = 0; index < copy.Length; index++)
            {
                copy[index] = (Action<BoltEntityChange>)invocation[index];
            }

            Volatile.Write(ref _handlers, copy);
        }
    }

    internal static void InstallHarmonyPatches(
        HarmonySupportSnapshot support,
        Action<string> warning
    )
    {
        // Do not replay failed native patch installation every frame. This
        // boundary is deliberately a one-shot decision for the process.
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
        {
            return;
        }

        Harmony harmony = null;
        try
        {
            // Entity lifecycle observation is scoped only because its hooked
            // members are part of the Bolt implementation detected above.
            if (
                support?.SafeForHarmonyPatches != true
                || !GameBuild.SupportsServerCore
            )
            {
                SetState(
                    BoltEntityHookStatus.Disabled,
                    "Entity lifecycle observation requires Harmony support and a recognized game build."
                );
                return;
            }

            // Capture integer flags for the highest-frequency observer callback
            // instead of allocating BoltEntityFlags per candidate lifecycle hit.
            _attachedMask = (int)EntityFlags.ATTACHED.bits;
            _controlMask = (int)EntityFlags.HAS_CONTROL.bits;
            harmony = new Harmony(
                "com.solmerel.sotf.endnightloader.sons-bolt-entities"
            );

            var tokenParameters = new Type[] { typeof(IProtocolToken) };
            // Any missing member throws partway through. UnpatchSelf in the catch removes the
            // patches already applied.
            Patch(nameof(Entity.AssignControl), [typeof(BoltConnection), typeof(IProtocolToken)], harmony);
            Patch(nameof(Entity.TakeControl), tokenParameters, harmony);
            Patch(nameof(Entity.ReleaseControl), tokenParameters, harmony);
            Patch(nameof(Entity.RevokeControl), tokenParameters, harmony);
            Patch(nameof(Entity.Detach), [], harmony);
            Patch(nameof(Entity.TakeControlInternal), tokenParameters, harmony);
            Patch(nameof(Entity.ReleaseControlInternal), tokenParameters, harmony);

            // The count in this text matches the seven Patch calls above.
            SetState(
                BoltEntityHookStatus.Installed,
                "Seven control/detach boundaries registered; native delivery requires multiplayer qualification."
            );
        }
        catch (Exception error)
        {
            // Never leave a half-installed observer that can stall worker
            // threads during connect/resync.
            Volatile.Write(ref _state, new BoltEntityHookState(
                BoltEntityHookStatus.Failed,
                "Entity lifecycle observation registration failed; callbacks are inactive."
            ));
            try
            {
                harmony?.UnpatchSelf();
            }
            catch (Exception rollbackError)
            {
                Warn(warning, "Entity lifecycle unpatch failed: " + rollbackError);
            }
            // Republishes the same detail so the service receives the Failed state as well.
            SetState(
                BoltEntityHookStatus.Failed,
                State.Detail
            );
            Warn(warning, "Entity lifecycle observation registration failed: " + error);
        }
    }

    /// <summary>
    /// One scope per observed call. Parent links form a per-thread stack for lifecycle calls nested
    /// inside another observed call. The outermost call has depth 0.
    /// </summary>
    private sealed class ObservationScope
    {
        internal readonly string Operation;
        internal readonly Action<BoltEntityChange>[] Handlers;
        internal readonly ObservationScope Parent;
        internal readonly int Depth;
        internal BoltEntitySnapshot Before;
        internal BoltEntitySnapshot After;
        internal bool Returned;
        internal bool Completed;

        public ObservationScope(
            string operation,
            Action<BoltEntityChange>[] handlers,
            ObservationScope parent
        )
        {
            Operation = operation;
            Handlers = handlers;
            Parent = parent;
            Depth = parent is null ? 0 : parent.Depth + 1;
        }
    }

    private static void BeforeOperation(
        Entity __instance,
        System.Reflection.MethodBase __originalMethod,
        bool __runOriginal,
        out ObservationScope __state
    )
    {
        __state = null;
        // Handlers subscribed after this point are not notified for this call.
        var handlers = Volatile.Read(ref _handlers);
        // No subscribers means no native-callback logging and no state snapshots.
        // This is the zero-overhead default.
        if (
            handlers.Length == 0
            || _notifying
            || !__runOriginal
            || State.Status != BoltEntityHookStatus.Installed
        )
        {
            return;
        }

        try
        {
            // The scope is pushed before Capture, so if Capture throws the finalizer still pops it
            // and reports SnapshotUnavailable.
            __state = new ObservationScope(
                __originalMethod.Name,
                handlers,
                _current
            );
            _current = __state;
            __state.Before = Capture(__instance);
        }
        catch (Exception error)
        {
            // The native operation always continues.
            ReportFailure(error);
        }
    }

    private static void AfterOperation(
        Entity __instance,
        bool __runOriginal,
        ObservationScope __state
    )
    {
        if (__state is null)
        {
            return;
        }

        // Harmony skips postfixes when the original throws, so Returned stays false on that path.
        __state.Returned = __runOriginal;
        try
        {
            if (__runOriginal)
            {
                __state.After = Capture(__instance);
            }
        }
        catch (Exception error)
        {
            // Leave the operation result unchanged even if the observer cannot
            // capture this member's current state.
            ReportFailure(error);
        }
    }

    /// <summary>
    /// Returns void, so Harmony rethrows any exception from the original. Observation never
    /// swallows it. Completed stops a second notification for the same scope.
    /// </summary>
    private static void FinishOperation(
        Exception __exception,
        ObservationScope __state
    )
    {
        if (__state is null || __state.Completed)
        {
            return;
        }

        __state.Completed = true;
        _notifying = true;
        try
        {
            // Checks run in priority order: any exception first, then a skipped original, then a
            // missing snapshot. Only after those is equality tested.
            var outcome = __exception is not null
                ? BoltEntityOutcome.Faulted
                : !__state.Returned
                    ? BoltEntityOutcome.Skipped
                    : __state.Before is null || __state.After is null
                        ? BoltEntityOutcome.ReturnedSnapshotUnavailable
                        : __state.Before == __state.After
                            ? BoltEntityOutcome.ReturnedUnchanged
                            : BoltEntityOutcome.ReturnedChanged;
            var observation = new BoltEntityChange(
                __state.Operation,
                __state.Depth,
                __state.Parent?.Operation,
                outcome,
                __state.Before,
                __state.After,
                __state.Returned && __state.Operation == nameof(Entity.Detach),
                __exception?.GetType().FullName
            );

            // This iterates the array captured in the prefix, so handlers that unsubscribe during
            // dispatch do not disturb it.
            foreach (var handler in __state.Handlers)
            {
                try
                {
                    handler(observation);
                }
                catch (Exception error)
                {
                    // Subscriber isolation is their responsibility separately in
                    // the Dortelio services; this loader must never fault native calls.
                    ReportFailure(error);
                }
            }
        }
        catch (Exception error)
        {
            // Even a broken observer cannot suppress Bolt's result or exception.
            // The native lifecycle may already be beyond managed-call reversal.
            ReportFailure(error);
        }
        finally
        {
            // Popped in finally so nesting is restored even if dispatch throws. While _notifying
            // is true, lifecycle calls made by handlers are not observed.
            _current = __state.Parent;
            _notifying = false;
        }
    }

    private static BoltEntitySnapshot Capture(Entity entity)
    {
        // Avoid wrapper-object allocations on every lifecycle hit. Controller
        // connection and owner/control state are still independent identifiers;
        // control does not prove disk-save intent.
        var flags = (int)entity.Flags.bits;
        return new BoltEntitySnapshot(
            entity.NetworkId.PackedValue,
            entity.PrefabId.Value,
            entity.IsOwner,
            (flags & _controlMask) != 0,
            (flags & _attachedMask) != 0,
            entity.Controller?.ConnectionId,
            entity.Source?.ConnectionId
        );
    }

    private static void Patch(
        string name,
        Type[] parameters,
        Harmony harmony
    )
    {
        var method = AccessTools.DeclaredMethod(typeof(Entity), name, parameters)
            ?? throw new MissingMethodException(
                "Bolt.Entity." + name
            );
        // No priority is set, so ordering relative to other patches follows Harmony's default.
        harmony.Patch(
            method,
            prefix: new HarmonyMethod(typeof(BoltEntities), nameof(BeforeOperation)),
            postfix: new HarmonyMethod(typeof(BoltEntities), nameof(AfterOperation)),
            finalizer: new HarmonyMethod(typeof(BoltEntities), nameof(FinishOperation))
        );
    }

    private static void Warn(Action<string> warning, string message)
    {
        try
        {
            warning?.Invoke(message);
        }
        catch (Exception) { /* Observer cleanup is best effort. */ }
    }

    private static int _installationAttempted;
    private static int _reportedFailure;
    private static int _attachedMask;
    private static int _controlMask;
    private static readonly object HandlerLock = new();
    private static Action<BoltEntityChange>[] _handlers = [];
    [ThreadStatic]
    private static ObservationScope _current;
    [ThreadStatic]
    private static bool _notifying;

    private static void SetState(BoltEntityHookStatus status, string detail)
    {
        var observed = new BoltEntityHookState(status, detail);
        Volatile.Write(ref _state, observed);
        try
        {
            // A service failure is non-fatal for native entity operations.
            Modding.SetService(ServiceKey, observed);
        }
        catch (Exception error)
        {
            ReportFailure(error);
        }
    }

    /// <summary>
    /// Reports only the first failure in the process, by exception type only. Later failures are
    /// silent.
    /// </summary>
    private static void ReportFailure(Exception error)
    {
        // Native callbacks are high-frequency and privileged. Do not let telemetry
        // or logging defects become native entity delivery/disconnect faults.
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0)
        {
            return;
        }

        try
        {
            // One non-spamming report is enough to identify observer breakage
            // without flooding frames or hiding Bolt's native behavior.
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Entity lifecycle observation could not complete ("
                    + error.GetType().FullName
                    + "). Further observation failures will not be logged."
            );
        }
        catch (Exception)
        {
            // Logging and observer cleanup are both optional.
        }
    }
}
