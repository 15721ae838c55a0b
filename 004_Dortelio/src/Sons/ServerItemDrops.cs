/*
 * Lets server-side code veto and then observe item drops by patching the game's DropItem handler
 * with Harmony. The prefix snapshots the event into an ItemDropRequest, runs Receiving handlers
 * that may reject it, and pushes a per-thread DropScope. A postfix on BoltNetwork.Instantiate
 * records the entities created while that scope collects. A finalizer pops the scope and hands
 * Handled subscribers an ItemDropObservation built from detached copies. InstallHarmonyPatches
 * must run first, once, on the game thread, because every hook compares the current thread with
 * the thread it recorded.
 */
namespace Dortelio.Sons;

using System;
using System.Collections.Generic;
using System.Threading;
using Bolt;
using Il2CppInterop.Runtime;
using Dortelio.Loader;
using Steamworks;
using UnityEngine;

public static class ServerItemDrops
{
    /// <summary>
    /// Key under which every new ServerItemDropState snapshot is also published through
    /// Modding.SetService.
    /// </summary>
    public const string ServiceKey = "solmerel.sons.serverItemDrops";
    /// <summary>
    /// One-shot latch (0 or 1). Interlocked.Exchange lets only the first call install, and a failed
    /// attempt is never retried.
    /// </summary>
    private static int _installationAttempted;
    /// <summary>
    /// Managed thread id of the installing caller. Policy dispatch and observation refuse to work
    /// on any other thread.
    /// </summary>
    private static int _ownerThreadId;
    /// <summary>
    /// Immutable snapshot that is replaced as a whole, so a reader of State never sees one status
    /// paired with another status's detail.
    /// </summary>
    private static ServerItemDropState _state = new(
        ServerItemDropHookStatus.NotAttempted,
        "The item-drop hook has not been installed.",
        ServerItemDropHookStatus.NotAttempted,
        "Item-drop result observation has not been installed.");
    /// <summary>
    /// Latch so that only the first policy dispatch failure is logged.
    /// </summary>
    private static int _reportedDispatchFailure;
    /// <summary>
    /// Top of this thread's stack of open drops, linked through DropScope.Parent. A nested DropItem
    /// call pushes its own scope, so its Instantiate results are not credited to the outer drop.
    /// </summary>
    [ThreadStatic] private static DropScope? _drop;
    /// <summary>
    /// True while Handled subscribers run, so drops they cause are not observed recursively.
    /// </summary>
    [ThreadStatic] private static bool _publishingDrop;
    private static int _reportedObservationFailure;

    /// <summary>
    /// Policy handlers. Each one gets the same request, and the first rejection stops the loop and
    /// skips the game's handler.
    /// </summary>
    public static event Action<ItemDropRequest>? Receiving;
    public static event Action<ItemDropObservation>? Handled;

    public static ServerItemDropState State => Volatile.Read(ref _state);

    /// <summary>
    /// Writes Disabled or Failed state plus a startup warning instead of throwing, so the loader
    /// keeps starting when the hook cannot be placed.
    /// </summary>
    internal static void InstallHarmonyPatches(
        HarmonySupportSnapshot? support,
        Action<string>? addStartupWarning)
    {
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
        {
            return;
        }
        // A missing or unsafe support snapshot disables the hook. Observation then stays
        // NotAttempted.
        if (support is null || !support.SafeForHarmonyPatches)
        {
            var reason = support?.Detail ?? "Harmony support information is unavailable.";
            PublishState(ServerItemDropHookStatus.Disabled, reason);
            addStartupWarning?.Invoke("Server item-drop policy hook was not installed: " + reason);
            return;
        }

        // Recorded before patching so the hooks have a thread to compare against from their first
        // call.
        _ownerThreadId = Environment.CurrentManagedThreadId;
        PublishState(ServerItemDropHookStatus.Installing, "Registering the server item-drop hook.");
        try
        {
            var method = HarmonyLib.AccessTools.Method(
                typeof(CoopServerCallbacks),
                "OnEvent",
                new[] { typeof(DropItem) });
            // A missing overload is thrown so that it takes the same Failed path as any other
            // registration error.
            if (method is null)
            {
                throw new MissingMethodException(typeof(CoopServerCallbacks).FullName, "OnEvent(DropItem)");
            }
            // First priority, ordered before the "sonssdk_harmony" owner, puts the policy ahead of
            // other prefixes. The postfix and finalizer run Last so they see the final outcome.
            HarmonyLib.HarmonyMethod prefix = new(typeof(ServerItemDrops), nameof(BeforeDrop))
            {
                priority = HarmonyLib.Priority.First,
                before = new[] { "sonssdk_harmony" },
            };
            var harmony = new HarmonyLib.Harmony("com.solmerel.sotf.endnightloader.sons-server-item-drops");
            harmony.Patch(
                method,
                prefix: prefix,
                postfix: new HarmonyLib.HarmonyMethod(typeof(ServerItemDrops), nameof(AfterDrop))
                {
                    priority = HarmonyLib.Priority.Last,
                },
                finalizer: new HarmonyLib.HarmonyMethod(typeof(ServerItemDrops), nameof(FinishDrop))
                {
                    priority = HarmonyLib.Priority.Last,
                });
        }
        catch (Exception exception)
        {
            PublishState(
                ServerItemDropHookStatus.Failed,
                "Item-drop hook registration failed; native patch state is uncertain.");
            addStartupWarning?.Invoke("Server item-drop policy hook failed: " + exception);
            return;
        }

        PublishState(
            ServerItemDropHookStatus.Installed,
            "Item-drop hook registration succeeded. This is not evidence of a received or blocked request.");
        // Observation is registered only after the policy hook succeeds. BeginDropObservation
        // needs both statuses to be Installed.
        InstallObservationHook(addStartupWarning);
    }

    /// <summary>
    /// Harmony prefix: __0 is the DropItem and __state carries the scope to AfterDrop and
    /// FinishDrop. If an earlier prefix already skipped the original, __runOriginal is false and
    /// the policy is not consulted (allowed = true), but false is still returned.
    /// </summary>
    private static bool BeforeDrop(DropItem __0, bool __runOriginal, out DropScope? __state)
    {
        BeginDropObservation(out __state);
        ItemDropRequest? request = null;
        var allowed = !__runOriginal || ApplyDropPolicy(__0, out request);
        if (__state is not null)
        {
            CaptureDropSource(__0, request, __state);
            __state.PolicyAllowed = allowed;
            // Collect factory results only when the original will actually run. For example, a
            // rejected drop yields Collecting = false and an observation with PolicyAllowed =
            // false and no results.
            __state.Collecting = __runOriginal && allowed;
        }
        return __runOriginal && allowed;
    }

    /// <summary>
    /// Returns true to allow. It allows with no handlers or when not the server, and rejects off
    /// the owner thread or when any capture or handler throws. The request is closed in every case.
    /// </summary>
    private static bool ApplyDropPolicy(DropItem source, out ItemDropRequest? request)
    {
        request = null;
        // Snapshot the delegate so that subscriptions changed during dispatch do not alter this
        // loop.
        var handlers = Receiving;
        if (handlers is null)
        {
            return true;
        }
        // Wrong thread fails closed: the drop is blocked rather than letting handlers run where
        // requests refuse decisions.
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
        {
            ReportDispatchFailure("The item-drop callback ran outside the loader's game thread.");
            return false;
        }

        try
        {
            if (!BoltNetwork.isServer)
            {
                return true;
            }
            request = CaptureRequest(source);
            // Handlers are invoked one at a time so the loop can stop at the first rejection.
            // Later handlers never see a rejected request.
            foreach (var handler in Delegate.EnumerateInvocationList(handlers))
            {
                handler(request);
                if (request.IsRejected)
                {
                    return false;
                }
            }
            return true;
        }
        catch (Exception exception)
        {
            // Still on the dispatch thread and not yet closed, so Reject takes effect and
            // IsRejected reads true for anyone holding the request.
            request?.Reject();
            ReportDispatchFailure(
                "Reading item-drop context or running a policy handler failed (" + exception.GetType().FullName + ").");
            return false;
        }
        finally
        {
            // After Close, a handler that kept the request can no longer reject it.
            request?.Close();
        }
    }

    /// <summary>
    /// The Steam id is set only when GetRegisteredClient returns true with a nonzero id. Otherwise
    /// it stays null, like the connection id when RaisedBy is null.
    /// </summary>
    private static ItemDropRequest CaptureRequest(DropItem source)
    {
        var connection = source.RaisedBy;
        // Capture the mutable native object immediately; keep the request valid until dispatch returns.
        uint? connectionId = connection is null ? null : connection.ConnectionId;
        ulong? steamId = null;
        CSteamID clientSteamId = default;
        if (connection is not null
            && global::Sons.Multiplayer.GameServerManager.GetRegisteredClient(connection, ref clientSteamId)
            && clientSteamId.m_SteamID != 0)
        {
            steamId = clientSteamId.m_SteamID;
        }
        return new ItemDropRequest(source, connectionId, steamId, ServerSessions.ResolveSource(connection));
    }

    /// <summary>
    /// Replaces only the policy half of the snapshot and carries the current observation fields
    /// over.
    /// </summary>
    private static void PublishState(ServerItemDropHookStatus status, string detail)
    {
        var observation = State;
        var next = new ServerItemDropState(status, detail, observation.ObservationStatus, observation.ObservationDetail);
        Volatile.Write(ref _state, next);
        Modding.SetService(ServiceKey, next);
    }

    /// <summary>
    /// Logs once, and swallows logging errors so they cannot propagate into the patched game
    /// method.
    /// </summary>
    private static void ReportDispatchFailure(string detail)
    {
        if (Interlocked.Exchange(ref _reportedDispatchFailure, 1) != 0)
        {
            return;
        }
        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Server item-drop policy rejected a request: " + detail
                + " Further dispatch failures will not be logged.");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The postfix fires on every call of this Instantiate overload, not only on drops.
    /// AfterDropFactory filters calls by matching them against the open scope.
    /// </summary>
    private static void InstallObservationHook(Action<string>? addStartupWarning)
    {
        PublishObservationState(
            ServerItemDropHookStatus.Installing,
            "Registering item-drop result observation.");
        try
        {
            var method = HarmonyLib.AccessTools.Method(
                typeof(BoltNetwork),
                nameof(BoltNetwork.Instantiate),
                new[] { typeof(PrefabId), typeof(Vector3), typeof(Quaternion) })
                ?? throw new MissingMethodException(
                    typeof(BoltNetwork).FullName,
                    "Instantiate(PrefabId, Vector3, Quaternion)");
            var harmony = new HarmonyLib.Harmony("com.solmerel.sotf.endnightloader.sons-item-drop-results");
            harmony.Patch(
                method,
                prefix: null,
                postfix: new HarmonyLib.HarmonyMethod(
                    typeof(ServerItemDrops),
                    nameof(AfterDropFactory))
                {
                    priority = HarmonyLib.Priority.Last,
                },
                finalizer: null,
                transpiler: null);
            PublishObservationState(
                ServerItemDropHookStatus.Installed,
                "Item-drop result observation registered. Live correlation remains unverified.");
        }
        catch (Exception exception)
        {
            // A Failed observation status makes BeginDropObservation create no scopes, so Handled
            // never fires.
            PublishObservationState(
                ServerItemDropHookStatus.Failed,
                "Item-drop observation registration failed. Collection is disabled; native patch state is uncertain.");
            addStartupWarning?.Invoke("Server item-drop observation hook failed: " + exception);
        }
    }

    private static void PublishObservationState(ServerItemDropHookStatus status, string detail)
    {
        var previous = State;
        var next = new ServerItemDropState(
            previous.Status,
            previous.Detail,
            status,
            detail);
        Volatile.Write(ref _state, next);
        Modding.SetService(ServiceKey, next);
    }

    /// <summary>
    /// Produces no scope off the owner thread, unless both hooks are Installed, or at the top level
    /// when there are no subscribers or publishing is under way. Under an open scope it always
    /// pushes one, so nested drops shield the parent.
    /// </summary>
    private static void BeginDropObservation(out DropScope? scope)
    {
        scope = null;
        if (Environment.CurrentManagedThreadId != _ownerThreadId
            || State.Status != ServerItemDropHookStatus.Installed
            || State.ObservationStatus != ServerItemDropHookStatus.Installed
            || (_drop is null && (Handled is null || _publishingDrop)))
        {
            return;
        }
        scope = new DropScope { Parent = _drop };
        _drop = scope;
        try
        {
            // Inside a Handled callback or on a non-server, the scope keeps Handlers null. It only
            // isolates the parent and publishes nothing.
            if (_publishingDrop || !BoltNetwork.isServer)
            {
                return;
            }
            // Subscribers present when the drop begins are the ones that receive its observation.
            scope.Handlers = Handled;
        }
        catch (Exception exception)
        {
            scope.HasReadFailures = true;
            ReportObservationFailure(exception);
        }
    }

    /// <summary>
    /// Reuses the policy request when there is one. Otherwise it captures a new one and closes it
    /// at once so it can never accept a decision. Only the copied ItemDropSource is kept.
    /// </summary>
    private static void CaptureDropSource(DropItem source, ItemDropRequest? policyRequest, DropScope scope)
    {
        if (scope.Handlers is null)
        {
            return;
        }
        try
        {
            var request = policyRequest ?? CaptureRequest(source);
            if (policyRequest is null)
            {
                request.Close();
            }
            scope.Source = new ItemDropSource(request);
        }
        catch (Exception exception)
        {
            scope.HasReadFailures = true;
            ReportObservationFailure(exception);
        }
    }

    /// <summary>
    /// Harmony postfix on Instantiate. A result is credited to the open scope only when the prefab
    /// id, position and rotation exactly equal the requested ones. For example, a request for
    /// prefab 5 at (1,2,3) ignores prefab 5 spawned at (1,2,3.0001).
    /// </summary>
    private static void AfterDropFactory(
        PrefabId __0,
        Vector3 __1,
        Quaternion __2,
        BoltEntity? __result,
        bool __runOriginal)
    {
        var scope = _drop;
        var pending = scope?.Source;
        if (pending is null
            || scope?.Handlers is null
            || scope is not { Collecting: true }
            || _publishingDrop
            || !__runOriginal)
        {
            return;
        }
        try
        {
            // Converted to System.Numerics so the values compare with the ones captured in
            // ItemDropRequest.
            if (__0.Value != pending.RequestedPrefabId
                || !new System.Numerics.Vector3(__1.x, __1.y, __1.z).Equals(pending.RequestedPosition)
                || !new System.Numerics.Quaternion(__2.x, __2.y, __2.z, __2.w).Equals(
                    pending.RequestedRotation))
            {
                return;
            }
            // Null or destroyed results are still recorded, with null ids, so the observation
            // shows that the factory returned.
            var returnedEntity = IsLiveDropEntity(__result);
            // The network id is read only when attached. An unattached entity has no id to pack.
            var attached = returnedEntity && __result!.isAttached;
            scope.Entities.Add(new FactoryReturn
            {
                Entity = returnedEntity ? __result : null,
                PrefabId = returnedEntity ? __result!.prefabId.Value : null,
                NetworkId = attached ? __result!.networkId.PackedValue : null,
                WasAttached = attached,
            });
        }
        catch (Exception exception)
        {
            scope.HasReadFailures = true;
            ReportObservationFailure(exception);
        }
    }

    /// <summary>
    /// Postfix: ends collection. The outcome is Skipped when the original did not run. FinishDrop
    /// replaces it with Faulted if an exception is present.
    /// </summary>
    private static void AfterDrop(bool __runOriginal, DropScope? __state)
    {
        if (__state is not null)
        {
            __state.Collecting = false;
            __state.Outcome = __runOriginal
                ? ItemDropCallOutcome.Returned
                : ItemDropCallOutcome.Skipped;
        }
    }

    /// <summary>
    /// Finalizer: pops the scope before publishing so drops raised by handlers do not attach to it.
    /// Returning __exception leaves the game's exception, or its absence, unchanged.
    /// </summary>
    private static Exception? FinishDrop(Exception? __exception, DropScope? __state)
    {
        if (__state is null)
        {
            return __exception;
        }

        _drop = __state.Parent;
        var wasPublishing = _publishingDrop;
        _publishingDrop = true;
        try
        {
            if (__state.Handlers is null)
            {
                return __exception;
            }
            // Each recorded factory return is re-validated now, after the game's handler has
            // finished.
            var results = new ItemDropEntityResult[__state.Entities.Count];
            for (var index = 0; index < results.Length; index++)
            {
                results[index] = ReadDropResult(__state.Entities[index], __state);
            }
            var observation = new ItemDropObservation(
                __state.Source,
                __exception is null ? __state.Outcome : ItemDropCallOutcome.Faulted,
                __state.PolicyAllowed,
                results,
                __state.HasReadFailures);
            // Cleared before handlers run so the observation and scope stop holding native
            // BoltEntity references. The finally clause also clears on the early and failure
            // paths.
            __state.Entities.Clear();
            foreach (var handler in Delegate.EnumerateInvocationList(__state.Handlers))
            {
                // Each subscriber is isolated, so one throwing observer does not stop the rest.
                try
                {
                    handler(observation);
                }
                catch (Exception exception)
                {
                    ReportObservationFailure(exception);
                }
            }
        }
        catch (Exception exception)
        {
            ReportObservationFailure(exception);
        }
        finally
        {
            __state.Entities.Clear();
            // Restoring the previous value rather than false keeps an outer publishing pass
            // guarded when drops nest.
            _publishingDrop = wasPublishing;
        }
        return __exception;
    }

    /// <summary>
    /// Returns Unavailable if the entity was destroyed or its prefab id or attachment changed since
    /// Instantiate returned. An attached entity must also be found again by its packed id at the
    /// same native pointer. An exception returns Failed and flags the scope.
    /// </summary>
    private static ItemDropEntityResult ReadDropResult(FactoryReturn entry, DropScope scope)
    {
        try
        {
            var returned = entry.Entity;
            if (!IsLiveDropEntity(returned)
                || returned!.prefabId.Value != entry.PrefabId
                || returned.isAttached != entry.WasAttached)
            {
                return new ItemDropEntityResult(
                    ItemDropResultReadStatus.Unavailable,
                    entry.PrefabId,
                    entry.WasAttached,
                    entry.NetworkId);
            }
            // This is the returned object only when freshly attached. It is not
            // evidence of replication serialization, client spawn, or data accuracy.
            if (entry.WasAttached)
            {
                var raw = returned.networkId.PackedValue;
                // A raw id of 0 is not looked up, so found is null and the entry reads
                // Unavailable.
                var found = raw == 0 ? null : BoltNetwork.FindEntity(new NetworkId(raw));
                if (raw != entry.NetworkId || !IsLiveDropEntity(found)
                    || found!.Pointer != returned.Pointer)
                {
                    return new ItemDropEntityResult(
                        ItemDropResultReadStatus.Unavailable,
                        entry.PrefabId,
                        true,
                        entry.NetworkId);
                }
            }
            return new ItemDropEntityResult(
                ItemDropResultReadStatus.Available,
                entry.PrefabId,
                entry.WasAttached,
                entry.NetworkId);
        }
        catch (Exception exception)
        {
            scope.HasReadFailures = true;
            ReportObservationFailure(exception);
            return new ItemDropEntityResult(
                ItemDropResultReadStatus.Failed,
                entry.PrefabId,
                entry.WasAttached,
                entry.NetworkId);
        }
    }

    /// <summary>
    /// Requires a managed wrapper whose Il2Cpp object is not collected and that Unity's bool
    /// conversion still treats as alive.
    /// </summary>
    private static bool IsLiveDropEntity(BoltEntity? entity) =>
        entity is not null && !entity.WasCollected && entity;

    /// <summary>
    /// Latches once, like ReportDispatchFailure, and swallows logging errors for the same reason.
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
                "Server item-drop observation failed (" + error.GetType().FullName
                + "). Further observation failures will not be logged.");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Per-drop state shared by the prefix, the Instantiate postfix and the finalizer on one
    /// thread, for one DropItem call.
    /// </summary>
    private sealed class DropScope
    {
        internal DropScope? Parent;
        internal Action<ItemDropObservation>? Handlers;
        internal ItemDropSource? Source;
        /// <summary>
        /// True only between the prefix and the postfix of a call whose original runs.
        /// </summary>
        internal bool Collecting;
        internal bool PolicyAllowed;
        internal bool HasReadFailures;
        internal ItemDropCallOutcome Outcome;
        internal readonly List<FactoryReturn> Entities = new();
    }

    /// <summary>
    /// What Instantiate returned, captured at that moment, for later re-checking in ReadDropResult.
    /// </summary>
    private sealed class FactoryReturn
    {
        internal BoltEntity? Entity;
        internal int? PrefabId;
        internal ulong? NetworkId;
        internal bool WasAttached;
    }
}

/// <summary>
/// Immutable status pair. The first half covers the policy hook and the second covers result
/// observation.
/// </summary>
public sealed class ServerItemDropState
{
    /// <summary>
    /// The observation defaults match the initial state, so a snapshot built without observation
    /// fields reads as not installed.
    /// </summary>
    internal ServerItemDropState(
        ServerItemDropHookStatus status,
        string detail,
        ServerItemDropHookStatus observationStatus = ServerItemDropHookStatus.NotAttempted,
        string observationDetail = "Item-drop result observation has not been installed.")
    {
        Status = status;
        Detail = detail;
        ObservationStatus = observationStatus;
        ObservationDetail = observationDetail;
    }

    public ServerItemDropHookStatus Status { get; }
    public string Detail { get; }
    public ServerItemDropHookStatus ObservationStatus { get; }
    public string ObservationDetail { get; }
}

// Requests only exist on the game or dedicated server main thread during dispatch.
public sealed class ItemDropRequest
{
    /// <summary>
    /// Set by Reject. It is read through Volatile so IsRejected sees the flag written during
    /// dispatch.
    /// </summary>
    private bool _rejected;
    /// <summary>
    /// Captured at construction. Reject accepts decisions only on this thread.
    /// </summary>
    private readonly int _dispatchThreadId = Environment.CurrentManagedThreadId;
    /// <summary>
    /// Cleared by Close. Once false, Reject refuses and returns false.
    /// </summary>
    private bool _acceptingDecisions = true;

    /// <summary>
    /// Copies values out of the DropItem into managed fields. Only the ItemInstance read is
    /// guarded, and sourceReadSucceeded separates a failed read from a null instance.
    /// </summary>
    internal ItemDropRequest(
        DropItem source,
        uint? sourceConnectionId,
        ulong? registeredSteamId,
        ServerSession? sourceSession)
    {
        SourceConnectionId = sourceConnectionId;
        SourceSession = sourceSession;
        RegisteredSteamId = registeredSteamId;
        RequestedPrefabId = source.PrefabId.Value;
        RequestedItemCount = source.ItemCount;
        {
            var position = source.Position;
            RequestedPosition = new System.Numerics.Vector3(position.x, position.y, position.z);
        }
        {
            var rotation = source.Rotation;
            RequestedRotation = new System.Numerics.Quaternion(
                rotation.x,
                rotation.y,
                rotation.z,
                rotation.w);
        }
        {
            var velocity = source.Velocity;
            RequestedVelocity = new System.Numerics.Vector3(velocity.x, velocity.y, velocity.z);
        }
        {
            var torque = source.Torque;
            RequestedTorque = new System.Numerics.Vector3(torque.x, torque.y, torque.z);
        }
        var sentPreSpawned = source.PreSpawned;
        // Two forms are kept: the id of the attached PreSpawned entity (null when there is none)
        // and the raw id stored in the event.
        RequestedPreSpawnedNetworkId = sentPreSpawned == null ? null : (ulong?)sentPreSpawned.networkId.PackedValue;
        RequestedRawPreSpawnedNetworkId = source.GetPreSpawnedNetworkIdValue().PackedValue;
        RequestedAvoidImpacts = source.AvoidImpacts;
        RequestedShouldDespawn = source.ShouldDespawn;
        RequestedIsKinematic = source.IsKinematic;
        Il2CppSystem.Object? sentInstance = null;
        var sourceReadSucceeded = false;
        try
        {
            sentInstance = source.ItemInstance;
            sourceReadSucceeded = true;
        }
        catch (Exception)
        {
        }
        if (sentInstance is IProtocolToken sent)
        {
            // Set even if the cast below fails, so it can be true while the item id and module
            // count are null.
            HasItemInstanceToken = true;
            try
            {
                var item = sent.TryCast<global::Sons.Inventory.ItemInstanceBoltDataToken>()?.ItemInstance;
                if (item is not null)
                {
                    RequestedInstanceItemId = item._itemID;
                    var modules = item._modules;
                    // A missing or collected module list leaves the count null rather than
                    // throwing.
                    RequestedInstanceModuleCount = modules is not null && !modules.WasCollected
                        ? modules.Count
                        : null;
                }
            }
            catch (Exception)
            {
            }
        }
        var itemDescription = CaptureDescription(sentInstance, sourceReadSucceeded);
        RequestedItemInstanceTypeName = itemDescription.TypeName;
        RequestedItemInstanceTypeNameReadSucceeded = itemDescription.TypeNameReadSucceeded;
        RequestedItemInstanceText = itemDescription.Text;
        RequestedItemInstanceTextReadSucceeded = itemDescription.TextReadSucceeded;
        // Passed as successful because PreSpawned was read without a guard above, and any failure
        // there would already have thrown.
        var preSpawnedDescription = CaptureDescription(sentPreSpawned, sourceReadSucceeded: true);
        RequestedPreSpawnedTypeName = preSpawnedDescription.TypeName;
        RequestedPreSpawnedTypeNameReadSucceeded = preSpawnedDescription.TypeNameReadSucceeded;
        RequestedPreSpawnedText = preSpawnedDescription.Text;
        RequestedPreSpawnedTextReadSucceeded = preSpawnedDescription.TextReadSucceeded;
        ReceivedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Returns all nulls with false when the source read failed, and nulls with true when the value
    /// was null. Otherwise the type name and ToString text succeed or fail independently.
    /// </summary>
    private static (string? TypeName, bool TypeNameReadSucceeded, string? Text, bool TextReadSucceeded)
        CaptureDescription(object? value, bool sourceReadSucceeded)
    {
        if (!sourceReadSucceeded)
        {
            return (null, false, null, false);
        }
        if (value is null)
        {
            return (null, true, null, true);
        }

        string? typeName = null;
        var typeNameReadSucceeded = false;
        try
        {
            var type = value.GetType();
            typeName = type.FullName ?? type.Name;
            typeNameReadSucceeded = true;
        }
        catch (Exception)
        {
        }

        string? text = null;
        var textReadSucceeded = false;
        try
        {
            text = value.ToString();
            textReadSucceeded = true;
        }
        catch (Exception)
        {
        }
        return (typeName, typeNameReadSucceeded, text, textReadSucceeded);
    }

    public uint? SourceConnectionId { get; }
    public ServerSession? SourceSession { get; }
    public ulong? RegisteredSteamId { get; }
    public int RequestedPrefabId { get; }
    public int RequestedItemCount { get; }
    public System.Numerics.Vector3 RequestedPosition { get; }
    public System.Numerics.Quaternion RequestedRotation { get; }
    public System.Numerics.Vector3 RequestedVelocity { get; }
    public System.Numerics.Vector3 RequestedTorque { get; }
    public ulong? RequestedPreSpawnedNetworkId { get; }
    public ulong RequestedRawPreSpawnedNetworkId { get; }
    public string? RequestedItemInstanceTypeName { get; }
    public bool RequestedItemInstanceTypeNameReadSucceeded { get; }
    public string? RequestedItemInstanceText { get; }
    public bool RequestedItemInstanceTextReadSucceeded { get; }
    public bool HasItemInstanceToken { get; }
    public int? RequestedInstanceItemId { get; }
    public int? RequestedInstanceModuleCount { get; }
    public string? RequestedPreSpawnedTypeName { get; }
    public bool RequestedPreSpawnedTypeNameReadSucceeded { get; }
    public string? RequestedPreSpawnedText { get; }
    public bool RequestedPreSpawnedTextReadSucceeded { get; }
    public bool RequestedAvoidImpacts { get; }
    public bool RequestedShouldDespawn { get; }
    public bool RequestedIsKinematic { get; }
    public DateTimeOffset ReceivedAt { get; }
    public bool IsRejected => Volatile.Read(ref _rejected);

    /// <summary>
    /// Returns false off the dispatch thread or after Close. Repeated calls during dispatch keep
    /// returning true.
    /// </summary>
    public bool Reject()
    {
        if (Environment.CurrentManagedThreadId != _dispatchThreadId || !_acceptingDecisions)
        {
            return false;
        }
        Volatile.Write(ref _rejected, true);
        return true;
    }

    internal void Close() => _acceptingDecisions = false;
}

/// <summary>
/// Captured after the request has been disposed. Retains no native entity, instance,
/// instigator, or network-object reference.
/// </summary>
public sealed class ItemDropSource
{
    /// <summary>
    /// Copies a subset of the request. Velocity, torque and the physics flags are left out, and
    /// RequestedPreSpawnedNetworkId is exposed as ResolvedPreSpawnedNetworkId.
    /// </summary>
    internal ItemDropSource(ItemDropRequest request)
    {
        SourceConnectionId = request.SourceConnectionId;
        SourceSession = request.SourceSession;
        RegisteredSteamId = request.RegisteredSteamId;
        RequestedPrefabId = request.RequestedPrefabId;
        RequestedItemCount = request.RequestedItemCount;
        RequestedRawPreSpawnedNetworkId = request.RequestedRawPreSpawnedNetworkId;
        ResolvedPreSpawnedNetworkId = request.RequestedPreSpawnedNetworkId;
        RequestedItemInstanceTypeName = request.RequestedItemInstanceTypeName;
        RequestedItemInstanceTypeNameReadSucceeded = request.RequestedItemInstanceTypeNameReadSucceeded;
        RequestedItemInstanceText = request.RequestedItemInstanceText;
        RequestedItemInstanceTextReadSucceeded = request.RequestedItemInstanceTextReadSucceeded;
        HasItemInstanceToken = request.HasItemInstanceToken;
        RequestedInstanceItemId = request.RequestedInstanceItemId;
        RequestedInstanceModuleCount = request.RequestedInstanceModuleCount;
        RequestedPreSpawnedTypeName = request.RequestedPreSpawnedTypeName;
        RequestedPreSpawnedTypeNameReadSucceeded = request.RequestedPreSpawnedTypeNameReadSucceeded;
        RequestedPreSpawnedText = request.RequestedPreSpawnedText;
        RequestedPreSpawnedTextReadSucceeded = request.RequestedPreSpawnedTextReadSucceeded;
        RequestedPosition = request.RequestedPosition;
        RequestedRotation = request.RequestedRotation;
        ReceivedAt = request.ReceivedAt;
    }

    public uint? SourceConnectionId { get; }
    public ServerSession? SourceSession { get; }
    public ulong? RegisteredSteamId { get; }
    public int RequestedPrefabId { get; }
    public int RequestedItemCount { get; }
    public ulong RequestedRawPreSpawnedNetworkId { get; }
    public ulong? ResolvedPreSpawnedNetworkId { get; }
    public string? RequestedItemInstanceTypeName { get; }
    public bool RequestedItemInstanceTypeNameReadSucceeded { get; }
    public string? RequestedItemInstanceText { get; }
    public bool RequestedItemInstanceTextReadSucceeded { get; }
    public bool HasItemInstanceToken { get; }
    public int? RequestedInstanceItemId { get; }
    public int? RequestedInstanceModuleCount { get; }
    public string? RequestedPreSpawnedTypeName { get; }
    public bool RequestedPreSpawnedTypeNameReadSucceeded { get; }
    public string? RequestedPreSpawnedText { get; }
    public bool RequestedPreSpawnedTextReadSucceeded { get; }
    public System.Numerics.Vector3 RequestedPosition { get; }
    public System.Numerics.Quaternion RequestedRotation { get; }
    public DateTimeOffset ReceivedAt { get; }
}

public sealed class ItemDropObservation
{
    /// <summary>
    /// Wraps the results read-only. ObservedAt is stamped here, in FinishDrop, after the game's
    /// handler has finished or thrown.
    /// </summary>
    internal ItemDropObservation(
        ItemDropSource source,
        ItemDropCallOutcome outcome,
        bool policyAllowed,
        ItemDropEntityResult[] results,
        bool hasReadFailures)
    {
        Source = source;
        Outcome = outcome;
        PolicyAllowed = policyAllowed;
        FactoryResults = Array.AsReadOnly(results);
        HasReadFailures = hasReadFailures;
        ObservedAt = DateTimeOffset.UtcNow;
    }

    public ItemDropSource Source { get; }
    public ItemDropCallOutcome Outcome { get; }
    public bool PolicyAllowed { get; }
    public IReadOnlyList<ItemDropEntityResult> FactoryResults { get; }
    public bool HasReadFailures { get; }
    public DateTimeOffset ObservedAt { get; }
}

public sealed class ItemDropEntityResult
{
    /// <summary>
    /// NetworkId is null when the entity was not attached or not alive at factory return. PrefabId
    /// is null when it was not alive.
    /// </summary>
    internal ItemDropEntityResult(
        ItemDropResultReadStatus status,
        int? prefabId,
        bool wasAttached,
        ulong? networkId)
    {
        Status = status;
        PrefabId = prefabId;
        WasAttached = wasAttached;
        NetworkId = networkId;
    }

    public ItemDropResultReadStatus Status { get; }
    public int? PrefabId { get; }
    public bool WasAttached { get; }
    public ulong? NetworkId { get; }
}
