/*
 * Installs two independent sets of Harmony hooks for the server side of Robby companions. The
 * first is a prefix on Bolt's EventDispatcher.Dispatch. It wraps each RobbyOrderEvent raised by a
 * connection in a CompanionRequest, runs the Receiving subscribers in order, and applies
 * validation when a subscriber asks for it. It then either hands the event back to Bolt or skips
 * it and frees its storage. The second patches five Robby methods: a shared prefix captures the
 * owning BoltEntity and a before snapshot, and per-method postfixes take an after snapshot and
 * publish a CompanionObservation to Observed. Each set has its own once-only install flag,
 * published state, recorded thread, thread-static reentrancy guard and log-once failure reporter.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Bolt;
using Endnight.Synchronization;
using Endnight.Utilities;
using HarmonyLib;
using Dortelio.Loader;
using Newtonsoft.Json;
using RedLoader;
using Sons.Ai.Vail;
using static Sons.Gameplay.Robby;
using Sons.Gameplay;
using Sons.Multiplayer;
using Sons;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>The observed, non-mutating lifecycle of companion-request hooks.</summary>
public sealed class ServerCompanionState
{
    /// <summary>
    /// The constructor is internal, so only this assembly creates states. Status and Detail are
    /// fixed at construction, so a reader always sees a matching pair after the whole object is
    /// swapped in.
    /// </summary>
    internal ServerCompanionState(
        CompanionHookStatus status,
        string detail)
    {
        this.Status = status;
        this.Detail = detail;
    }

    /// <summary>The current dispatcher-hook outcome.</summary>
    public CompanionHookStatus Status { get; }

    /// <summary>A diagnostic outcome. It is not a durable job description.</summary>
    public string Detail { get; }
}

/// <summary>
/// Server-side Robby request filtering and observations. Public transition methods are
/// instrumented; they do not enumerate all entities, resolve names, allocate identifiers,
/// persist anything, or call native Completed, Stop/CancelJob or material movement.
/// </summary>
public static class ServerCompanions
{
    /// <summary>
    /// Starts at 0. The first InstallHarmonyPatches call exchanges it to 1, so installation runs at
    /// most once, even when that attempt ends Disabled or Failed.
    /// </summary>
    private static int _installationAttempted;
    /// <summary>
    /// Holds the managed thread id recorded at install. Order events seen on any other thread are
    /// denied in BeforeDispatch, and Validate reports ContextChanged for them.
    /// </summary>
    private static int _ownerThread;
    /// <summary>
    /// Once this is set to 1, ReportFailure stays silent, so only the first dispatch or validation
    /// failure is ever logged.
    /// </summary>
    private static int _reportedFailure;
    /// <summary>
    /// True on this thread while Receiving subscribers and validation run. An order event that
    /// reaches BeforeDispatch during that window is denied.
    /// </summary>
    [ThreadStatic]
    private static bool _publishing;
    /// <summary>
    /// Holds the native pointers of the events currently inside BeforeDispatch on this thread. The
    /// set is created lazily, once per thread.
    /// </summary>
    [ThreadStatic]
    private static HashSet<nint>? _dispatching;
    private static ServerCompanionState _state = new(
        CompanionHookStatus.NotAttempted,
        "Companion request hooks have not been installed.");

    /// <summary>
    /// Resolves a Robby method by its exact parameter types. A missing method throws, so the
    /// caller's catch marks the observations Failed. The shared prefix runs at Priority.Last, after
    /// other prefixes, so its __runOriginal reflects their decision. The postfix runs at
    /// Priority.First, ahead of other postfixes.
    /// </summary>
    private static void PatchTransition(
        string methodName,
        Type[] arguments,
        string postfix,
        Harmony harmony)
    {
        var method = AccessTools.Method(typeof(Robby), methodName, arguments);
        if (method is null)
        {
            throw new MissingMethodException(typeof(Robby).FullName, methodName);
        }

        harmony.Patch(
            method,
            prefix: new HarmonyMethod(typeof(ServerCompanions), nameof(BeforeTransition)) { priority = HarmonyLib.Priority.Last },
            postfix: new HarmonyMethod(typeof(ServerCompanions), postfix) { priority = HarmonyLib.Priority.First });
    }

    /// <summary>Remote companion requests on the server before Bolt handles them. Delegates run on Bolt engine input and may reject a request.</summary>
    public static event Action<CompanionRequest>? Receiving;

    /// <summary>The current coarse hook lifecycle.</summary>
    public static ServerCompanionState State =>
        Volatile.Read(ref _state);

    // This is deliberately a hook at the generic Bolt boundary. Companion gameplay
    // identifies or denies specific requests; it does not serialize, arbitrate, or own the
    // Server plane's unrelated transport. The generated Robby event payload is neither copied
    // nor committed: it exists only for this synchronous call and is either returned to
    // Bolt for normal handling or released when the request is denied.
    internal static void InstallHarmonyPatches(
        HarmonySupportSnapshot support,
        Action<string>? addStartupWarning)
    {
        // Later calls return here without touching the published state.
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
        {
            return;
        }
        // Null or unsafe support publishes Disabled and returns before any patch is made.
        // _ownerThread stays 0.
        if (support is null || !support.SafeForHarmonyPatches)
        {
            PublishState(
                CompanionHookStatus.Disabled,
                support?.Detail ?? "Harmony support is unavailable.");
            return;
        }

        // The thread is recorded before patching. BeforeDispatch also requires the Installed
        // state, so the prefix does nothing before the end of this method.
        _ownerThread = Environment.CurrentManagedThreadId;
        PublishState(
            CompanionHookStatus.Installing,
            "Registering the remote companion request boundary.");
        try
        {
            // Resolves exactly Dispatch(Event). A null result becomes a MissingMethodException,
            // which the catch below turns into the Failed state.
            var dispatch = AccessTools.Method(
                typeof(EventDispatcher),
                nameof(EventDispatcher.Dispatch),
                new[] { typeof(Bolt.Event) })
                ?? throw new MissingMethodException(
                    "Bolt.EventDispatcher",
                    "Dispatch(Event)");
            var harmony = new Harmony(
                "com.solmerel.sotf.endnightloader.sons-server-companions");
            // Because this prefix runs last, __runOriginal tells it whether an earlier prefix has
            // already cancelled the dispatch.
            harmony.Patch(
                dispatch,
                prefix: new HarmonyMethod(
                    typeof(ServerCompanions),
                    nameof(BeforeDispatch))
                {
                    priority = HarmonyLib.Priority.Last
                });
        }
        catch (Exception error)
        {
            // If a patch was applied before the exception, it stays in place. BeforeDispatch
            // passes every event through while the state is Failed rather than Installed. The
            // startup warning carries the full exception text.
            PublishState(
                CompanionHookStatus.Failed,
                "Companion registration failed; partial hooks remain inactive.");
            addStartupWarning?.Invoke(
                "Companion request hook failed: " + error);
            return;
        }
        // Filtering begins only once this state is published.
        PublishState(
            CompanionHookStatus.Installed,
            "Remote companion request hook registered. Multiplayer behavior " +
            "requires qualification; this is not a job queue.");
    }

    /// <summary>
    /// Harmony prefix where __0 is the dispatched event. Returning false skips Bolt's Dispatch for
    /// the event; returning true lets it run.
    /// </summary>
    private static bool BeforeDispatch(
        Bolt.Event? __0,
        bool __runOriginal)
    {
        // Another prefix already cancelled the dispatch. That decision is kept, and this hook
        // neither inspects the event nor frees its storage.
        if (!__runOriginal)
        {
            return false;
        }
        // The event is copied to a local, so a subscriber leaving concurrently cannot null it
        // between the check and the invocation.
        var receiving = Receiving;
        // With no subscribers, hooks that are not Installed, or no event, the dispatch proceeds
        // untouched.
        if (receiving is null ||
            State.Status != CompanionHookStatus.Installed ||
            __0 is null)
        {
            return true;
        }
        // TryCast yields null for any other Bolt event type, and those dispatch normally.
        var orderEvent = (__0!).TryCast<RobbyOrderEvent>();
        if (orderEvent is null)
        {
            return true;
        }
        var active = _dispatching ??= new HashSet<nint>();
        var eventPointer = (__0!).Pointer;
        // Add fails when this same native event is already being handled further up this thread's
        // stack. The nested dispatch is skipped, and the outer call still owns cleanup and pointer
        // removal.
        if (!active.Add(eventPointer))
        {
            return false;
        }

        // Any return that leaves this false counts as a denial, and the finally block then frees
        // the event's storage.
        var delegated = false;
        CompanionRequest? request = null;
        try
        {
            // When the process is not running as a Bolt server, the event is passed through
            // unfiltered and its storage is kept.
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
            {
                delegated = true;
                return true;
            }
            // Events with no raising connection are passed through unfiltered.
            var source = orderEvent!.RaisedBy;
            if (source is null)
            {
                delegated = true;
                return true;
            }
            // Events on the wrong thread, or events arriving while subscribers are being notified,
            // are denied, and their storage is freed.
            if (Environment.CurrentManagedThreadId != _ownerThread || _publishing)
            {
                return false;
            }
            // The context copies the event's fields into a CompanionRequest and resolves the
            // sending session from the connection. Field, session, player and target checks run
            // later, in Validate.
            var context = new RequestContext(
                orderEvent!,
                source!,
                ServerSessions.ResolveSource(source!));
            request = context.Request;
            // The guard is set only around subscriber and validation calls, and the inner finally
            // clears it even when a subscriber throws.
            _publishing = true;
            try
            {
                // Subscribers run one at a time in invocation-list order. The first rejection ends
                // the loop, so later subscribers never see that request. A subscriber that throws
                // lands in the outer catch, which denies the event.
                foreach (var subscriber in Delegate.EnumerateInvocationList(receiving))
                {
                    subscriber(request);
                    if (request.IsRejected)
                    {
                        return false;
                    }
                }
                // When a subscriber marked the request as needing validation and validation does
                // not pass, the event is denied even though nobody rejected it.
                if (request.ValidationRequired &&
                    !request.PassesRequiredValidation())
                {
                    return false;
                }
                delegated = true;
                return true;
            }
            finally
            {
                _publishing = false;
            }
        }
        catch (Exception error)
        {
            // request is null if the failure happened before the context was built. Otherwise it
            // is marked rejected, so its holders observe the denial.
            request?.Reject();
            ReportFailure(
                error,
                "The dispatch was denied.");
            return false;
        }
        finally
        {
            // The request is closed on every path, whether the event was passed, rejected or
            // failed.
            request?.Close();
            // Only denied events are freed here. Events that were passed through remain Bolt's to
            // handle.
            if (!delegated)
            {
                try
                {
                    orderEvent!.FreeStorage();
                }
                catch (Exception error)
                {
                    // This goes through the same log-once reporter, so it is silent if any earlier
                    // failure was already logged.
                    ReportFailure(error, "The rejected event's storage was not released.");
                }
            }
            // The pointer is removed on every path, so a later dispatch that reuses the address is
            // not mistaken for a nested one.
            active.Remove(eventPointer);
        }
    }

    /// <summary>
    /// Replaces the whole state object with a volatile write, so State readers on other threads see
    /// a complete status and detail pair.
    /// </summary>
    private static void PublishState(
        CompanionHookStatus status,
        string detail)
    {
        Volatile.Write(
            ref _state,
            new ServerCompanionState(status, detail));
    }

    /// <summary>
    /// Logs only the first failure, with the exception's type name and the outcome text. Logging
    /// errors are swallowed so they cannot escape the Harmony prefix.
    /// </summary>
    private static void ReportFailure(
        Exception error,
        string outcome)
    {
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0)
        {
            return;
        }
        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                (object)$"Companion request policy failed ({error.GetType().FullName}). " +
                $"{outcome} Further failures will not be logged.");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Pure structural checks; no native access, entity lookup or mutation.</summary>
    private static CompanionValidationStatus ValidateRequestFields(
        CompanionRequest request
    ) {
        // RoutingTargets must be exactly 6. For example, a value of 5 returns InvalidRouting
        // before any other field is examined.
        if (request.RoutingTargets != 6)
        {
            return CompanionValidationStatus.InvalidRouting;
        }
        // Event types are accepted only in the inclusive range 0 to 7.
        if (request.RequestedEventType < 0 || request.RequestedEventType > 7)
        {
            return CompanionValidationStatus.InvalidEvent;
        }
        // Any event type other than 2 is valid at this point, and so is event type 2 carrying a
        // None, Follow or Attack order. For example, event 2 with Follow passes whatever its
        // subtypes are.
        if (request.RequestedEventType != 2 || IsDataFreeOrder(request))
        {
            return CompanionValidationStatus.Valid;
        }
        if (request.RequestedOrderType < 0 || request.RequestedOrderType > 7)
        {
            return CompanionValidationStatus.InvalidOrder;
        }
        // RequestedSubType2 is range-checked only for order type 1, where it must lie between 0
        // and 4. Order 1 with subtype2 5 returns InvalidSubtype.
        if (request.RequestedOrderType == 1 &&
            (request.RequestedSubType2 < 0 || request.RequestedSubType2 > 4))
        {
            return CompanionValidationStatus.InvalidSubtype;
        }
        return CompanionValidationStatus.Valid;
    }

    /// <summary>
    /// Casts the raw integer to OrderType. These three orders need no entry from the Robby's order
    /// data.
    /// </summary>
    private static bool IsDataFreeOrder(CompanionRequest request) =>
        (OrderType)request.RequestedOrderType is
            OrderType.None or
            OrderType.Follow or
            OrderType.Attack;

    /// <summary>
    /// Checks that the requested order refers to a live entry in the Robby's order data. Get,
    /// Build, Stay and ClearArea index their list by RequestedSubType1. MaintainBase always checks
    /// entry 0. Any other order value is InvalidOrder.
    /// </summary>
    private static CompanionValidationStatus ValidateOrder(
        Robby robby,
        CompanionRequest request
    ) {
        if (IsDataFreeOrder(request))
        {
            return CompanionValidationStatus.Valid;
        }

        var data = robby._orderData;
        // The data is unavailable when the reference is null, the interop wrapper has been
        // collected, or the Unity object has been destroyed (its implicit bool is false).
        if (data is null || data.WasCollected || !data)
        {
            return CompanionValidationStatus.OrderDataUnavailable;
        }
        return (OrderType)request.RequestedOrderType switch
        {
            OrderType.Get =>
                ValidateEntry(
                    data._getItemOrders,
                    request.RequestedSubType1),
            OrderType.Build =>
                ValidateEntry(
                    data._buildItemOrders,
                    request.RequestedSubType1),
            OrderType.Stay =>
                ValidateEntry(
                    data._stayOrders,
                    request.RequestedSubType1),
            OrderType.ClearArea =>
                ValidateEntry(
                    data._clearAreaOrders,
                    request.RequestedSubType1),
            OrderType.MaintainBase =>
                ValidateEntry(data._maintainOrders, 0),
            _ => CompanionValidationStatus.InvalidOrder
        };
    }

    /// <summary>
    /// Checks the index against the list's current Count, then checks the entry. For example, with
    /// 3 entries, index 3 returns InvalidSubtype, while index 1 holding a collected entry returns
    /// OrderDataUnavailable.
    /// </summary>
    private static CompanionValidationStatus ValidateEntry<T>(
        Il2CppSystem.Collections.Generic.List<T>? orders,
        int index
    )
        where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        if (orders is null || orders.WasCollected)
        {
            return CompanionValidationStatus.OrderDataUnavailable;
        }
        if (index < 0 || index >= orders.Count)
        {
            return CompanionValidationStatus.InvalidSubtype;
        }
        var entry = orders[index];
        return entry is null || entry.WasCollected
            ? CompanionValidationStatus.OrderDataUnavailable
            : CompanionValidationStatus.Valid;
    }

    /// <summary>
    /// Synchronous evidence over owner-side Robby method results. Keep callbacks bounded; retain
    /// only state owned by the receiver, and do not assert exit or cancellation from these calls.
    /// </summary>
    public static event Action<CompanionObservation>? Observed;

    /// <summary>Current observation-hook lifecycle.</summary>
    public static ServerCompanionState ObservationState =>
        Volatile.Read(ref _observationState);

    private static ServerCompanionState _observationState = new(
        CompanionHookStatus.NotAttempted,
        "Companion observations have not been installed.");

    // These observations run independently of the Bolt request hook and establish nothing about
    // routing or receiver acknowledgement. Their only ordered guarantee is matching the method's
    // Harmony prefix and postfix outcome; the captured BoltEntity/Bolt.Entity/Robby identities
    // delimit the owner state read at that point.
    private static int _observationInstallationAttempted;
    /// <summary>
    /// Stays 0 until observations are installed, and CheckObservationContext reports Unavailable
    /// while it is 0.
    /// </summary>
    private static int _observationThread;
    /// <summary>
    /// Separate from _reportedFailure, so the first observation failure is logged even if a request
    /// failure was already logged.
    /// </summary>
    private static int _reportedObservationFailure;
    /// <summary>
    /// True on this thread while a postfix publishes. Robby transitions entered from the snapshot
    /// or from a subscriber during that time are not captured again.
    /// </summary>
    [ThreadStatic]
    private static bool _observing;

    /// <summary>
    /// Follows the same once-only pattern as InstallHarmonyPatches. The five transitions are
    /// patched in the listed order. If one is missing, the earlier patches stay applied but do
    /// nothing, because the state then becomes Failed.
    /// </summary>
    internal static void InstallObservationPatches(
        HarmonySupportSnapshot support,
        Action<string>? addStartupWarning)
    {
        if (Interlocked.Exchange(
                ref _observationInstallationAttempted,
                1) != 0)
        {
            return;
        }
        if (support is null || !support.SafeForHarmonyPatches)
        {
            SetObservationState(
                CompanionHookStatus.Disabled,
                support?.Detail ?? "Harmony support is unavailable.");
            return;
        }

        _observationThread = Environment.CurrentManagedThreadId;
        SetObservationState(
            CompanionHookStatus.Installing,
            "Registering native companion observations.");
        try
        {
            var harmony = new Harmony(
                "com.solmerel.sotf.endnightloader.sons-companion-observations");
            // Each type array must match the Robby overload exactly, otherwise AccessTools finds
            // nothing and installation fails.
            PatchTransition("OnGiveOrderServer", new[] { typeof(OrderType), typeof(int), typeof(int), typeof(Transform) }, nameof(AfterOrderSelection), harmony);
            PatchTransition("RunOrder", new[] { typeof(RobbyOrder), typeof(Transform), typeof(int) }, nameof(AfterOrderRun), harmony);
            PatchTransition("StartFollowOrder", new[] { typeof(Transform) }, nameof(AfterFollowOrder), harmony);
            PatchTransition("OnOrderCompleted", new[] { typeof(bool) }, nameof(AfterCompletion), harmony);
            PatchTransition("OnOrderRefused", new[] { typeof(Transform) }, nameof(AfterRefusal), harmony);
        }
        catch (Exception error)
        {
            SetObservationState(
                CompanionHookStatus.Failed,
                "Companion observation registration failed; partial observations remain inactive.");
            addStartupWarning?.Invoke(
                "Companion observation hooks failed: " + error);
            return;
        }

        SetObservationState(
            CompanionHookStatus.Installed,
            "Native companion observations registered. They do not establish completed work, " +
            "resource delivery or cancellation.");
    }

    /// <summary>
    /// Shared prefix for all five transitions. It returns void, so it never cancels the original
    /// method. Leaving __state null makes the matching postfix publish nothing. A capture is made
    /// only for a live Robby whose parent BoltEntity is attached and owned here, on the observation
    /// thread, while running as server.
    /// </summary>
    private static void BeforeTransition(
        Robby __instance,
        bool __runOriginal,
        out ObservationCapture? __state)
    {
        __state = null;
        if (!__runOriginal || _observing || Observed is null ||
            ObservationState.Status != CompanionHookStatus.Installed)
        {
            return;
        }
        try
        {
            if (CheckObservationContext() != CompanionReadStatus.Success ||
                __instance is null || __instance.WasCollected || !__instance)
            {
                return;
            }
            // The search covers the Robby's own GameObject and its ancestors.
            var entity = __instance.GetComponentInParent<BoltEntity>();
            if (entity is null || entity.WasCollected || !entity || !entity.isAttached || !entity.isOwner)
            {
                return;
            }
            // The internal Bolt.Entity is kept so that TrySnapshot can later confirm the same
            // attachment is still in place.
            var attachment = entity._entity;
            if (attachment == null || attachment.WasCollected)
            {
                return;
            }
            var captured = new ObservationCapture
            {
                Entity = entity,
                Attachment = attachment,
                Companion = __instance
            };
            // Do not invoke observers while the original state machine may be mid-transition.
            if (TrySnapshot(captured, out var before) != CompanionReadStatus.Success)
            {
                return;
            }
            // Before is assigned only after the first read succeeds. While Before is still null,
            // TrySnapshot skips the network-id comparison.
            captured.Before = before;
            __state = captured;
        }
        catch (Exception error)
        {
            // A failure only clears the capture. The original Robby method still runs normally.
            ReportObservationFailure(error);
        }
    }

    /// <summary>
    /// Each postfix only tags the observation with its kind. Harmony hands it the __state produced
    /// by the prefix of the same call.
    /// </summary>
    private static void AfterOrderSelection(
        ObservationCapture? __state,
        bool __runOriginal)
    {
        PublishObservation(
            __state,
            __runOriginal,
            CompanionObservationKind.OrderSelectionReturned);
    }

    private static void AfterOrderRun(
        ObservationCapture? __state,
        bool __runOriginal)
    {
        PublishObservation(
            __state,
            __runOriginal,
            CompanionObservationKind.OrderRunReturned);
    }

    private static void AfterFollowOrder(
        ObservationCapture? __state,
        bool __runOriginal)
    {
        PublishObservation(
            __state,
            __runOriginal,
            CompanionObservationKind.FollowOrderReturned);
    }

    private static void AfterCompletion(
        bool __0,
        ObservationCapture? __state,
        bool __runOriginal)
    {
        // The completion method's bool argument is forwarded as restartAfterRest; the other kinds
        // leave it null.
        PublishObservation(
            __state,
            __runOriginal,
            CompanionObservationKind.CompletionReturned,
            __0);
    }

    private static void AfterRefusal(
        ObservationCapture? __state,
        bool __runOriginal)
    {
        PublishObservation(
            __state,
            __runOriginal,
            CompanionObservationKind.RefusalReturned);
    }

    /// <summary>
    /// Runs after the original method has returned, reads the companion again, and publishes
    /// before, after and the read status together. A failed second read is still published, with a
    /// null after snapshot and its status.
    /// </summary>
    private static void PublishObservation(
        ObservationCapture? captured,
        bool ranOriginal,
        CompanionObservationKind kind,
        bool? restartAfterRest = null)
    {
        var subscribers = Observed;
        if (!ranOriginal || captured is null ||
            subscribers is null ||
            _observing ||
            Environment.CurrentManagedThreadId != _observationThread ||
            ObservationState.Status != CompanionHookStatus.Installed)
        {
            return;
        }
        // Set before the second snapshot, so that any Robby transition triggered by the read or by
        // subscribers is ignored.
        _observing = true;
        try
        {
            var readStatus = TrySnapshot(captured!, out var after);
            var observation = new CompanionObservation(
                kind,
                captured!.Before,
                after,
                readStatus,
                restartAfterRest);
            // Each subscriber has its own try/catch, so one that throws does not keep the later
            // ones from receiving the observation.
            foreach (var subscriber in Delegate.EnumerateInvocationList(subscribers))
            {
                try
                {
                    subscriber(observation);
                }
                catch (Exception error)
                {
                    ReportObservationFailure(error);
                }
            }
        }
        catch (Exception error)
        {
            ReportObservationFailure(error);
        }
        finally
        {
            _observing = false;
        }
    }

    /// <summary>
    /// The checks run in a fixed order. Not installed (thread 0) gives Unavailable, another thread
    /// gives WrongThread, and a missing server gives NotServer.
    /// </summary>
    private static CompanionReadStatus CheckObservationContext()
    {
        if (_observationThread == 0)
        {
            return CompanionReadStatus.Unavailable;
        }
        if (Environment.CurrentManagedThreadId != _observationThread)
        {
            return CompanionReadStatus.WrongThread;
        }
        if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
        {
            return CompanionReadStatus.NotServer;
        }
        return CompanionReadStatus.Success;
    }

    /// <summary>
    /// Returns a read status. The snapshot is non-null only when the status is Success.
    /// </summary>
    private static CompanionReadStatus TrySnapshot(
        ObservationCapture captured,
        out CompanionSnapshot? snapshot)
    {
        snapshot = null;
        try
        {
            var context = CheckObservationContext();
            if (context != CompanionReadStatus.Success)
            {
                return context;
            }
            var entity = captured.Entity;
            var companion = captured.Companion;
            // The captured entity must still be live, attached and owned here, and the Robby must
            // still exist.
            if (entity is null || entity.WasCollected || !entity || !entity.isAttached ||
                !entity.isOwner || companion is null || companion.WasCollected || !companion)
            {
                return CompanionReadStatus.TargetUnavailable;
            }
            var attachment = entity._entity;
            var componentEntity = companion.GetComponentInParent<BoltEntity>();
            // ContextChanged covers three cases: the entity's attachment has been replaced by a
            // different native object, the Robby now sits under a different BoltEntity, or the
            // network id differs from the one in the before snapshot.
            if (attachment == null || attachment.WasCollected ||
                captured.Attachment!.WasCollected ||
                attachment.Pointer != captured.Attachment.Pointer ||
                componentEntity is null || componentEntity.WasCollected ||
                !componentEntity || componentEntity.Pointer != entity.Pointer ||
                (captured.Before != null &&
                 entity.networkId.PackedValue !=
                    captured.Before.NetworkId))
            {
                return CompanionReadStatus.ContextChanged;
            }
            // order stays null when the Robby has no active order, and that is still a successful
            // read.
            CompanionOrderSnapshot? order = null;
            var running = companion._activeOrder;
            if (running != null)
            {
                if (running.WasCollected)
                {
                    return CompanionReadStatus.TargetUnavailable;
                }
                var definition = running._order;
                if (definition is null || definition.WasCollected)
                {
                    return CompanionReadStatus.TargetUnavailable;
                }
                // A null item name becomes empty, and longer names are cut to 128 characters. A
                // 200-character name keeps its first 128.
                var itemName = definition._itemName ?? string.Empty;
                if (itemName.Length > 128)
                {
                    itemName = itemName.Substring(0, 128);
                }
                order = new CompanionOrderSnapshot(
                    new CompanionOrderReference(
                        entity,
                        attachment,
                        companion,
                        running),
                    OrderKind(definition),
                    itemName,
                    running._startTime,
                    running._receivedCompleted,
                    (int)running._dropLocationType);
            }

            // Each reference below is reduced to a liveness flag: non-null, wrapper not collected,
            // and Unity object not destroyed.
            var actor = companion._actor;
            var player = companion._interactingPlayer;
            var followTransform = companion._followTransform;
            var activeOverride = companion._activeOverride;
            var currentOverride = companion._currentOrderOverride;
            var activeOverrideLive = activeOverride != null && !activeOverride.WasCollected &&
                activeOverride;
            var currentOverrideLive = currentOverride != null && !currentOverride.WasCollected &&
                currentOverride;
            // The last flag is true only when both overrides are live and refer to the same native
            // object.
            snapshot = new CompanionSnapshot(
                entity.networkId.PackedValue,
                order,
                (int)companion._injuredState,
                actor != null && !actor.WasCollected && (bool)actor,
                player != null && !player.WasCollected && (bool)player,
                followTransform != null && !followTransform.WasCollected && (bool)followTransform,
                activeOverrideLive,
                currentOverrideLive,
                activeOverrideLive && currentOverrideLive &&
                    activeOverride!.Pointer == currentOverride!.Pointer);
            return CompanionReadStatus.Success;
        }
        catch (Exception error)
        {
            ReportObservationFailure(error);
            return CompanionReadStatus.Failed;
        }
    }

    /// <summary>
    /// Tries the order subclasses in a fixed sequence and returns the first one that matches.
    /// Orders of any other class map to Other.
    /// </summary>
    private static CompanionOrderKind OrderKind(RobbyOrder order)
    {
        if (order.TryCast<RobbyGetOrder>() is not null)
        {
            return CompanionOrderKind.Get;
        }
        if (order.TryCast<RobbyBuildOrder>() is not null)
        {
            return CompanionOrderKind.Build;
        }
        if (order.TryCast<RobbyStayOrder>() is not null)
        {
            return CompanionOrderKind.Stay;
        }
        if (order.TryCast<RobbyClearOrder>() is not null)
        {
            return CompanionOrderKind.ClearArea;
        }
        if (order.TryCast<RobbyMaintainOrder>() is not null)
        {
            return CompanionOrderKind.MaintainBase;
        }
        return CompanionOrderKind.Other;
    }

    /// <summary>
    /// The observation counterpart of PublishState, with the same whole-object volatile swap.
    /// </summary>
    private static void SetObservationState(
        CompanionHookStatus status,
        string detail)
    {
        Volatile.Write(
            ref _observationState,
            new ServerCompanionState(status, detail));
    }

    /// <summary>
    /// Logs only the first observation failure, giving just its type name, and swallows any logging
    /// error.
    /// </summary>
    private static void ReportObservationFailure(Exception error)
    {
        if (Interlocked.Exchange(ref _reportedObservationFailure, 1) != 0)
        {
            return;
        }
        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                (object)$"Companion observation failed ({error.GetType().FullName}). " +
                "Native handling was not changed; further observation failures will not be logged.");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The owner state captured by a transition prefix and read again by its postfix.
    /// </summary>
    private sealed class ObservationCapture
    {
        /// <summary>
        /// Entity, Attachment and Companion are set in the prefix. Before is added only after the
        /// first snapshot succeeds.
        /// </summary>
        internal BoltEntity? Entity;
        internal Bolt.Entity? Attachment;
        internal Robby? Companion;
        internal CompanionSnapshot? Before;
    }

    /// <summary>
    /// Binds one CompanionRequest to the live event and its source connection, and hands Validate
    /// to the request as a delegate. After a successful pass it caches the player binding and the
    /// target identities, so later calls must find the same native objects.
    /// </summary>
    private sealed class RequestContext
    {
        private readonly RobbyOrderEvent _event;
        private readonly BoltConnection _source;
        private PlayerHandle? _player;
        private BoltEntity? _target;
        private Bolt.Entity? _attachment;
        private Robby? _robby;

        internal RequestContext(
            RobbyOrderEvent evnt,
            BoltConnection source,
            ServerSession? session)
        {
            _event = evnt;
            _source = source;
            // These field values are copied from the event now. Validate later re-reads the event
            // and compares it with this copy to detect changes.
            Request = new CompanionRequest(
                source.ConnectionId,
                session,
                evnt.GettargetNetworkIdValue().PackedValue,
                evnt.GetplayerEntityNetworkIdValue().PackedValue,
                evnt.orderEventType,
                evnt.orderType,
                evnt.orderSubType1,
                evnt.orderSubType2,
                evnt.Targets,
                Validate);
        }

        internal CompanionRequest Request { get; }

        /// <summary>
        /// Returns the first failing check, in this order: thread and server, field ranges, source
        /// session, unchanged event fields, player binding, target, cached identities, then order
        /// data. Any exception returns Failed.
        /// </summary>
        private CompanionValidationStatus Validate()
        {
            try
            {
                if (Environment.CurrentManagedThreadId != _ownerThread ||
                    !BoltNetwork.isRunning || !BoltNetwork.isServer)
                {
                    return CompanionValidationStatus.ContextChanged;
                }
                var fieldStatus = ValidateRequestFields(Request);
                if (fieldStatus != CompanionValidationStatus.Valid)
                {
                    return fieldStatus;
                }
                var source = _event.RaisedBy;
                var session = Request.SourceSession;
                // The connection must be the same native object with the same id. The session must
                // still be current and must resolve to the very same session object again.
                if (source is null || source.WasCollected ||
                    source.Pointer != _source.Pointer ||
                    source.ConnectionId != Request.SourceConnectionId ||
                    session is null || !session.IsCurrent ||
                    !ReferenceEquals(
                        ServerSessions.ResolveSource(source),
                        session))
                {
                    return CompanionValidationStatus.SessionUnavailable;
                }
                // Every routing, order and network-id field of the event must still equal the copy
                // taken at construction.
                if (_event.Targets != Request.RoutingTargets ||
                    _event.orderEventType != Request.RequestedEventType ||
                    _event.orderType != Request.RequestedOrderType ||
                    _event.orderSubType1 != Request.RequestedSubType1 ||
                    _event.orderSubType2 != Request.RequestedSubType2 ||
                    _event.GettargetNetworkIdValue().PackedValue !=
                        Request.RequestedTargetNetworkId ||
                    _event.GetplayerEntityNetworkIdValue().PackedValue !=
                        Request.RequestedPlayerNetworkId)
                {
                    return CompanionValidationStatus.ContextChanged;
                }
                // The player binding is captured on the first call only, and later calls reuse the
                // cached binding.
                if (_player is null &&
                    !ServerWorld.TryCapturePlayerBinding(
                        session,
                        out _player,
                        out _))
                {
                    return CompanionValidationStatus.PlayerUnavailable;
                }
                if (!ServerWorld.TryReadPlayerBinding(
                        _player!,
                        out var actualPlayer,
                        out _))
                {
                    return CompanionValidationStatus.PlayerUnavailable;
                }
                var eventPlayer = _event.playerEntity;
                // The bound player's network id must equal the requested one. The event's player
                // entity must be attached and must be the same native object as the bound player.
                if (Request.RequestedPlayerNetworkId !=
                        actualPlayer.NetworkId ||
                    eventPlayer is null || eventPlayer.WasCollected ||
                    !eventPlayer || !eventPlayer.isAttached ||
                    eventPlayer.Pointer != _player!.Player.Pointer)
                {
                    return CompanionValidationStatus.PlayerMismatch;
                }

                var target = _event.target;
                if (target is null || target.WasCollected ||
                    !target || !target.isAttached ||
                    target.networkId.PackedValue !=
                        Request.RequestedTargetNetworkId)
                {
                    return CompanionValidationStatus.TargetUnavailable;
                }
                // A target that is attached but not owned here gets its own status, separate from
                // an unavailable target.
                if (!target.isOwner)
                {
                    return CompanionValidationStatus.TargetNotServerOwned;
                }
                var attachment = target._entity;
                // The Robby is looked up in the target entity's children through
                // MultiplayerUtilities.
                if (attachment is null ||
                    attachment.WasCollected ||
                    !MultiplayerUtilities.TryGetComponentInEntityChildren(
                        target,
                        out Robby robby) ||
                    robby is null ||
                    robby.WasCollected ||
                    !robby)
                {
                    return CompanionValidationStatus.TargetUnavailable;
                }
                // On the first pass _target is null and this check is skipped. On later passes,
                // any change in the target, its attachment or its Robby returns ContextChanged.
                if (_target is not null &&
                    (_target.WasCollected || !_target ||
                     target.Pointer != _target.Pointer ||
                     _attachment!.WasCollected ||
                     attachment.Pointer != _attachment.Pointer ||
                     _robby!.WasCollected || !_robby ||
                     robby.Pointer != _robby.Pointer))
                {
                    return CompanionValidationStatus.ContextChanged;
                }
                // The identities are cached before the order-data check, so they are kept even if
                // that check then fails.
                _target = target;
                _attachment = attachment;
                _robby = robby;

                // Only event type 2 is checked against the Robby's order lists. Every other event
                // type is already valid here.
                return Request.RequestedEventType == 2
                    ? ValidateOrder(robby, Request)
                    : CompanionValidationStatus.Valid;
            }
            catch (Exception error)
            {
                // Uses the log-once reporter shared with BeforeDispatch, then returns Failed
                // instead of throwing.
                ReportFailure(
                    error,
                    "The request could not be validated.");
                return CompanionValidationStatus.Failed;
            }
        }
    }
}
