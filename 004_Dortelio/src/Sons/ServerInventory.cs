/*
 * Queues item grants and removals from the server to one connected player as reliable ordered Bolt
 * events, and lets subscribers to Receiving veto incoming grant and removal events. Initialize
 * records the first caller's thread as owner; the queue methods and RouteDispatch act only on that
 * thread. InstallHarmonyPatches runs its body once, registers the inventory route with
 * ServerDispatchGate, and publishes each step as a ServerInventoryState through State and
 * Modding.SetService. RouteDispatch wraps each event in an InventoryRequest, runs handlers until
 * one rejects, then closes the request so later Reject calls return false. Failure logging is
 * one-shot per category.
 */
using System;
using System.Threading;
using Bolt;
using Dortelio.Loader;
using RedLoader;
using Sons.Inventory;
using Sons.Items.Core;
using Sons.Multiplayer;
using Sons.Save;
using Steamworks;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Builds Sons inventory protocol tokens and queues their server-to-client events.
/// Acquisition callers may grant online players without a persistence database.
/// </summary>
public static class ServerInventory
{
    /// <summary>
    /// Inclusive upper bound on itemId for grants only; QueueItemRemoval checks just that itemId is
    /// positive.
    /// </summary>
    public const int MaxItemId = 2047;
    /// <summary>
    /// Inclusive cap on amount; each unit goes out as its own event, so one call sends at most 1024
    /// events.
    /// </summary>
    public const int MaxGrantAmount = 1024;
    /// <summary>
    /// Zero means unset; managed thread ids are positive, so any real thread compares unequal until
    /// Initialize stores one.
    /// </summary>
    private static int _ownerThreadId;
    /// <summary>
    /// One-shot log flags: 0 until the first failure of that kind, then 1 for the process lifetime.
    /// </summary>
    private static int _reportedFailure;
    private static int _reportedRemovalFailure;
    /// <summary>
    /// Key under which PublishState hands each new state snapshot to Modding.SetService.
    /// </summary>
    public const string ServiceKey = "solmerel.sons.serverInventory";
    /// <summary>
    /// Set on the first InstallHarmonyPatches call, so a Disabled or Failed first attempt is never
    /// retried.
    /// </summary>
    private static int _installationAttempted;
    private static int _reportedDispatchFailure;
    /// <summary>
    /// Replaced whole by PublishState and read through Volatile, so readers see a complete
    /// snapshot.
    /// </summary>
    private static ServerInventoryState _state = new(
        InventoryHookStatus.NotAttempted,
        "The inventory routing hook has not been installed.");

    internal static void Initialize()
    {
        // CompareExchange writes only while the value is still 0, so the first calling thread
        // stays owner and later calls from any thread change nothing.
        Interlocked.CompareExchange(ref _ownerThreadId, Environment.CurrentManagedThreadId, 0);
    }

    /// <summary>
    /// Queues real items from the live item database. The recipient session is
    /// validated again on the loader thread near send time.
    /// </summary>
    public static ItemGrantResult QueueItemGrant(
        ServerSession recipient,
        int itemId,
        int amount = 1)
    {
        // Captured by Result, so every return reports how many single-unit events went out before
        // stopping; with amount 5 and the third QueueOne returning SessionUnavailable, the result
        // is SessionUnavailable with QueuedCount 2.
        int queuedCount = 0;
        ItemGrantResult Result(ItemGrantStatus status)
        {
            return new(status, amount, queuedCount);
        }

        // Unavailable covers both a never-set owner and session hooks that are not installed.
        int owner = Volatile.Read(ref _ownerThreadId);
        if (owner == 0 || !ServerSessions.HooksInstalled)
            return Result(ItemGrantStatus.Unavailable);
        if (Environment.CurrentManagedThreadId != owner)
            return Result(ItemGrantStatus.WrongThread);
        // Accepts 1 through 2047; zero, negatives and larger ids are refused before any Bolt call.
        if (itemId <= 0 || itemId > MaxItemId)
            return Result(ItemGrantStatus.InvalidItemId);
        if (amount <= 0 || amount > MaxGrantAmount)
            return Result(ItemGrantStatus.InvalidAmount);

        try
        {
            // Checked inside the try so an exception from these native calls is logged and mapped
            // to Failed.
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
                return Result(ItemGrantStatus.NotServer);
            if (recipient == null)
                return Result(ItemGrantStatus.SessionUnavailable);

            // Rejects a missing lookup, a collected or destroyed native object, and a lookup that
            // returned a different id.
            ItemData definition = ItemDatabaseManager.ItemById(itemId);
            if (definition == null || definition.WasCollected ||
                !definition || definition.Id != itemId)
                return Result(ItemGrantStatus.ItemUnavailable);

            // QueueOne resolves the session again for every unit, so a disconnect mid-loop stops
            // the grant with a partial QueuedCount.
            while (queuedCount < amount)
            {
                ItemGrantStatus queued = QueueOne(recipient, itemId);
                if (queued != ItemGrantStatus.Queued)
                    return Result(queued);
                ++queuedCount;
            }

            // Queued means every event was handed to Bolt's Send, not that the client applied
            // them.
            return Result(ItemGrantStatus.Queued);
        }
        catch (Exception error)
        {
            // Reached only for exceptions outside QueueOne, which catches its own and returns
            // Failed or SendUncertain itself.
            ReportFailure(error);
            return Result(ItemGrantStatus.Failed);
        }
    }

    /// <summary>
    /// Queues removal of one item id from a registered player's inventory.
    /// The recipient session is validated again on the loader thread near send time.
    /// </summary>
    public static ItemRemovalStatus QueueItemRemoval(
        ServerSession recipient,
        int itemId)
    {
        // Same availability and thread gates as grants, but itemId has no upper bound here.
        int owner = Volatile.Read(ref _ownerThreadId);
        if (owner == 0 || !ServerSessions.HooksInstalled)
            return ItemRemovalStatus.Unavailable;
        if (Environment.CurrentManagedThreadId != owner)
            return ItemRemovalStatus.WrongThread;
        if (itemId <= 0)
            return ItemRemovalStatus.InvalidItemId;

        // Declared outside the try so finally can free an event that was created but never sent.
        ItemRemoveFromPlayer evt = null;
        bool sendStarted = false;
        try
        {
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
                return ItemRemovalStatus.NotServer;

            // A null result with HooksInstalled now false means hooks went away after the check
            // above, hence Unavailable.
            BoltConnection connection = ServerSessions.ResolveCurrent(recipient);
            // A null connection means HooksInstalled has turned false (Unavailable) or the session
            // no longer resolves (SessionUnavailable).
            if (connection == null)
                return ServerSessions.HooksInstalled
                    ? ItemRemovalStatus.SessionUnavailable
                    : ItemRemovalStatus.Unavailable;
            // The player entity must exist, be attached, and be owned by the very connection
            // resolved above, matched by both native pointer and ConnectionId.
            BoltEntity player = MultiplayerUtilities
                .GetEntityFromBoltConnectionForServer(connection);
            if (player == null || player.WasCollected || !player ||
                !player.isAttached)
                return ItemRemovalStatus.PlayerUnavailable;
            BoltConnection ownerConnection = player.source;
            if (ownerConnection == null ||
                ownerConnection.Pointer != connection.Pointer ||
                ownerConnection.ConnectionId != connection.ConnectionId)
                return ItemRemovalStatus.PlayerUnavailable;

            ItemData definition = ItemDatabaseManager.ItemById(itemId);
            if (definition == null || definition.WasCollected ||
                !definition || definition.Id != itemId)
                return ItemRemovalStatus.ItemUnavailable;

            // The event is addressed to the recipient's connection; ReliableOrdered keeps it in
            // order with other reliable events on that connection.
            evt = ItemRemoveFromPlayer.Create(
                connection,
                ReliabilityModes.ReliableOrdered);
            evt.ItemId = itemId;

            // Resolution, entity lookup and ownership are repeated after Create and compared with
            // the first results; if anything changed while the event was built, it is not sent and
            // finally frees it.
            BoltConnection currentConnection = ServerSessions.ResolveCurrent(recipient);
            if (currentConnection == null ||
                currentConnection.Pointer != connection.Pointer ||
                currentConnection.ConnectionId != connection.ConnectionId)
                return ServerSessions.HooksInstalled
                    ? ItemRemovalStatus.SessionUnavailable
                    : ItemRemovalStatus.Unavailable;
            BoltEntity currentPlayer = MultiplayerUtilities
                .GetEntityFromBoltConnectionForServer(currentConnection);
            if (currentPlayer == null ||
                currentPlayer.WasCollected ||
                !currentPlayer ||
                !currentPlayer.isAttached ||
                currentPlayer.Pointer != player.Pointer)
                return ItemRemovalStatus.PlayerUnavailable;
            BoltConnection currentOwnerConnection = currentPlayer.source;
            if (currentOwnerConnection == null ||
                currentOwnerConnection.Pointer != currentConnection.Pointer ||
                currentOwnerConnection.ConnectionId != currentConnection.ConnectionId)
                return ItemRemovalStatus.PlayerUnavailable;

            // Set before Send so an exception from inside Send becomes SendUncertain, and finally
            // leaves alone storage Bolt may already hold.
            sendStarted = true;
            evt.Send();
            return ItemRemovalStatus.Queued;
        }
        catch (Exception error)
        {
            ReportRemovalFailure(error);
            return sendStarted
                ? ItemRemovalStatus.SendUncertain
                : ItemRemovalStatus.Failed;
        }
        finally
        {
            // Only unsent events are freed; a sent event is never freed here.
            if (evt != null && !sendStarted)
            {
                // The nested try keeps a failing FreeStorage from replacing the status already
                // being returned.
                try { evt.FreeStorage(); }
                catch (Exception error) { ReportRemovalFailure(error); }
            }
        }
    }

    /// <summary>
    /// Sends one PlayerAddItem with Amount 1 and a fresh item-instance token, using the same
    /// resolve-and-ownership checks as removal but checking only once, before Create.
    /// </summary>
    private static ItemGrantStatus QueueOne(
        ServerSession recipient,
        int itemId)
    {
        PlayerAddItem evt = null;
        bool sendStarted = false;
        try
        {
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
                return ItemGrantStatus.NotServer;

            // A new instance per unit; its Bolt data token becomes the event's ItemInstance
            // payload.
            ItemInstance instance = new(itemId);
            ItemInstanceBoltDataToken token = instance.GetBoltDataToken();
            if (token == null || token.WasCollected)
                return ItemGrantStatus.ItemUnavailable;

            BoltConnection connection = ServerSessions.ResolveCurrent(recipient);
            // Maps a lost session to SessionUnavailable, or to Unavailable once hooks are no
            // longer installed.
            if (connection == null)
                return ServerSessions.HooksInstalled
                    ? ItemGrantStatus.SessionUnavailable
                    : ItemGrantStatus.Unavailable;
            BoltEntity player = MultiplayerUtilities
                .GetEntityFromBoltConnectionForServer(connection);
            if (player == null || player.WasCollected || !player ||
                !player.isAttached)
                return ItemGrantStatus.PlayerUnavailable;
            BoltConnection ownerConnection = player.source;
            if (ownerConnection == null ||
                ownerConnection.Pointer != connection.Pointer ||
                ownerConnection.ConnectionId != connection.ConnectionId)
                return ItemGrantStatus.PlayerUnavailable;

            evt = PlayerAddItem.Create(
                connection,
                ReliabilityModes.ReliableOrdered);
            // Player is the recipient's own entity, already checked to be owned by the target
            // connection.
            evt.Player = player;
            evt.ItemId = itemId;
            evt.Amount = 1;
            // Cast because the event field takes the general protocol token interface.
            evt.ItemInstance = token.Cast<IProtocolToken>();

            // Same ordering as removal: mark before Send so a throwing Send reports SendUncertain
            // and its storage is not freed.
            sendStarted = true;
            evt.Send();
            return ItemGrantStatus.Queued;
        }
        catch (Exception error)
        {
            ReportFailure(error);
            return sendStarted
                ? ItemGrantStatus.SendUncertain
                : ItemGrantStatus.Failed;
        }
        finally
        {
            if (evt != null && !sendStarted)
            {
                try { evt.FreeStorage(); }
                catch (Exception error) { ReportFailure(error); }
            }
        }
    }

    private static void ReportRemovalFailure(Exception error)
    {
        // Exchange returns the old value, so only the first removal failure is logged; the log
        // records only the exception type name.
        if (Interlocked.Exchange(ref _reportedRemovalFailure, 1) != 0)
            return;
        try
        {
            // LogSource may be null, and logging errors are swallowed so reporting never throws
            // out of a catch or finally.
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Server item removal failed (" +
                error.GetType().FullName +
                "). Further removal failures will not be logged.");
        }
        catch (Exception) { }
    }

    private static void ReportFailure(Exception error)
    {
        // Same one-shot rule as removals, with its own flag, so a grant failure does not silence
        // removal logging.
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0)
            return;
        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Server item grant failed (" +
                error.GetType().FullName +
                "). Further grant failures will not be logged.");
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Publishes server policy and diagnostic state.
    /// </summary>
    public static ServerInventoryState State =>
        Volatile.Read(ref _state);

    /// <summary>
    /// Inspects and may decisively reject Sons' grant and removal events.
    /// </summary>
    public static event Action<InventoryRequest> Receiving;

    /// <summary>
    /// Steps run in order: once-only guard, support check, owner thread, Installing state, route
    /// registration, then Installed or Failed.
    /// </summary>
    internal static void InstallHarmonyPatches(
        HarmonySupportSnapshot support,
        Action<string> addStartupWarning)
    {
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
            return;

        // A null or unsafe snapshot publishes Disabled and returns before Initialize, so the queue
        // methods stay Unavailable unless Initialize runs elsewhere.
        if (support == null || !support.SafeForHarmonyPatches)
        {
            string detail = support?.Detail ??
                "Harmony support information is unavailable.";
            PublishState(InventoryHookStatus.Disabled, detail);
            addStartupWarning?.Invoke(
                "Server inventory policy hook was not installed: " + detail);
            return;
        }

        // Sets the owner thread to the installer's thread before registration, since RouteDispatch
        // compares against it.
        Initialize();
        PublishState(
            InventoryHookStatus.Installing,
            "Registering the inventory routing hook.");
        try
        {
            ServerDispatchGate.Register(DispatchRoute.Inventory);
        }
        catch (Exception error)
        {
            // After a throwing Register the detail says native state is uncertain, since the route
            // may be partly registered.
            PublishState(
                InventoryHookStatus.Failed,
                "Inventory hook registration failed; native patch state is uncertain.");
            addStartupWarning?.Invoke("Server inventory policy hook failed: " + error);
            return;
        }

        // Installed records only that Register returned; the detail says live behaviour is
        // unverified.
        PublishState(
            InventoryHookStatus.Installed,
            "Inventory hook registration succeeded. Live transfer and policy handling remain unverified.");
    }

    /// <summary>
    /// Returns Forward when there are no handlers, the event is neither grant nor removal, or this
    /// is not the server; otherwise Reject if a handler rejects or anything throws.
    /// </summary>
    internal static DispatchVerdict RouteDispatch(Bolt.Event source)
    {
        // Copies the delegate once, so subscriptions changed during dispatch do not affect this
        // event.
        Action<InventoryRequest> handlers = Receiving;
        if (handlers == null)
            return DispatchVerdict.Forward;

        // The removal cast is tried only when the grant cast fails, so at most one of the two is
        // non-null.
        PlayerAddItem grant = source.TryCast<PlayerAddItem>();
        ItemRemoveFromPlayer removal = grant == null
            ? source.TryCast<ItemRemoveFromPlayer>()
            : null;
        if (grant == null && removal == null)
            return DispatchVerdict.Forward;

        InventoryRequest request = null;
        try
        {
            if (!BoltNetwork.isServer)
                return DispatchVerdict.Forward;
            // Fails closed: a wrong thread, including an owner never set (0), rejects the event
            // rather than forwarding it unchecked.
            if (Environment.CurrentManagedThreadId != _ownerThreadId)
            {
                ReportDispatchFailure(
                    "The inventory callback ran outside the loader's game thread.");
                return DispatchVerdict.Reject;
            }

            // A null RaisedBy leaves both the connection id and Steam id null.
            BoltConnection connection = source.RaisedBy;
            uint? connectionId = connection == null
                ? null
                : connection.ConnectionId;
            // The Steam id is filled only when GameServerManager reports the connection registered
            // with a nonzero id.
            ulong? steamId = null;
            CSteamID steamIdentity = default;
            if (connection != null &&
                GameServerManager.GetRegisteredClient(
                    connection,
                    ref steamIdentity) &&
                steamIdentity.m_SteamID != 0)
            {
                steamId = steamIdentity.m_SteamID;
            }

            // If this constructor throws, request stays null and the catch still returns Reject.
            request = new InventoryRequest(
                source,
                grant,
                removal,
                connectionId,
                steamId,
                ServerSessions.ResolveSource(connection));
            // Handlers run in subscription order and the first rejection ends dispatch; with three
            // handlers and the second rejecting, the third never runs.
            foreach (Action<InventoryRequest> handler in
                handlers.GetInvocationList())
            {
                handler(request);
                if (request.IsRejected)
                    return DispatchVerdict.Reject;
            }

            return DispatchVerdict.Forward;
        }
        catch (Exception error)
        {
            // An exception from a handler also skips the remaining handlers and marks the request
            // rejected for anyone still holding it.
            request?.Reject();
            ReportDispatchFailure(
                "Reading inventory context or running a policy handler failed (" +
                error.GetType().FullName +
                ").");
            return DispatchVerdict.Reject;
        }
        finally
        {
            // Runs on every path, so a handler that kept the request cannot change the decision
            // after dispatch returns.
            request?.Close();
        }
    }

    /// <summary>
    /// Shares the dispatch one-shot flag, so a release failure and a dispatch failure together log
    /// only once.
    /// </summary>
    internal static void ReportReleaseFailure(Exception error)
    {
        ReportDispatchFailure(
            "Releasing rejected inventory storage failed (" +
            error.GetType().FullName +
            ").");
    }

    /// <summary>
    /// Builds a new immutable snapshot, publishes it to State readers, then stores the same object
    /// as the service value.
    /// </summary>
    private static void PublishState(
        InventoryHookStatus status,
        string detail)
    {
        ServerInventoryState state = new(status, detail);
        Volatile.Write(ref _state, state);
        Modding.SetService(ServiceKey, state);
    }

    private static void ReportDispatchFailure(string detail)
    {
        // First dispatch problem only; later rejections from failures are silent.
        if (Interlocked.Exchange(ref _reportedDispatchFailure, 1) != 0)
            return;
        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Server inventory policy rejected an event: " +
                detail +
                " Further dispatch failures will not be logged.");
        }
        catch (Exception) { }
    }
}

/// <summary>Result of asynchronous authoritative item insertion.</summary>
public sealed class ItemGrantResult
{
    /// <summary>
    /// Immutable result; RequestedAmount echoes the caller's amount even when it was refused as
    /// invalid.
    /// </summary>
    internal ItemGrantResult(
        ItemGrantStatus status,
        int requestedAmount,
        int queuedCount)
    {
        Status = status;
        RequestedAmount = requestedAmount;
        QueuedCount = queuedCount;
    }

    public ItemGrantStatus Status { get; }
    public int RequestedAmount { get; }
    /// <summary>
    /// Number of single-unit events handed to Send; equals RequestedAmount only for a full Queued
    /// result.
    /// </summary>
    public int QueuedCount { get; }

    /// <summary>
    /// Native protocol outcomes can be unknowable after the hook boundary.
    /// </summary>
    public bool HasUncertainSend => Status == ItemGrantStatus.SendUncertain;
}

/// <summary>Snapshot of the opt-in inventory routing hook.</summary>
public sealed class ServerInventoryState
{
    /// <summary>
    /// Immutable pair of status and human-readable detail, replaced whole on every change.
    /// </summary>
    internal ServerInventoryState(InventoryHookStatus status, string detail)
    {
        Status = status;
        Detail = detail;
    }

    public InventoryHookStatus Status { get; }
    public string Detail { get; }
}

/// <summary>Mutable immediate-dispatch view of one inventory event.</summary>
public sealed class InventoryRequest
{
    /// <summary>
    /// Set only by Reject, and read through Volatile by IsRejected.
    /// </summary>
    private bool _rejected;
    /// <summary>
    /// Captured at construction, which RouteDispatch performs on the dispatch thread; Reject
    /// compares against it.
    /// </summary>
    private readonly int _dispatchThreadId = Environment.CurrentManagedThreadId;
    /// <summary>
    /// Cleared by Close when dispatch ends; after that Reject returns false.
    /// </summary>
    private bool _acceptingDecisions = true;

    internal InventoryRequest(
        Bolt.Event source,
        PlayerAddItem grant,
        ItemRemoveFromPlayer removal,
        uint? sourceConnectionId,
        ulong? registeredSteamId,
        ServerSession sourceSession)
    {
        SourceConnectionId = sourceConnectionId;
        SourceSession = sourceSession;
        RegisteredSteamId = registeredSteamId;
        // Targets, TargetEntity and TargetConnection describe where native code routes the event,
        // copied as raw values.
        RoutingTargets = source.Targets;
        Entity targetEntity = source.TargetEntity;
        RoutedEntityNetworkId = targetEntity == null
            ? null
            : targetEntity.NetworkId.PackedValue;
        BoltConnection targetConnection = source.TargetConnection;
        RoutedConnectionId = targetConnection == null
            ? null
            : targetConnection.ConnectionId;
        // The grant branch fills payload and diagnostic fields; for removals those stay null or
        // false, and only the item id is set.
        if (grant != null)
        {
            Operation = InventoryOperation.Add;
            RequestedPlayerNetworkId =
                grant.GetPlayerNetworkIdValue().PackedValue;
            RequestedItemId = grant.ItemId;
            RequestedAmount = grant.Amount;
            IProtocolToken token = grant.ItemInstance;
            HasItemInstanceToken = token != null;
            // Null when there is no token, it is not an item-instance token, or the instance is
            // missing.
            RequestedInstanceItemId = token
                ?.TryCast<ItemInstanceBoltDataToken>()
                ?.ItemInstance?._itemID;
            (
                string instanceTypeName,
                bool instanceTypeNameReadSucceeded,
                string instanceText,
                bool instanceTextReadSucceeded
            ) = CaptureDescription(token, sourceReadSucceeded: true);
            RequestedItemInstanceTypeName = instanceTypeName;
            RequestedItemInstanceTypeNameReadSucceeded =
                instanceTypeNameReadSucceeded;
            RequestedItemInstanceText = instanceText;
            RequestedItemInstanceTextReadSucceeded =
                instanceTextReadSucceeded;
            // Player is read separately so a throwing getter yields failed-read flags instead of
            // aborting the request.
            object requestedPlayer = null;
            bool requestedPlayerSourceReadSucceeded = false;
            try
            {
                requestedPlayer = grant.Player;
                requestedPlayerSourceReadSucceeded = true;
            }
            catch (Exception)
            {
                // The proxy getter can throw after a malformed native packet.
            }

            (
                string playerTypeName,
                bool playerTypeNameReadSucceeded,
                string playerText,
                bool playerTextReadSucceeded
            ) = CaptureDescription(
                requestedPlayer,
                requestedPlayerSourceReadSucceeded);
            RequestedPlayerTypeName = playerTypeName;
            RequestedPlayerTypeNameReadSucceeded = playerTypeNameReadSucceeded;
            RequestedPlayerText = playerText;
            RequestedPlayerTextReadSucceeded = playerTextReadSucceeded;
        }
        else
        {
            Operation = InventoryOperation.Remove;
            RequestedItemId = removal.ItemId;
        }
        // UTC time taken when the request is built, after all payload reads.
        ReceivedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Distinguishes three cases: source unreadable gives (null, false, null, false); source read
    /// as null gives (null, true, null, true); otherwise each part records its own success.
    /// </summary>
    private static (string TypeName, bool TypeNameReadSucceeded, string Text, bool TextReadSucceeded)
        CaptureDescription(object value, bool sourceReadSucceeded)
    {
        if (!sourceReadSucceeded)
            return (null, false, null, false);
        if (value == null)
            return (null, true, null, true);

        string typeName = null;
        bool typeNameReadSucceeded = false;
        try
        {
            Type type = value.GetType();
            // Falls back to Name when FullName is null.
            typeName = type.FullName ?? type.Name;
            typeNameReadSucceeded = true;
        }
        catch (Exception)
        {
            // A runtime object can fail while resolving its diagnostic type.
        }

        string text = null;
        bool textReadSucceeded = false;
        try
        {
            text = value.ToString();
            textReadSucceeded = true;
        }
        catch (Exception)
        {
            // A malformed proxy can fail while rendering its diagnostic text.
        }

        return (typeName, typeNameReadSucceeded, text, textReadSucceeded);
    }

    public InventoryOperation Operation { get; }
    /// <summary>Raw connection id supplied by native transport. Advisory.</summary>
    public uint? SourceConnectionId { get; }
    /// <summary>Fresh connection-bound boundary session; no Sons profile is implied.</summary>
    public ServerSession SourceSession { get; }
    /// <summary>Steam identity only after Sons registered the connection; never Sons name.</summary>
    public ulong? RegisteredSteamId { get; }
    /// <summary>
    /// Raw target flags from the event, not interpreted here.
    /// </summary>
    public int RoutingTargets { get; }
    /// <summary>Concrete route reported by native code. It is not a routing decision.</summary>
    public ulong? RoutedEntityNetworkId { get; }
    /// <summary>Concrete route reported by native code. It is not a routing decision.</summary>
    public uint? RoutedConnectionId { get; }
    /// <summary>Native payload value, never assumed to equal the attributed source.</summary>
    public ulong? RequestedPlayerNetworkId { get; }
    public int RequestedItemId { get; }
    /// <summary>
    /// Null for removals; for grants it is whatever amount the payload carries, not checked against
    /// MaxGrantAmount.
    /// </summary>
    public int? RequestedAmount { get; }
    /// <summary>Only where Sons supplies this auxiliary item-instance data.</summary>
    public bool HasItemInstanceToken { get; }
    public int? RequestedInstanceItemId { get; }
    /// <summary>Concrete runtime diagnostics from malformed-capable proxy getters; not an API contract.</summary>
    public string RequestedItemInstanceTypeName { get; }
    public bool RequestedItemInstanceTypeNameReadSucceeded { get; }
    public string RequestedItemInstanceText { get; }
    public bool RequestedItemInstanceTextReadSucceeded { get; }
    public string RequestedPlayerTypeName { get; }
    public bool RequestedPlayerTypeNameReadSucceeded { get; }
    public string RequestedPlayerText { get; }
    public bool RequestedPlayerTextReadSucceeded { get; }
    /// <summary>
    /// Set once in the constructor; not updated by Reject.
    /// </summary>
    public DateTimeOffset ReceivedAt { get; }

    public bool IsRejected => Volatile.Read(ref _rejected);

    /// <summary>Only the server's raw Bolt read can be rejected before native handling.</summary>
    public bool Reject()
    {
        // Returns false from another thread or after Close; once rejected, repeated calls still
        // return true and the flag never clears.
        if (Environment.CurrentManagedThreadId != _dispatchThreadId ||
            !_acceptingDecisions)
            return false;
        Volatile.Write(ref _rejected, true);
        return true;
    }

    internal void Close()
    {
        // Not volatile, since RouteDispatch calls it on the dispatch thread, the same thread
        // Reject accepts.
        _acceptingDecisions = false;
    }
}
