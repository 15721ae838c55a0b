/*
 * Builds read-only snapshots of server-side player requests, and gates two Bolt server callbacks,
 * drying-food placement and Vail actor drops, behind policy events that subscribers supply.
 * InstallHarmonyPatches runs once, records the installing thread, and patches
 * CoopServerCallbacks.OnEvent for each of the two event types with a first-priority prefix. When
 * such an event arrives on that thread on the server, Dispatch captures a request object and calls
 * each subscribed handler in order. It skips the game's own handling as soon as one handler
 * rejects. Hook progress is published as an immutable ServerWorldPlacementState, replaced whole on
 * each change and also handed to Modding under ServiceKey.
 */
namespace Dortelio.Sons;

using System.Numerics;
using Bolt;
using HarmonyLib;
using Dortelio.Loader;

/// <summary>A server-side decision for a player's actor-item request.</summary>
public sealed class ActorItemRequest
{
    /// <summary>
    /// Captured when the constructor runs. Reject compares the calling thread against it, so only
    /// the constructing thread can record a rejection.
    /// </summary>
    private readonly int _dispatchThreadId = Environment.CurrentManagedThreadId;
    private bool _rejected;
    /// <summary>
    /// Cleared by Close. After that, Reject returns false without touching IsRejected, so a kept
    /// reference cannot change a decision already made.
    /// </summary>
    private bool _acceptingDecisions = true;

    /// <summary>
    /// Both internal constructors forward to the private one with an operation tag and the actor's
    /// packed network id, so connection, identity and timing fields are filled the same way.
    /// </summary>
    internal ActorItemRequest(PlayerRequestActorItem source)
        : this(source, ActorItemOperation.Request, source.GetActorNetworkIdValue().PackedValue, source.ItemId, source.Amount) { }
    internal ActorItemRequest(PlayerGiveActorItem source)
        : this(source, ActorItemOperation.Give, source.GetActorNetworkIdValue().PackedValue, source.ItemId, source.Amount)
    {
        // The sent item instance is described by type name and text; its item id is read only
        // when it is an item-instance token.
        var sent = source.ItemInstance;
        // True whenever any item instance was sent, even when it is not the token type and
        // RequestedInstanceItemId stays null.
        HasItemInstanceToken = sent is not null;
        // Any null link in the cast chain leaves the id null, and a thrown exception is swallowed
        // with the same result, so a malformed token never aborts construction.
        try { RequestedInstanceItemId = sent?.TryCast<global::Sons.Inventory.ItemInstanceBoltDataToken>()?.ItemInstance?._itemID; }
        catch (Exception) { }
        (RequestedItemInstanceTypeName, RequestedItemInstanceTypeNameReadSucceeded,
            RequestedItemInstanceText, RequestedItemInstanceTextReadSucceeded) = CaptureDescription(sent);
    }
    private ActorItemRequest(Event source, ActorItemOperation operation, ulong actorNetworkId, int itemId, int amount)
    {
        BoltConnection? connection = source.RaisedBy;
        // GetRegisteredClient fills this through ref. A zero id is treated as no identity.
        Steamworks.CSteamID steamId = default;
        SourceConnectionId = connection?.ConnectionId;
        // RegisteredSteamId stays null unless there is a connection, the server reports it as a
        // registered client, and the returned id is nonzero.
        if (connection is not null && global::Sons.Multiplayer.GameServerManager.GetRegisteredClient(connection, ref steamId) && steamId.m_SteamID != 0) RegisteredSteamId = steamId.m_SteamID;
        SourceSession = ServerSessions.ResolveSource(connection);
        Operation = operation;
        RequestedActorNetworkId = actorNetworkId;
        RequestedItemId = itemId;
        RequestedAmount = amount;
        ReceivedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Each part is read in its own try, so a throwing GetType or ToString loses only that part.
    /// For example, if ToString throws the result is (type name, true, null, false). A null value
    /// counts as fully read: (null, true, null, true).
    /// </summary>
    private static (string? Name, bool Succeeded, string? Text, bool TextSucceeded) CaptureDescription(object? value)
    {
        if (value is null) return (null, true, null, true);
        string? name = null;
        var nameSucceeded = false;
        string? text = null;
        var textSucceeded = false;
        try { var type = value.GetType(); name = type.FullName ?? type.Name; nameSucceeded = true; } catch (Exception) { }
        try { text = value.ToString(); textSucceeded = true; } catch (Exception) { }
        return (name, nameSucceeded, text, textSucceeded);
    }

    public ActorItemOperation Operation { get; }
    public uint? SourceConnectionId { get; }
    public ServerSession? SourceSession { get; }
    public ulong? RegisteredSteamId { get; }
    public ulong RequestedActorNetworkId { get; }
    public int RequestedItemId { get; }
    public int RequestedAmount { get; }
    public bool HasItemInstanceToken { get; }
    public int? RequestedInstanceItemId { get; }
    public string? RequestedItemInstanceTypeName { get; }
    public bool RequestedItemInstanceTypeNameReadSucceeded { get; }
    public string? RequestedItemInstanceText { get; }
    public bool RequestedItemInstanceTextReadSucceeded { get; }
    public DateTimeOffset ReceivedAt { get; }
    /// <summary>Whether any handler rejected the request.</summary>
    public bool IsRejected => Volatile.Read(ref _rejected);
    /// <summary>Rejects the request. Only the dispatch thread may reject before the decision closes.</summary>
    public bool Reject()
    {
        // Returns false when called from another thread or after Close. The rejected flag only
        // ever moves from false to true.
        if (Environment.CurrentManagedThreadId != _dispatchThreadId || !_acceptingDecisions) return false;
        Volatile.Write(ref _rejected, true);
        return true;
    }
    internal void Close() => _acceptingDecisions = false;
}

/// <summary>Exposes server policy events for client drying-food placement and actor-drop requests.</summary>
public static class ServerWorldPlacements
{
    public const string ServiceKey = "solmerel.sons.serverWorldPlacements";
    private static ServerWorldPlacementState _state = new(WorldPlacementHookStatus.NotAttempted, "The drying-food hook has not been installed.", WorldPlacementHookStatus.NotAttempted, "The actor-drop hook has not been installed.");
    private static int _installationAttempted;
    private static int _ownerThreadId;
    private static int _reportedDispatchFailure;
    /// <summary>Each handler may deliberately reject a drying-food placement request.</summary>
    public static event Action<DryingFoodPlacementRequest>? PlacingDryingFood;
    /// <summary>Each handler may deliberately reject a vail-actor drop request.</summary>
    public static event Action<ActorDropRequest>? DroppingActor;
    public static ServerWorldPlacementState State => Volatile.Read(ref _state);

    internal static void InstallHarmonyPatches(HarmonySupportSnapshot support, Action<string>? addStartupWarning)
    {
        // Exchange lets only the first call proceed. Later calls return at once, even when the
        // first call ended with disabled or failed hooks.
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0) return;
        if (support is null || !support.SafeForHarmonyPatches)
        {
            var detail = support?.Detail ?? "Harmony support information is unavailable.";
            PublishState(true, WorldPlacementHookStatus.Disabled, detail);
            PublishState(false, WorldPlacementHookStatus.Disabled, detail);
            addStartupWarning?.Invoke("Server world-placement policy hooks were not installed: " + detail);
            return;
        }
        // Dispatch accepts callbacks only on this thread, the one that installed the hooks.
        _ownerThreadId = Environment.CurrentManagedThreadId;
        InstallHook(true, typeof(PlaceDryingFood), nameof(BeforePlaceDryingFood), addStartupWarning);
        InstallHook(false, typeof(DropVailActorEvent), nameof(BeforeDropActor), addStartupWarning);
    }

    private static void InstallHook(bool dryingFood, Type eventType, string prefixName, Action<string>? addStartupWarning)
    {
        PublishState(dryingFood, WorldPlacementHookStatus.Installing, "Registering the world-placement receiver hook.");
        try
        {
            // AccessTools.Method returns null when no OnEvent overload takes this event type.
            // Throwing routes that case into the Failed path below.
            var target = AccessTools.Method(typeof(CoopServerCallbacks), "OnEvent", new[] { eventType }) ?? throw new MissingMethodException(typeof(CoopServerCallbacks).FullName, "OnEvent(" + eventType.Name + ")");
            // Priority.First and the before list place this prefix ahead of others, including
            // those under the sonssdk_harmony id, so its decision comes first.
            var prefix = new HarmonyMethod(typeof(ServerWorldPlacements), prefixName) { priority = Priority.First, before = new[] { "sonssdk_harmony" } };
            new Harmony("com.solmerel.sotf.endnightloader.sons-server-world-placements").Patch(target, prefix: prefix);
        }
        catch (Exception exception)
        {
            PublishState(dryingFood, WorldPlacementHookStatus.Failed, "World-placement hook registration failed; native patch state is uncertain.");
            addStartupWarning?.Invoke("Server " + eventType.Name + " policy hook failed: " + exception);
            return;
        }
        PublishState(dryingFood, WorldPlacementHookStatus.Installed, "World-placement receiver hook registered. Live handling and policy decisions remain unverified.");
    }
    /// <summary>
    /// Returning false skips the game's OnEvent. When an earlier prefix has already skipped it
    /// (__runOriginal false), no handler is called and the result stays false.
    /// </summary>
    private static bool BeforePlaceDryingFood(PlaceDryingFood __0, bool __runOriginal) => __runOriginal && Dispatch(__0, PlacingDryingFood, source => new DryingFoodPlacementRequest(source));
    private static bool BeforeDropActor(DropVailActorEvent __0, bool __runOriginal) => __runOriginal && Dispatch(__0, DroppingActor, source => new ActorDropRequest(source));

    private static bool Dispatch<TEvent, TRequest>(TEvent source, Action<TRequest>? handlers, Func<TEvent, TRequest> capture)
        where TEvent : Event
        where TRequest : WorldPlacementRequest
    {
        // With no subscribers, nothing is captured and the original always runs.
        if (handlers is null) return true;
        TRequest? request = null;
        try
        {
            // Respect the native host/client guard for replay and local invocation paths.
            if (!BoltNetwork.isServer) return true;
            if (Environment.CurrentManagedThreadId != _ownerThreadId)
            {
                ReportDispatchFailure("A subscribed world-placement callback ran outside the loader's game thread.");
                return false;
            }
            request = capture(source);
            // Handlers run one at a time in subscription order. The first rejection returns false
            // at once, so later handlers never see that request.
            foreach (var handler in Delegate.EnumerateInvocationList(handlers))
            {
                handler(request);
                if (request.IsRejected) return false;
            }
            return true;
        }
        catch (Exception exception)
        {
            // If capture throws, request is still null, so nothing is rejected but the callback is
            // skipped. If a handler throws, the request is marked rejected before Close runs in
            // finally.
            request?.Reject();
            ReportDispatchFailure("Reading world-placement context or running a policy handler failed (" + exception.GetType().FullName + ").");
            return false;
        }
        finally { request?.Close(); }
    }
    private static void PublishState(bool dryingFood, WorldPlacementHookStatus status, string detail)
    {
        // Rebuilds the snapshot with only one hook's half changed. For example, publishing
        // Installed for drying food keeps the actor-drop status and detail as they were.
        var current = State;
        var state = dryingFood
            ? new ServerWorldPlacementState(status, detail, current.ActorDropStatus, current.ActorDropDetail)
            : new ServerWorldPlacementState(current.DryingFoodStatus, current.DryingFoodDetail, status, detail);
        Volatile.Write(ref _state, state);
        Modding.SetService(ServiceKey, state);
    }
    private static void ReportDispatchFailure(string detail)
    {
        // Only the first failure is logged, and the flag is never reset. Logging errors are
        // swallowed so reporting cannot throw back into the callback.
        if (Interlocked.Exchange(ref _reportedDispatchFailure, 1) != 0) return;
        try { RuntimeEntryPoint.LogSource?.LogWarning("Server world-placement policy rejected a callback: " + detail + " Further dispatch failures will not be logged."); }
        catch (Exception) { }
    }
}
/// <summary>
/// Immutable pair of hook statuses with their details. PublishState replaces the whole object
/// rather than changing fields.
/// </summary>
public sealed class ServerWorldPlacementState
{
    internal ServerWorldPlacementState(WorldPlacementHookStatus dryingFoodStatus, string dryingFoodDetail, WorldPlacementHookStatus actorDropStatus, string actorDropDetail)
    {
        DryingFoodStatus = dryingFoodStatus;
        DryingFoodDetail = dryingFoodDetail;
        ActorDropStatus = actorDropStatus;
        ActorDropDetail = actorDropDetail;
    }
    public WorldPlacementHookStatus DryingFoodStatus { get; }
    public string DryingFoodDetail { get; }
    public WorldPlacementHookStatus ActorDropStatus { get; }
    public string ActorDropDetail { get; }
}
