using System;
using System.Numerics;
using System.Threading;
using Bolt;
using Il2CppInterop.Runtime.InteropTypes;
using Dortelio.Loader;
using Dortelio.Sons.Combat;
using Sons.Multiplayer;
using Steamworks;

namespace Dortelio.Sons;

/// <summary>
/// Server-side policy point for incoming player melee hits.
/// </summary>
/// <remarks>
/// The Bolt dispatch hook is process-wide because local Bolt uses this path for both dedicated
/// and listen servers. It is side-effect-free when no listener is registered.
/// </remarks>
public static class ServerPlayerHits
{
    /// <summary>Registry key for the immutable hook-state object.</summary>
    public const string ServiceKey = "solmerel.sons.serverPlayerHits";

    private static int _installationAttempted;
    private static int _ownerThreadId;
    private static int _reportedDispatchFailure;

    /// <summary>
    /// Occurs synchronously on the dispatch thread before a player hit is forwarded on the server.
    /// Keep handlers thread-affine and bounded. A thrown handler rejects only the current request;
    /// the first failure is logged. <see cref="PlayerHitRequest.Reject"/> only succeeds on that
    /// dispatch thread and before the handlers return.
    /// </summary>
    public static event Action<PlayerHitRequest>? Receiving;

    public static ServerPlayerHitState State => Volatile.Read(ref _state);

    internal static bool IsOwnerThread => Environment.CurrentManagedThreadId == _ownerThreadId;

    /// <summary>Installs the playerHits route.</summary>
    internal static void InstallHarmonyPatches(
        HarmonySupportSnapshot support,
        Action<string> addStartupWarning)
    {
        // Only the first call proceeds. Later calls return without touching the published state,
        // even after a failed attempt.
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0) return;

        if (support is null || !support.SafeForHarmonyPatches)
        {
            var detail = support?.Detail ?? "Harmony support information is unavailable.";
            PublishState(PlayerHitHookStatus.Disabled, detail);
            addStartupWarning?.Invoke(
                "Server player-hit policy hook was not installed: " + detail);
            return;
        }

        // Recorded before registration, so dispatches that start as soon as the route is live
        // already compare against the owning thread.
        _ownerThreadId = Environment.CurrentManagedThreadId;
        PublishState(
            PlayerHitHookStatus.Installing,
            "Registering the player-hit routing hook.");
        try
        {
            ServerDispatchGate.Register(DispatchRoute.PlayerHits);
        }
        catch (Exception error)
        {
            PublishState(
                PlayerHitHookStatus.Failed,
                "Player-hit hook registration failed; native patch state is uncertain.");
            addStartupWarning?.Invoke("Server player-hit policy hook failed: " + error);
            return;
        }

        PublishState(
            PlayerHitHookStatus.Installed,
            "Player-hit hook registration succeeded. This is not evidence of a received or blocked hit.");
    }

    internal static DispatchVerdict RouteDispatch(Event source)
    {
        // Events claimed by PlayerCombatIngress are retained before any listener or server check.
        // Neither Receiving handlers nor strict-hit owners ever see them.
        if (PlayerCombatIngress.TryDispatch(source)) return DispatchVerdict.Retain;

        var receiving = Receiving;
        var strictHits = StrictCombatServerHits.HasOwners;
        // With no handler and no strict owner, the event forwards before any cast or sender
        // lookup, so the hook stays side-effect-free.
        if (receiving is null && !strictHits) return DispatchVerdict.Forward;

        var hit = source.TryCast<HitPlayer>();
        // Vail and dismember events are matched only while strict owners exist. They reach the
        // strict block check below but never Receiving, which takes only HitPlayer.
        var vailHit = hit is null && strictHits
            && source.TryCast<VailHitEvent>() is not null;
        var dismemberHit = hit is null && strictHits
            && source.TryCast<DismemberHitEvent>() is not null;
        if (hit is null && !vailHit && !dismemberHit) return DispatchVerdict.Forward;

        PlayerHitRequest? request = null;
        try
        {
            if (!BoltNetwork.isServer) return DispatchVerdict.Forward;
            // A callback off the install thread is rejected rather than forwarded, because
            // handlers are thread-affine.
            if (Environment.CurrentManagedThreadId != _ownerThreadId)
            {
                ReportDispatchFailure("The combat-event callback ran outside the loader's game thread.");
                return DispatchVerdict.Reject;
            }

            var raisedBy = source.RaisedBy;
            var sourceConnectionId = raisedBy?.ConnectionId;
            var sourceSession = ServerSessions.ResolveSource(raisedBy);
            if (StrictCombatServerHits.Blocks(
                raisedBy,
                sourceConnectionId,
                sourceSession))
            {
                return DispatchVerdict.Reject;
            }
            if (hit is null || receiving is null) return DispatchVerdict.Forward;

            ulong? steamId = null;
            var registeredSteamId = default(CSteamID);
            var hasSteamId = raisedBy is not null
                && GameServerManager.GetRegisteredClient(raisedBy, ref registeredSteamId);
            // A zero Steam ID is reported as null, the same as no registration.
            if (hasSteamId && registeredSteamId.m_SteamID != 0ul)
                steamId = registeredSteamId.m_SteamID;

            request = new PlayerHitRequest(
                hit,
                sourceConnectionId,
                steamId,
                sourceSession);
            // Handlers run one at a time from the snapshot taken above. A handler added during
            // dispatch waits for the next event, and the first rejection skips the rest.
            foreach (var handler in Delegate.EnumerateInvocationList(receiving))
            {
                handler(request);
                if (request.IsRejected) return DispatchVerdict.Reject;
            }
            return DispatchVerdict.Forward;
        }
        catch (Exception error)
        {
            // Marks the request rejected so the outcome is fail-closed even if earlier handlers
            // accepted it.
            request?.Reject();
            ReportDispatchFailure(
                "Reading combat-event context or running a player-hit policy handler failed (" +
                $"{error.GetType().FullName})." );
            return DispatchVerdict.Reject;
        }
        finally
        {
            // Closing on every exit path, early returns included, makes any later Reject return
            // false, even from the dispatch thread.
            request?.Close();
        }
    }

    /// <summary>
    /// This shares the one-shot flag with dispatch failures, so whichever failure comes first is
    /// the only one logged.
    /// </summary>
    internal static void ReportReleaseFailure(Exception error)
    {
        ReportDispatchFailure(
            "Releasing rejected combat-event storage failed (" + error.GetType().FullName + ").");
    }

    private static void PublishState(PlayerHitHookStatus status, string detail)
    {
        var state = new ServerPlayerHitState(status, detail);
        // The field is written before the registry, so State can show a status the service
        // registry does not yet hold.
        Volatile.Write(ref _state, state);
        Modding.SetService(ServiceKey, state);
    }

    private static void ReportDispatchFailure(string detail)
    {
        // The following dispatch may already be inside Bolt's receive callback; rejecting is the
        // safe outcome. Repeated failures are intentionally suppressed to prevent log amplification.
        if (Interlocked.Exchange(ref _reportedDispatchFailure, 1) != 0) return;
        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Server combat-event routing rejected an event: " + detail +
                " Further dispatch failures will not be logged.");
        }
        catch (Exception)
        {
            // The logging sink cannot be allowed to weaken the fail-closed dispatch gate.
        }
    }

    private static ServerPlayerHitState _state = new ServerPlayerHitState(
        PlayerHitHookStatus.NotAttempted,
        "The player-hit hook has not been installed.");
}

public sealed class ServerPlayerHitState
{
    internal ServerPlayerHitState(PlayerHitHookStatus status, string detail)
    {
        Status = status;
        Detail = detail;
    }

    public PlayerHitHookStatus Status { get; }

    public string Detail { get; }
}

/// <summary>
/// Capabilities for one application callback into local Bolt's receive dispatch. Do not retain or
/// cross-thread reference it after handlers return. A handler exception fails closed even if another
/// handler already called <see cref="Reject"/>, and skips later handlers.
/// </summary>
public sealed class PlayerHitRequest
{
    private int _rejected;
    /// <summary>
    /// Captured at construction, which happens on the dispatch thread, so only that thread can
    /// reject.
    /// </summary>
    private readonly int _dispatchThreadId = Environment.CurrentManagedThreadId;
    private int _acceptingDecisions = 1;

    internal PlayerHitRequest(
        HitPlayer source,
        uint? sourceConnectionId,
        ulong? registeredSteamId,
        ServerSession? sourceSession)
    {
        SourceConnectionId = sourceConnectionId;
        SourceSession = sourceSession;
        RegisteredSteamId = registeredSteamId;
        RoutingTargets = source.Targets;
        var targetEntity = source.TargetEntity;
        RoutedEntityNetworkId = targetEntity == null
            ? null
            : (ulong?)targetEntity.NetworkId.PackedValue;
        var routedConnection = source.TargetConnection;
        RoutedConnectionId = routedConnection is null
            ? null
            : (uint?)routedConnection.ConnectionId;
        // Taken from the sender's payload and independent of RoutedEntityNetworkId; the two can
        // differ.
        RequestedTargetNetworkId = source.GetTargetNetworkIdValue().PackedValue;
        RequestedDamage = source.Damage;
        RequestedImpactType = (int)source.ImpactType;
        RequestedWeight = source.Weight;
        RequestedBurnTime = source.BurnTime;
        var attackerPosition = source.AttackerPos;
        ClaimedAttackerPosition = new Vector3(
            attackerPosition.x,
            attackerPosition.y,
            attackerPosition.z);
        // Server receive time in UTC, not a sender-supplied time.
        ReceivedAt = DateTimeOffset.UtcNow;
    }

    public uint? SourceConnectionId { get; }

    public ServerSession? SourceSession { get; }

    /// <summary>Steam ID reported for the sender's registered Bolt connection, if available.</summary>
    public ulong? RegisteredSteamId { get; }

    public int RoutingTargets { get; }

    /// <summary>Targeted entity at ingress; proves addressing, not an alive or attackable NPC.</summary>
    public ulong? RoutedEntityNetworkId { get; }

    public uint? RoutedConnectionId { get; }

    /// <summary>Targeted actor requested by the sender.</summary>
    public ulong RequestedTargetNetworkId { get; }

    /// <summary>Sender-claimed damage. Do not use this as trusted combat input.</summary>
    public int RequestedDamage { get; }

    public int RequestedImpactType { get; }

    public float RequestedWeight { get; }

    public float RequestedBurnTime { get; }

    /// <summary>Sender-claimed attacker position.</summary>
    public Vector3 ClaimedAttackerPosition { get; }

    public DateTimeOffset ReceivedAt { get; }

    public bool IsRejected => Volatile.Read(ref _rejected) != 0;

    /// <summary>Rejects only while the synchronous Bolt dispatch decision is still open. Off-thread calls do not mutate the request.</summary>
    /// <returns><see langword="true"/> only when this thread observed and changed an open decision.</returns>
    public bool Reject()
    {
        if (Environment.CurrentManagedThreadId != _dispatchThreadId
            || Volatile.Read(ref _acceptingDecisions) == 0)
        {
            return false;
        }

        // Rejection is one-way; nothing clears the flag.
        Volatile.Write(ref _rejected, 1);
        return true;
    }

    internal void Close()
    {
        Volatile.Write(ref _acceptingDecisions, 0);
    }
}
