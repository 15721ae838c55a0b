using System;
using System.Linq;
using System.Threading;
using Dortelio.Loader;
using Sons.Multiplayer;
using Steamworks;
using UnityEngine;

namespace Dortelio.Sons
{
/// <summary>
/// A vehicle policy surface beneath the server dispatch gate.
/// </summary>
public static class ServerVehicles
{
    /// <summary>Gets the stable Dortelio service identifier.</summary>
    public const string ServiceKey = "solmerel.sons.serverVehicles";
    private static int _installationAttempted = 0;
    private static int _ownerThreadId = 0;
    private static int _reportedFailure = 0;
    private static VehicleHookState _state = new VehicleHookState(
        VehicleHookStatus.NotAttempted,
        "The vehicle request hook has not been installed.");

    /// <summary>Gets the event that raises handlers before one sled grab is queued.</summary>
    public static event Action<SledGrabRequest>? SledGrabbing;

    /// <summary>Gets the event that raises handlers before one sled release is queued.</summary>
    public static event Action<SledReleaseRequest>? SledReleasing;

    /// <summary>Gets the event that raises handlers before one golf-cart shove is queued.</summary>
    public static event Action<GolfCartShoveRequest>? GolfCartShoving;

    /// <summary>Gets the event that raises handlers before one golf-cart configuration change is queued.</summary>
    public static event Action<GolfCartSlotRequest>? GolfCartSlotChanging;

    /// <summary>Gets the most recent hook finite state machine snapshot.</summary>
    public static VehicleHookState State => Volatile.Read(ref _state);
    internal static void InstallHarmonyPatches(HarmonySupportSnapshot support, Action<string>? addStartupWarning)
    {
        // This is one-shot: the first call wins, and later calls return without publishing
        // anything. That holds even after Disabled or Failed, so the hook is never retried in this
        // process.
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
        {
            return;
        }

        if (support is null || !support.SafeForHarmonyPatches)
        {
            var detail = support?.Detail ?? "Harmony support information is unavailable.";
            PublishState(VehicleHookStatus.Disabled, detail);
            addStartupWarning?.Invoke($"Server vehicle policy hook was not installed: {detail}");
            return;
        }

        // The installing thread is recorded as the only thread Dispatch accepts. On the Disabled
        // path this stays 0.
        _ownerThreadId = Environment.CurrentManagedThreadId;
        PublishState(VehicleHookStatus.Installing, "Registering the vehicle request routing hook.");
        try
        {
            ServerDispatchGate.Register(DispatchRoute.Vehicles);
        }
        catch (Exception error)
        {
            // The installation flag stays set after Failed, so registration is not attempted
            // again.
            PublishState(VehicleHookStatus.Failed, "Vehicle request hook registration failed; native patch state is uncertain.");
            addStartupWarning?.Invoke($"Server vehicle policy hook failed: {error}");
            return;
        }

        // Installed means only that registration returned without throwing. It says nothing about
        // live routing.
        PublishState(VehicleHookStatus.Installed, "Vehicle request hook registered. Live routing and policy handling remain unverified.");
    }
    internal static DispatchVerdict RouteDispatch(Bolt.Event source)
    {
        // Each event is copied to a local once, so the null check and the call use the same
        // delegate even if handlers unsubscribe in between.
        var sledGrabbing = SledGrabbing;
        if (sledGrabbing is not null
            && source.TryCast<SledGrab>() is { } sledGrab)
        {
            return Dispatch(sledGrab, sledGrabbing, static value => new SledGrabRequest((SledGrab)value));
        }

        var sledReleasing = SledReleasing;
        if (sledReleasing is not null
            && source.TryCast<SledRelease>() is { } sledRelease)
        {
            return Dispatch(sledRelease, sledReleasing, static value => new SledReleaseRequest((SledRelease)value));
        }

        var golfCartShoving = GolfCartShoving;
        if (golfCartShoving is not null
            && source.TryCast<GolfCartShoveEvent>() is { } golfCartShove)
        {
            return Dispatch(golfCartShove, golfCartShoving, static value => new GolfCartShoveRequest((GolfCartShoveEvent)value));
        }

        var golfCartSlotChanging = GolfCartSlotChanging;
        if (golfCartSlotChanging is not null
            && source.TryCast<GolfCartConnectSlotEvent>() is { } golfCartSlot)
        {
            return Dispatch(golfCartSlot, golfCartSlotChanging, static value => new GolfCartSlotRequest((GolfCartConnectSlotEvent)value));
        }

        // Events that are unsubscribed or of other types forward unchanged.
        return DispatchVerdict.Forward;
    }
    private static DispatchVerdict Dispatch<TRequest>(
        Bolt.Event source,
        Action<TRequest> handlers,
        Func<Bolt.Event, TRequest> readRequest)
        where TRequest : VehicleRequest
    {
        TRequest? request = null;
        try
        {
            // On a peer that is not the server, every event forwards without a request being
            // built, so handlers never run there.
            if (!BoltNetwork.isServer)
            {
                return DispatchVerdict.Forward;
            }

            // A thread mismatch fails closed, and the event is rejected without reading it or
            // calling any handler.
            if (Environment.CurrentManagedThreadId != _ownerThreadId)
            {
                ReportFailure("A subscribed vehicle request ran outside the loader's game thread.");
                return DispatchVerdict.Reject;
            }

            request = readRequest(source);
            // Handlers run in subscription order, and the first rejection ends the loop, so later
            // handlers never see a rejected request.
            foreach (var handler in handlers.GetInvocationList().Cast<Action<TRequest>>())
            {
                handler(request);
                if (request.IsRejected)
                {
                    return DispatchVerdict.Reject;
                }
            }

            return DispatchVerdict.Forward;
        }
        catch (Exception error)
        {
            // Reject still succeeds here because Close runs only in finally. A read failure or a
            // throwing handler therefore rejects the event, and the remaining handlers are
            // skipped.
            request?.Reject();
            ReportFailure($"Reading vehicle context or running a policy handler failed ({error.GetType().FullName}).");
            return DispatchVerdict.Reject;
        }
        finally
        {
            // Closing in finally covers every exit, so a handler that keeps the request cannot
            // change the verdict afterwards.
            request?.Close();
        }
    }

    internal static void ReportReleaseFailure(Exception error)
    => ReportFailure($"Releasing rejected vehicle request storage failed ({error.GetType().FullName}).");

    private static void PublishState(VehicleHookStatus status, string detail)
    {
        var state = new VehicleHookState(status, detail);
        // State readers and the service registry get the same immutable snapshot, and the registry
        // is updated after the field.
        Volatile.Write(ref _state, state);
        Modding.SetService(ServiceKey, state);
    }

    private static void ReportFailure(string detail)
    {
        // Only the first failure in the process is logged. Later failures still reject but write
        // nothing.
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0)
        {
            return;
        }

        try
        {
            // Logging errors are swallowed so a failing logger cannot turn a rejection into an
            // exception escaping dispatch.
            RuntimeEntryPoint.LogSource?.LogWarning(
                $"Server vehicle policy rejected a request: {detail} Further dispatch failures will not be logged.");
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>
/// An immutable snapshot of the vehicle request routing hook.
/// </summary>
public sealed class VehicleHookState
{
    internal VehicleHookState(VehicleHookStatus status, string detail)
    {
        Status = status;
        Detail = detail;
    }

    /// <summary>Gets the hook finite state machine state.</summary>
    public VehicleHookStatus Status { get; }

    /// <summary>Gets the human-readable diagnostic.</summary>
    public string Detail { get; }
}

/// <summary>
/// The shared server-dispatch verdict seam for subscribed vehicle requests.
/// </summary>
public abstract class VehicleRequest
{
    private readonly int _dispatchThreadId;
    private bool _acceptingDecisions;
    private bool _rejected;

    internal VehicleRequest(
        Bolt.Event source)
    {
        _dispatchThreadId = Environment.CurrentManagedThreadId;
        _acceptingDecisions = true;
        var connection = source.RaisedBy;
        CSteamID steamId = default;
        SourceConnectionId = connection?.ConnectionId;
        SourceSession = ServerSessions.ResolveSource(connection);
        if (connection is not null
            && GameServerManager.GetRegisteredClient(connection, ref steamId)
            && steamId.m_SteamID != 0)
        {
            RegisteredSteamId = steamId.m_SteamID;
        }

        RoutingTargets = source.Targets;
        var targetEntity = source.TargetEntity;
        // This uses == rather than a null-conditional, so any equality overload on the entity type
        // decides whether an entity is present.
        RoutedEntityNetworkId = targetEntity == null
            ? null
            : targetEntity.NetworkId.PackedValue;
        var targetConnection = source.TargetConnection;
        RoutedConnectionId = targetConnection?.ConnectionId;
        ReceivedAt = DateTimeOffset.UtcNow;
        ReceivedUnityFrame = Time.frameCount;
        ReceivedBoltFrame = BoltNetwork.frame;
    }

    /// <summary>Gets the originating connection identity, when known.</summary>
    public uint? SourceConnectionId { get; }

    /// <summary>Gets the resolved local session snapshot, when known.</summary>
    public ServerSession SourceSession { get; }

    /// <summary>Gets the registered Steam identity for the source connection, when known.</summary>
    public ulong? RegisteredSteamId { get; }

    /// <summary>Gets the unchanged Bolt routing flags.</summary>
    public int RoutingTargets { get; }

    /// <summary>Gets the packed unchanged direct Bolt entity, if present.</summary>
    public ulong? RoutedEntityNetworkId { get; }

    /// <summary>Gets the unchanged direct Bolt connection, if present.</summary>
    public uint? RoutedConnectionId { get; }

    /// <summary>Gets the native receipt instant captured by Dortelio.</summary>
    public DateTimeOffset ReceivedAt { get; }

    /// <summary>Gets the Unity frame captured while dispatch was running.</summary>
    public int ReceivedUnityFrame { get; }

    /// <summary>Gets the Bolt frame captured while dispatch was running.</summary>
    public int ReceivedBoltFrame { get; }

    /// <summary>Gets whether any handler has rejected the request.</summary>
    public bool IsRejected => Volatile.Read(ref _rejected);

    /// <summary>Rejects the original Bolt event only while its dispatch is open.</summary>
    public bool Reject()
    {
        // This follows the same rule as the construction requests: calls from other threads, or
        // after Close, return false.
        if (Environment.CurrentManagedThreadId != _dispatchThreadId || !_acceptingDecisions)
        {
            return false;
        }

        Volatile.Write(ref _rejected, true);
        return true;
    }

    internal void Close()
    => _acceptingDecisions = false;
}

/// <summary>
/// One authenticated sled-grab request before it crosses Bolt's network-write frontier.
/// </summary>
public sealed class SledGrabRequest : VehicleRequest
{
    internal SledGrabRequest(SledGrab source)
        : base(source)
    {
        RequestedPlayerNetworkId = source.GetPlayerNetworkIdValue().PackedValue;
        RequestedSledNetworkId = source.GetSledNetworkIdValue().PackedValue;
    }

    /// <summary>Gets the packed Bolt identity presented by the sender.</summary>
    public ulong RequestedPlayerNetworkId { get; }

    /// <summary>Gets the packed Bolt identity of the target sled.</summary>
    public ulong RequestedSledNetworkId { get; }
}

/// <summary>
/// One authenticated sled-release request before it crosses Bolt's network-write frontier.
/// </summary>
public sealed class SledReleaseRequest : VehicleRequest
{
    internal SledReleaseRequest(SledRelease source)
        : base(source)
    {
        RequestedPlayerNetworkId = source.GetPlayerNetworkIdValue().PackedValue;
        RequestedSledNetworkId = source.GetSledNetworkIdValue().PackedValue;
        var position = source.Position;
        // The components are copied into System.Numerics values so the request exposes no Unity
        // types.
        RequestedPosition = new(position.x, position.y, position.z);
        var rotation = source.Rotation;
        RequestedRotation = new(rotation.x, rotation.y, rotation.z, rotation.w);
    }

    /// <summary>Gets the packed Bolt identity presented by the sender.</summary>
    public ulong RequestedPlayerNetworkId { get; }

    /// <summary>Gets the packed Bolt identity of the target sled.</summary>
    public ulong RequestedSledNetworkId { get; }

    /// <summary>Gets the requested canonical drop position.</summary>
    public System.Numerics.Vector3 RequestedPosition { get; }

    /// <summary>Gets the requested canonical drop rotation.</summary>
    public System.Numerics.Quaternion RequestedRotation { get; }
}

/// <summary>
/// One authenticated golf-cart shove request before it crosses Bolt's network-write frontier.
/// </summary>
public sealed class GolfCartShoveRequest : VehicleRequest
{
    internal GolfCartShoveRequest(GolfCartShoveEvent source)
        : base(source)
    {
        var vector = source.ShoveVector;
        RequestedShoveVector = new(vector.x, vector.y, vector.z);
    }

    /// <summary>Gets the requested canonical vehicle-space shove vector.</summary>
    public System.Numerics.Vector3 RequestedShoveVector { get; }
}

/// <summary>
/// One authenticated golf-cart configuration request before it crosses Bolt's network-write frontier.
/// </summary>
public sealed class GolfCartSlotRequest : VehicleRequest
{
    internal GolfCartSlotRequest(GolfCartConnectSlotEvent source)
        : base(source)
    {
        RequestedSlotIndex = source.SlotIndex;
        RequestedOccupantNetworkId = source.GetOccupiedEntityNetworkIdValue().PackedValue;
        RequestedDisconnect = source.Disconnect;
    }

    /// <summary>Gets the requested slot index.</summary>
    public int RequestedSlotIndex { get; }

    /// <summary>Gets the packed Bolt identity of the requested occupant.</summary>
    public ulong RequestedOccupantNetworkId { get; }

    /// <summary>Gets whether the request clears its current occupant.</summary>
    public bool RequestedDisconnect { get; }
}
}
