/*
 * Lets subscribers veto SpawnLootItemEvent messages on the Bolt server, without adding a Harmony
 * patch here. InstallHarmonyPatches runs once: it checks that the native SpawnLootItemEvent class
 * is resolved and registers the LootSpawns route with ServerDispatchGate, publishing each step as
 * a ServerLootSpawnState. RouteDispatch takes an event, filters out other event classes by native
 * class pointer and builds a LootSpawnRequest from the raising connection's identity and the
 * requested item and transform. It then runs the Receiving handlers until one rejects and returns
 * a DispatchVerdict. Only the first dispatch or release failure is logged.
 */
using System;
using System.Linq;
using System.Threading;
using Bolt;
using Il2CppInterop.Runtime;
using Dortelio.Loader;
using Sons.Multiplayer;
using Steamworks;
using Vector3 = System.Numerics.Vector3;
using Quaternion = System.Numerics.Quaternion;

namespace Dortelio.Sons;

public static class ServerLootSpawns
{
    /// <summary>
    /// Key under which every state snapshot is passed to Modding.SetService.
    /// </summary>
    public const string ServiceKey = "solmerel.sons.serverLootSpawns";

    /// <summary>
    /// A handler rejects by calling LootSpawnRequest.Reject while it runs; the loop then stops and
    /// the verdict is Reject.
    /// </summary>
    public static event Action<LootSpawnRequest>? Receiving;

    /// <summary>
    /// Interlocked.Exchange on this flag lets only the first InstallHarmonyPatches call proceed.
    /// </summary>
    private static int _installationAttempted;
    /// <summary>
    /// Thread that installed the route; RouteDispatch rejects loot events seen on any other thread.
    /// </summary>
    private static int _ownerThreadId;
    /// <summary>
    /// Replaced as a whole by PublishState; starts as NotAttempted.
    /// </summary>
    private static ServerLootSpawnState _state = new(
        LootSpawnHookStatus.NotAttempted,
        "The loot spawn routing hook has not been installed.");

    /// <summary>
    /// Volatile.Read pairs with the Volatile.Write in PublishState.
    /// </summary>
    public static ServerLootSpawnState State => Volatile.Read(ref _state);

    internal static void InstallHarmonyPatches(
        HarmonySupportSnapshot? support,
        Action<string>? addStartupWarning)
    {
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
        {
            return;
        }

        // Without a snapshot that says patching is safe, the hook is marked Disabled, a warning is
        // added and no route is registered.
        if (support is null || !support.SafeForHarmonyPatches)
        {
            var reason = support?.Detail ?? "Harmony support information is unavailable.";
            PublishState(LootSpawnHookStatus.Disabled, reason);
            addStartupWarning?.Invoke(
                $"Server loot spawn policy hook was not installed: {reason}");
            return;
        }

        _ownerThreadId = Environment.CurrentManagedThreadId;
        PublishState(LootSpawnHookStatus.Installing, "Registering the loot spawn routing hook.");
        try
        {
            // RouteDispatch recognises loot events by comparing against this pointer, so a zero
            // pointer is treated as a failed registration.
            if (Il2CppClassPointerStore<SpawnLootItemEvent>.NativeClassPtr == IntPtr.Zero)
            {
                throw new InvalidOperationException(
                    "The native SpawnLootItemEvent class is unavailable.");
            }

            // Installed is published only if this registration returns without throwing; any
            // exception ends in Failed.
            ServerDispatchGate.Register(DispatchRoute.LootSpawns);
        }
        catch (Exception exception)
        {
            PublishState(
                LootSpawnHookStatus.Failed,
                "Loot spawn hook registration failed; native patch state is uncertain.");
            addStartupWarning?.Invoke($"Server loot spawn policy hook failed: {exception}");
            return;
        }

        PublishState(
            LootSpawnHookStatus.Installed,
            "Loot spawn hook registration succeeded. Live routing and policy " +
            "handling remain unverified.");
    }

    /// <summary>
    /// Returns Forward to let the event continue and Reject to stop it. Other event classes, events
    /// with no subscribers and events seen on a client are forwarded; wrong-thread callbacks, read
    /// failures and handler exceptions are rejected.
    /// </summary>
    internal static DispatchVerdict RouteDispatch(Event source)
    {
        // The event field is read once, so subscribers added or removed during dispatch do not
        // change this pass.
        var handlers = Receiving;
        if (handlers is null)
        {
            return DispatchVerdict.Forward;
        }

        try
        {
            // Compares the object's IL2CPP class pointer with SpawnLootItemEvent's, so events of
            // any other class return Forward before a request is built.
            var nativeClass = IL2CPP.il2cpp_object_get_class(source.Pointer);
            if (nativeClass != Il2CppClassPointerStore<SpawnLootItemEvent>.NativeClassPtr)
            {
                return DispatchVerdict.Forward;
            }
        }
        catch (Exception exception)
        {
            // When the class cannot be read, the event is forwarded as a non-loot event, unlike
            // the errors after recognition below, which reject.
            ReportDispatchFailure(
                $"Identifying a loot spawn event failed ({exception.GetType().FullName}).");
            return DispatchVerdict.Forward;
        }

        LootSpawnRequest? request = null;
        try
        {
            if (!BoltNetwork.isServer)
            {
                return DispatchVerdict.Forward;
            }

            if (Environment.CurrentManagedThreadId != _ownerThreadId)
            {
                ReportDispatchFailure(
                    "The loot spawn callback ran outside the loader's game thread.");
                return DispatchVerdict.Reject;
            }

            // TryCast yields the typed payload; a null result is turned into an exception so it
            // takes the reject path.
            var loot = source.TryCast<SpawnLootItemEvent>()
                ?? throw new InvalidOperationException(
                    "The recognized loot spawn payload is unavailable.");
            var raisingConnection = source.RaisedBy;
            var sourceConnectionId = raisingConnection?.ConnectionId;
            ulong? registeredSteamId = null;
            CSteamID registeredClient = default;
            // RegisteredSteamId stays null unless the connection exists, GetRegisteredClient
            // returns true and the reported ID is nonzero.
            if (raisingConnection is not null &&
                GameServerManager.GetRegisteredClient(
                    raisingConnection,
                    ref registeredClient) &&
                registeredClient.m_SteamID != 0)
            {
                registeredSteamId = registeredClient.m_SteamID;
            }

            // ResolveSource receives the connection as read, null included.
            request = new LootSpawnRequest(
                source,
                loot,
                sourceConnectionId,
                registeredSteamId,
                ServerSessions.ResolveSource(raisingConnection));

            // GetInvocationList lets IsRejected be checked after each handler; the first rejection
            // skips the rest.
            foreach (var handler in handlers.GetInvocationList().Cast<Action<LootSpawnRequest>>())
            {
                handler(request);
                if (request.IsRejected)
                {
                    return DispatchVerdict.Reject;
                }
            }

            return DispatchVerdict.Forward;
        }
        catch (Exception exception)
        {
            // A handler exception marks the request rejected, so IsRejected agrees with the Reject
            // verdict.
            request?.Reject();
            ReportDispatchFailure(
                $"Reading loot spawn context or running a policy handler failed " +
                $"({exception.GetType().FullName}).");
            return DispatchVerdict.Reject;
        }
        finally
        {
            // Closing on every exit makes any later Reject call on a kept reference return false.
            request?.Close();
        }
    }

    /// <summary>
    /// Shares the one-shot flag with dispatch failures, so at most one of either kind is ever
    /// logged.
    /// </summary>
    internal static void ReportReleaseFailure(Exception error)
    {
        ReportDispatchFailure(
            $"Releasing rejected loot spawn storage failed ({error.GetType().FullName}).");
    }

    /// <summary>
    /// The state holds one status pair, so each publish replaces it outright.
    /// </summary>
    private static void PublishState(LootSpawnHookStatus status, string detail)
    {
        var next = new ServerLootSpawnState(status, detail);
        Volatile.Write(ref _state, next);
        Modding.SetService(ServiceKey, next);
    }

    private static int _reportedDispatchFailure;

    /// <summary>
    /// Only the first failure is logged; later ones keep their verdicts but stay silent.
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
                $"Server loot spawn policy dispatch failed: {detail} " +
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
/// Immutable status and detail for the loot spawn route.
/// </summary>
public sealed class ServerLootSpawnState
{
    internal ServerLootSpawnState(LootSpawnHookStatus status, string detail)
    {
        Status = status;
        Detail = detail;
    }

    public LootSpawnHookStatus Status { get; }
    public string Detail { get; }
}

/// <summary>
/// Managed copy of one loot spawn event. Decisions are accepted only on the constructing thread and
/// before Close; after that Reject returns false and IsRejected keeps its last value.
/// </summary>
public sealed class LootSpawnRequest
{
    /// <summary>
    /// Set at construction, which RouteDispatch performs on the owner thread.
    /// </summary>
    private readonly int _dispatchThreadId = Environment.CurrentManagedThreadId;
    private bool _acceptingDecisions = true;
    private bool _rejected;

    internal LootSpawnRequest(
        Event source,
        SpawnLootItemEvent loot,
        uint? sourceConnectionId,
        ulong? registeredSteamId,
        ServerSession sourceSession)
    {
        SourceConnectionId = sourceConnectionId;
        SourceSession = sourceSession;
        RegisteredSteamId = registeredSteamId;
        // Targets and the routed entity and connection describe where Bolt was sending the event;
        // a missing TargetEntity or TargetConnection leaves its ID null.
        RoutingTargets = source.Targets;
        var targetEntity = source.TargetEntity;
        RoutedEntityNetworkId = targetEntity != null
            ? targetEntity.NetworkId.PackedValue
            : null;
        RoutedConnectionId = source.TargetConnection?.ConnectionId;
        RequestedItemId = loot.ItemId;
        var position = loot.Position;
        // Position and rotation are copied component by component into the System.Numerics types
        // the properties expose.
        RequestedPosition = new global::System.Numerics.Vector3(
            position.x,
            position.y,
            position.z);
        var rotation = loot.Rotation;
        RequestedRotation = new global::System.Numerics.Quaternion(
            rotation.x,
            rotation.y,
            rotation.z,
            rotation.w);
        RequestedDynamic = loot.Dynamic;
        // UTC time at which the request was built.
        ReceivedAt = DateTimeOffset.UtcNow;
    }

    public uint? SourceConnectionId { get; }
    /// <summary>Identity-bearing server state for the raising connection.</summary>
    public ServerSession SourceSession { get; }
    /// <summary>Verified Steam accountability for the raising connection.</summary>
    public ulong? RegisteredSteamId { get; }
    public int RoutingTargets { get; }
    public ulong? RoutedEntityNetworkId { get; }
    public uint? RoutedConnectionId { get; }
    public int RequestedItemId { get; }
    public Vector3 RequestedPosition { get; }
    public Quaternion RequestedRotation { get; }
    public bool RequestedDynamic { get; }
    public DateTimeOffset ReceivedAt { get; }

    public bool IsRejected => Volatile.Read(ref _rejected);

    /// <summary>
    /// Returns true when the rejection is recorded. Calls from another thread or after Close return
    /// false and change nothing; repeated calls during dispatch return true and leave the request
    /// rejected.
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
    /// Called from RouteDispatch's finally block, which ends the decision window.
    /// </summary>
    internal void Close() => _acceptingDecisions = false;
}
