/*
 * Lets subscribers veto DestroyPickUp and DisablePickup events before CoopPlayerCallbacks.OnEvent
 * handles them on the Bolt server. InstallHarmonyPatches runs once, records the installing thread
 * and patches one overload per event with a Harmony prefix, publishing each hook's progress in a
 * ServerPickupState. Each prefix passes its event to Dispatch, which builds a PickupDestroyRequest
 * or PickupDisableRequest, runs the matching subscribers until one rejects, and returns whether
 * the original callback may run. Both requests share PickupRequest's identity capture and its rule
 * that decisions count only on the dispatch thread until Close. A destroy request can also read
 * its target pickup into a PickupSnapshot while dispatch is open.
 */
using System;
using System.Linq;
using System.Threading;
using Bolt;
using HarmonyLib;
using Dortelio.Loader;
using Sons.Multiplayer;
using Steamworks;
using UnityEngine;
using Event = Bolt.Event;

namespace Dortelio.Sons;

public static class ServerPickups
{
    /// <summary>
    /// Key under which every state snapshot is passed to Modding.SetService.
    /// </summary>
    public const string ServiceKey = "solmerel.sons.serverPickups";

    /// <summary>
    /// Each event type calls only its own subscriber list: destroy events go to Destroying, disable
    /// events to Disabling.
    /// </summary>
    public static event Action<PickupDestroyRequest>? Destroying;
    public static event Action<PickupDisableRequest>? Disabling;

    /// <summary>
    /// Interlocked.Exchange on this flag lets only the first InstallHarmonyPatches call proceed.
    /// </summary>
    private static int _installationAttempted;
    /// <summary>
    /// Thread that installed the hooks; Dispatch drops pickup callbacks arriving on any other
    /// thread.
    /// </summary>
    private static int _ownerThreadId;
    /// <summary>
    /// Both hooks start as NotAttempted; PublishState swaps in a whole new object on every change.
    /// </summary>
    private static ServerPickupState _state = new(
        PickupHookStatus.NotAttempted,
        "The destroy hook has not been installed.",
        PickupHookStatus.NotAttempted,
        "The disable hook has not been installed.");
    /// <summary>
    /// One-shot flag for ReportDispatchFailure, shared by destroy and disable dispatch.
    /// </summary>
    private static int _reportedDispatchFailure;

    /// <summary>
    /// Volatile.Read pairs with the Volatile.Write in PublishState.
    /// </summary>
    public static ServerPickupState State => Volatile.Read(ref _state);

    internal static void InstallHarmonyPatches(
        HarmonySupportSnapshot? support,
        Action<string>? addStartupWarning)
    {
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
        {
            return;
        }

        // Without a snapshot that says patching is safe, both hooks are marked Disabled with one
        // reason and nothing is patched.
        if (support is null || !support.SafeForHarmonyPatches)
        {
            var reason = support?.Detail ?? "Harmony support information is unavailable.";
            PublishState(true, PickupHookStatus.Disabled, reason);
            PublishState(false, PickupHookStatus.Disabled, reason);
            addStartupWarning?.Invoke($"Server pickup policy hooks were not installed: {reason}");
            return;
        }

        // Captured before patching, because a prefix can fire as soon as Patch returns.
        _ownerThreadId = Environment.CurrentManagedThreadId;
        // The flag true selects the destroy half of the state and false the disable half; the
        // hooks install independently, so one failing does not stop the other.
        InstallHook(true, typeof(DestroyPickUp), nameof(BeforeDestroy), addStartupWarning);
        InstallHook(false, typeof(DisablePickup), nameof(BeforeDisable), addStartupWarning);
    }

    private static void InstallHook(
        bool destroy,
        Type eventType,
        string prefixName,
        Action<string>? addStartupWarning)
    {
        PublishState(destroy, PickupHookStatus.Installing, "Registering the pickup receiver hook.");
        try
        {
            // Selects the OnEvent overload taking eventType; a missing overload becomes a
            // MissingMethodException so the catch records it as Failed.
            var target = AccessTools.Method(
                          typeof(CoopPlayerCallbacks),
                          nameof(CoopPlayerCallbacks.OnEvent),
                          new[] { eventType })
                      ?? throw new MissingMethodException(
                          typeof(CoopPlayerCallbacks).FullName,
                          $"OnEvent({eventType.Name})");
            // Priority 800 equals Harmony's Priority.First, and the before list orders this prefix
            // ahead of prefixes registered under the sonssdk_harmony ID.
            var prefix = new HarmonyMethod(typeof(ServerPickups), prefixName)
            {
                priority = 800,
                before = new[] { "sonssdk_harmony" },
            };
            new Harmony("com.solmerel.sotf.endnightloader.sons-server-pickups")
                .Patch(target, prefix: prefix);
        }
        catch (Exception exception)
        {
            // Any exception, including one thrown inside Patch, ends in Failed; the warning names
            // the event type.
            PublishState(
                destroy,
                PickupHookStatus.Failed,
                "Pickup hook registration failed; native patch state is uncertain.");
            addStartupWarning?.Invoke($"Server pickup {eventType.Name} policy hook failed: {exception}");
            return;
        }

        PublishState(
            destroy,
            PickupHookStatus.Installed,
            "Pickup receiver hook registered. Live handling and policy decisions remain unverified.");
    }

    /// <summary>
    /// Harmony prefix: __runOriginal is false when an earlier prefix already skipped the original,
    /// and that decision is kept without running handlers. Returning false skips OnEvent.
    /// </summary>
    private static bool BeforeDestroy(DestroyPickUp __0, bool __runOriginal)
    {
        if (!__runOriginal)
        {
            return false;
        }

        return Dispatch(__0, Destroying, source => new PickupDestroyRequest(source));
    }

    /// <summary>
    /// Same contract as BeforeDestroy, for disable events and the Disabling subscribers.
    /// </summary>
    private static bool BeforeDisable(DisablePickup __0, bool __runOriginal)
    {
        if (!__runOriginal)
        {
            return false;
        }

        return Dispatch(__0, Disabling, source => new PickupDisableRequest(source));
    }

    /// <summary>
    /// Shared by both pickup events; the PickupRequest constraint supplies IsRejected, Reject and
    /// Close. Example: if the first of three Destroying handlers rejects, the other two never run
    /// and false is returned.
    /// </summary>
    private static bool Dispatch<TEvent, TRequest>(
        TEvent source,
        Action<TRequest>? handlers,
        Func<TEvent, TRequest> readRequest)
        where TEvent : Event
        where TRequest : PickupRequest
    {
        // With no subscribers the event passes through without building a request.
        if (handlers is null)
        {
            return true;
        }

        TRequest? request = null;
        try
        {
            // Policy applies only on the Bolt server; on a client the event is passed through.
            if (!BoltNetwork.isServer)
            {
                return true;
            }

            // A callback on any thread other than the installing one is dropped without calling
            // handlers.
            if (Environment.CurrentManagedThreadId != _ownerThreadId)
            {
                ReportDispatchFailure("A subscribed pickup callback ran outside the loader's game thread.");
                return false;
            }

            // The request constructor reads the event, connection and frame counters here, so an
            // exception while reading is handled by the catch below and drops the event.
            request = readRequest(source);
            // GetInvocationList lets IsRejected be checked after each handler; the first rejection
            // skips the rest.
            foreach (var handler in handlers.GetInvocationList().Cast<Action<TRequest>>())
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
            // A handler exception marks the request rejected before the event is dropped.
            request?.Reject();
            ReportDispatchFailure(
                $"Reading pickup context or running a policy handler failed ({exception.GetType().FullName}).");
            return false;
        }
        finally
        {
            // Closing on every exit means later Reject calls return false and TryReadTargetPickup
            // reports Unavailable.
            request?.Close();
        }
    }

    /// <summary>
    /// Copies the untouched half from the current snapshot, so publishing destroy Failed leaves the
    /// disable status and detail as they were.
    /// </summary>
    private static void PublishState(bool destroy, PickupHookStatus status, string detail)
    {
        var current = State;
        var next = destroy
            ? new ServerPickupState(status, detail, current.DisableStatus, current.DisableDetail)
            : new ServerPickupState(current.DestroyStatus, current.DestroyDetail, status, detail);
        Volatile.Write(ref _state, next);
        Modding.SetService(ServiceKey, next);
    }

    private static void ReportDispatchFailure(string detail)
    {
        // Only the first failure is logged; later ones still drop their events but stay silent.
        if (Interlocked.Exchange(ref _reportedDispatchFailure, 1) != 0)
        {
            return;
        }

        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                $"Server pickup policy rejected a callback: {detail} " +
                "Further dispatch failures will not be logged.");
        }
        catch (Exception)
        {
            // Ignore logging failures because they are unsafe inside a
            // Unity/Bolt callback.
        }
    }
}

/// <summary>
/// Immutable status and detail pair for the destroy and disable hooks.
/// </summary>
public sealed class ServerPickupState
{
    internal ServerPickupState(
        PickupHookStatus destroyStatus,
        string destroyDetail,
        PickupHookStatus disableStatus,
        string disableDetail)
    {
        DestroyStatus = destroyStatus;
        DestroyDetail = destroyDetail;
        DisableStatus = disableStatus;
        DisableDetail = disableDetail;
    }

    public PickupHookStatus DestroyStatus { get; }
    public string DestroyDetail { get; }
    public PickupHookStatus DisableStatus { get; }
    public string DisableDetail { get; }
}

/// <summary>
/// Base for pickup requests: records who raised the event and when, and accepts decisions only from
/// the constructing thread while the request is open.
/// </summary>
public abstract class PickupRequest
{
    private readonly int _dispatchThreadId;
    private bool _acceptingDecisions;
    private bool _rejected;

    internal PickupRequest(Event source, ulong pickupNetworkId)
    {
        // The constructor runs inside Dispatch, so this is the thread on which handlers are
        // called.
        _dispatchThreadId = Environment.CurrentManagedThreadId;
        _acceptingDecisions = true;
        var connection = source.RaisedBy;
        CSteamID registeredClient = default;
        // RegisteredSteamId stays null unless the connection exists, GetRegisteredClient returns
        // true and the reported ID is nonzero.
        if (connection is not null && GameServerManager.GetRegisteredClient(
                connection,
                ref registeredClient) &&
                registeredClient.m_SteamID != 0)
        {
            RegisteredSteamId = registeredClient.m_SteamID;
        }
        // ResolveSource receives the connection as read, null included.
        SourceSession    = ServerSessions.ResolveSource(connection);
        SourceConnectionId    = connection?.ConnectionId;
        RequestedPickupNetworkId = pickupNetworkId;
        ReceivedAt = DateTimeOffset.UtcNow;
        // Unity and Bolt frame numbers at the moment the request was built.
        ReceivedUnityFrame = Time.frameCount;
        ReceivedBoltFrame = BoltNetwork.frame;
    }

    public uint? SourceConnectionId { get; }
    /// <summary>Identity-bearing server state for the raising connection.</summary>
    public ServerSession SourceSession { get; }
    /// <summary>Verified Steam accountability for the raising connection.</summary>
    public ulong? RegisteredSteamId { get; }
    public ulong RequestedPickupNetworkId { get; }
    public DateTimeOffset ReceivedAt { get; }
    public int ReceivedUnityFrame { get; }
    public int ReceivedBoltFrame { get; }
    public bool IsRejected => Volatile.Read(ref _rejected);

    /// <summary>
    /// Returns true when the rejection is recorded; calls from another thread or after Close return
    /// false and change nothing. Once set, rejection is never cleared.
    /// </summary>
    public bool Reject()
    {
        if (Environment.CurrentManagedThreadId != _dispatchThreadId ||
            !_acceptingDecisions)
        {
            return false;
        }

        Volatile.Write(ref _rejected, true);
        return true;
    }

    /// <summary>
    /// Called from Dispatch's finally block, which ends the decision window.
    /// </summary>
    internal void Close() => _acceptingDecisions = false;

    internal bool IsDispatchThread =>
        Environment.CurrentManagedThreadId == _dispatchThreadId;

    /// <summary>
    /// True only on the dispatch thread and before Close, that is, while Dispatch is still running
    /// handlers.
    /// </summary>
    internal bool IsDispatching => IsDispatchThread && _acceptingDecisions;
}

public sealed partial class PickupDestroyRequest : PickupRequest
{
    /// <summary>
    /// The pickup entity's network ID's packed value is used as the requested pickup ID. The pickup
    /// and player entities are read for their type name and text through CaptureDescription.
    /// </summary>
    internal PickupDestroyRequest(DestroyPickUp source)
        : base(source, source.GetPickUpEntityNetworkIdValue().PackedValue)
    {
        // Read from the event payload itself, separately from the connection identity the base
        // constructor captured.
        ClaimedPlayerNetworkId = source.GetPlayerNetworkIdValue().PackedValue;
        RequestedItemId = source.ItemId;
        RequestedSiblingId = source.SiblingId;
        RequestedFakeDrop = source.FakeDrop;
        object? pickupEntity = null, playerEntity = null;
        bool pickupEntityRead = false, playerEntityRead = false;
        // Each entity is read in its own try block, so one getter throwing does not stop the
        // other; the flag tells a failed read apart from a null result.
        try { pickupEntity = source.PickUpEntity; pickupEntityRead = true; } catch (Exception) { }
        try { playerEntity = source.Player; playerEntityRead = true; } catch (Exception) { }
        (RequestedPickupEntityTypeName, RequestedPickupEntityTypeNameReadSucceeded,
            RequestedPickupEntityText, RequestedPickupEntityTextReadSucceeded) = CaptureDescription(pickupEntity, pickupEntityRead);
        (ClaimedPlayerEntityTypeName, ClaimedPlayerEntityTypeNameReadSucceeded,
            ClaimedPlayerEntityText, ClaimedPlayerEntityTextReadSucceeded) = CaptureDescription(playerEntity, playerEntityRead);
    }

    public ulong ClaimedPlayerNetworkId { get; }
    public int RequestedItemId { get; }
    public int RequestedSiblingId { get; }
    public bool RequestedFakeDrop { get; }

    public string? RequestedPickupEntityTypeName { get; }

    public bool RequestedPickupEntityTypeNameReadSucceeded { get; }

    public string? RequestedPickupEntityText { get; }

    public bool RequestedPickupEntityTextReadSucceeded { get; }

    public string? ClaimedPlayerEntityTypeName { get; }

    public bool ClaimedPlayerEntityTypeNameReadSucceeded { get; }

    public string? ClaimedPlayerEntityText { get; }

    public bool ClaimedPlayerEntityTextReadSucceeded { get; }

    /// <summary>
    /// Returns four values so callers can tell failure from absence. Example: a getter that threw
    /// gives (null, false, null, false); a getter that returned null gives (null, true, null,
    /// true); a value whose ToString throws gives (type name, true, null, false).
    /// </summary>
    private static (string? TypeName, bool TypeReadSucceeded, string? Text, bool TextReadSucceeded)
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
        var typeReadSucceeded = false;
        try
        {
            var type = value.GetType();
            // Type.FullName can be null for some types, so Name is used then.
            typeName = type.FullName ?? type.Name;
            typeReadSucceeded = true;
        }
        catch (Exception)
        {
            // Ignore this property and continue capturing the remaining fields.
        }

        string? text = null;
        var textReadSucceeded = false;
        try
        {
            // Read in its own try block, so a failing ToString still keeps the type name captured
            // above.
            text = value.ToString();
            textReadSucceeded = true;
        }
        catch (Exception)
        {
            // Native wrappers can reject conversion even when type reflection succeeds.
        }

        return (typeName, typeReadSucceeded, text, textReadSucceeded);
    }

    /// <summary>
    /// Only works during dispatch: off the dispatch thread the status is WrongThread, and after
    /// Close it is Unavailable; otherwise the read and its status come from
    /// ServerWorld.TryReadPickup for RequestedPickupNetworkId.
    /// </summary>
    public bool TryReadTargetPickup(out PickupSnapshot? snapshot, out PickupReadStatus status)
    {
        snapshot = null;
        if (!IsDispatchThread)
        {
            status = PickupReadStatus.WrongThread;
            return false;
        }

        // The thread already matches here, so failing this check means the request has been
        // closed.
        if (!IsDispatching)
        {
            status = PickupReadStatus.Unavailable;
            return false;
        }

        return ServerWorld.TryReadPickup(RequestedPickupNetworkId, out snapshot, out status);
    }
}

/// <summary>
/// Disable request keyed by the event's entity network ID.
/// </summary>
public sealed class PickupDisableRequest : PickupRequest
{
    internal PickupDisableRequest(DisablePickup source)
        : base(source, source.GetEntityNetworkIdValue().PackedValue)
    {
        // Copied from the event's Num field as received.
        RequestedNum = source.Num;
    }

    public int RequestedNum { get; }
}

/// <summary>
/// Immutable record of one pickup's state, built from values passed to its constructor.
/// </summary>
public sealed class PickupSnapshot
{
    internal PickupSnapshot(
        ulong networkId,
        int prefabId,
        bool isServerOwned,
        string pickupTypeName,
        PickupKind kind,
        int activePickupCount,
        int totalPickupCount,
        bool selectedMatchesNativeLookup,
        int componentItemId,
        int? prefabItemId,
        bool hasItemInstance,
        int? instanceItemId,
        int? instanceModuleCount,
        int? amountMinimum,
        int? amountMaximum,
        int amountToAdd,
        int? bundleCount,
        bool infinite,
        int additionalItemEntryCount,
        bool hasSpawnOnPickup,
        int remainingItemCountNotCollected,
        bool pendingDestroyThroughBolt,
        bool isBeingDestroyed,
        bool isCollected,
        bool used,
        bool activeInHierarchy,
        bool isPooled,
        int frame)
    {
        NetworkId = networkId;
        PrefabId = prefabId;
        IsServerOwned = isServerOwned;
        PickupTypeName = pickupTypeName;
        Kind = kind;
        ActivePickupCount = activePickupCount;
        TotalPickupCount = totalPickupCount;
        SelectedMatchesNativeLookup = selectedMatchesNativeLookup;
        ComponentItemId = componentItemId;
        PrefabItemId = prefabItemId;
        HasItemInstance = hasItemInstance;
        InstanceItemId = instanceItemId;
        InstanceModuleCount = instanceModuleCount;
        AmountMinimum = amountMinimum;
        AmountMaximum = amountMaximum;
        AmountToAdd = amountToAdd;
        BundleCount = bundleCount;
        Infinite = infinite;
        AdditionalItemEntryCount = additionalItemEntryCount;
        HasSpawnOnPickup = hasSpawnOnPickup;
        RemainingItemCountNotCollected = remainingItemCountNotCollected;
        PendingDestroyThroughBolt = pendingDestroyThroughBolt;
        IsBeingDestroyed = isBeingDestroyed;
        IsCollected = isCollected;
        Used = used;
        ActiveInHierarchy = activeInHierarchy;
        IsPooled = isPooled;
        Frame = frame;
        // Stamped in UTC when the snapshot is constructed, separate from Frame.
        ObservedAt = DateTimeOffset.UtcNow;
    }

    public ulong NetworkId { get; }
    public int PrefabId { get; }
    public bool IsServerOwned { get; }
    public string PickupTypeName { get; }
    public PickupKind Kind { get; }
    public int ActivePickupCount { get; }
    public int TotalPickupCount { get; }
    public bool SelectedMatchesNativeLookup { get; }
    public int ComponentItemId { get; }
    public int? PrefabItemId { get; }
    public bool HasItemInstance { get; }
    public int? InstanceItemId { get; }
    public int? InstanceModuleCount { get; }
    public int? AmountMinimum { get; }
    public int? AmountMaximum { get; }
    public int AmountToAdd { get; }
    public int? BundleCount { get; }
    public bool Infinite { get; }
    public int AdditionalItemEntryCount { get; }
    public bool HasSpawnOnPickup { get; }
    public int RemainingItemCountNotCollected { get; }
    public bool PendingDestroyThroughBolt { get; }
    public bool IsBeingDestroyed { get; }
    public bool IsCollected { get; }
    public bool Used { get; }
    public bool ActiveInHierarchy { get; }
    public bool IsPooled { get; }
    public int Frame { get; }
    public DateTimeOffset ObservedAt { get; }
}
