/*
 * Gives subscribers a veto over each VailHitEvent the server receives through Receiving.
 * Afterwards it reports through Processed how the target NPC's health changed.
 * InstallHarmonyPatches attaches a prefix, a postfix and a finalizer to that OnEvent overload only
 * once, records the owner thread and publishes each stage as a ServerVailHitState. The prefix
 * builds a VailHitRequest, runs the handlers and, when Processed has subscribers, opens a
 * VailHitOutcomeScope that snapshots the target. The postfix records whether the original ran. The
 * finalizer turns the scope into a VailHitOutcome for Processed. Failures in the veto path reject
 * the hit; failures in the outcome path only drop the report.
 */
using System;
using System.Threading;
using HarmonyLib;
using Dortelio.Loader;
using Sons.Multiplayer;
using Steamworks;
using UnityEngine;
using Vector3 = System.Numerics.Vector3;

namespace Dortelio.Sons;

/// <summary>
/// Server-side policy point and direct-target outcome observer for Vail melee hits.
/// </summary>
public static class ServerVailHits
{
    public const string ServiceKey = "solmerel.sons.serverVailHits";

    private static int _installationAttempted;
    private static int _ownerThreadId;
    private static int _reportedDispatchFailure;
    /// <summary>
    /// This latch is kept separate from the dispatch latch, so an outcome error does not suppress
    /// the first logged veto failure, and a veto failure does not suppress the first outcome error.
    /// </summary>
    private static int _reportedOutcomeFailure;

    public static event Action<VailHitRequest>? Receiving;

    /// <summary>
    /// Raised from the finalizer, on the owner thread only, once for each hit whose outcome scope
    /// was opened. A handler that throws is logged once, and later handlers still run.
    /// </summary>
    public static event Action<VailHitOutcome>? Processed;

    public static ServerVailHitState State => Volatile.Read(ref _state);

    internal static void InstallHarmonyPatches(
        HarmonySupportSnapshot support,
        Action<string> addStartupWarning)
    {
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0) return;
        if (support is null || !support.SafeForHarmonyPatches)
        {
            var detail = support?.Detail ?? "Harmony support information is unavailable.";
            PublishState(VailHitHookStatus.Disabled, detail);
            addStartupWarning?.Invoke(
                "Server Vail-hit policy hook was not installed: " + detail);
            return;
        }

        // The owner thread is set before patching because the prefix, BeginOutcome and
        // RaiseOutcome all compare against it.
        _ownerThreadId = Environment.CurrentManagedThreadId;
        PublishState(VailHitHookStatus.Installing, "Registering the Vail-hit hook.");
        try
        {
            var method = AccessTools.Method(
                typeof(CoopServerCallbacks),
                nameof(CoopServerCallbacks.OnEvent),
                new[] { typeof(VailHitEvent) });
            if (method is null)
            {
                throw new MissingMethodException(
                    typeof(CoopServerCallbacks).FullName,
                    nameof(CoopServerCallbacks.OnEvent) + "(VailHitEvent)");
            }

            var prefix = new HarmonyMethod(typeof(ServerVailHits), nameof(BeforeHit))
            {
                priority = Priority.VeryHigh,
                before = new[] { "sonssdk_harmony" },
            };
            // The postfix only records whether the original ran.
            var postfix = new HarmonyMethod(typeof(ServerVailHits), nameof(AfterHit))
            {
                priority = Priority.VeryHigh,
            };
            // The finalizer also runs when OnEvent throws. That makes it the single place where
            // outcomes are raised.
            var finalizer = new HarmonyMethod(typeof(ServerVailHits), nameof(FinishHit))
            {
                priority = Priority.VeryHigh,
            };
            var harmony = new Harmony(
                "com.solmerel.sotf.endnightloader.sons-server-vail-hits");
            // The arguments are the prefix, the postfix, no transpiler, the finalizer and no
            // ILManipulator.
            harmony.Patch(method, prefix, postfix, null, finalizer, null);
        }
        catch (Exception error)
        {
            PublishState(
                VailHitHookStatus.Failed,
                "Vail-hit hook registration failed; native patch state is uncertain.");
            addStartupWarning?.Invoke("Server Vail-hit policy hook failed: " + error);
            return;
        }

        PublishState(
            VailHitHookStatus.Installed,
            "Vail-hit hook registration succeeded. This is not evidence of a received or blocked request.");
    }

    /// <summary>
    /// __state is the per-call value that Harmony hands to the postfix and finalizer. When it is
    /// null, no outcome is reported for this hit.
    /// </summary>
    private static bool BeforeHit(
        VailHitEvent __0,
        bool __runOriginal,
        out VailHitOutcomeScope? __state)
    {
        __state = null;
        var receiving = Receiving;
        // With no veto subscribers, or when an earlier prefix has skipped the original, the
        // earlier decision is returned unchanged. An outcome scope is still opened. If the
        // original is skipped and nothing throws, the postfix records false and the outcome
        // becomes NotObserved.
        if (receiving is null || !__runOriginal)
        {
            if (Processed is not null) __state = BeginOutcome(__0, null);
            return __runOriginal;
        }
        // The hit is rejected with no outcome scope, so Processed never hears about it.
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
        {
            ReportDispatchFailure("The Vail-hit callback ran outside the loader's game thread.");
            return false;
        }

        VailHitRequest? request = null;
        try
        {
            if (!BoltNetwork.isServer) return true;
            request = CreateRequest(__0);
            foreach (var handler in Delegate.EnumerateInvocationList(receiving))
            {
                handler(request);
                if (request.IsRejected)
                {
                    // The rejected request is passed on, so the outcome is reported as Rejected
                    // and no health snapshot is taken.
                    if (Processed is not null) __state = BeginOutcome(__0, request);
                    return false;
                }
            }
            if (Processed is not null) __state = BeginOutcome(__0, request);
            return true;
        }
        catch (Exception error)
        {
            request?.Reject();
            ReportDispatchFailure(
                "Reading Vail-hit context or running a policy handler failed (" +
                $"{error.GetType().FullName}).");
            // When CreateRequest itself threw, request is null and no outcome is opened. Only a
            // failure inside a handler still produces a Rejected outcome.
            if (request is not null && Processed is not null) __state = BeginOutcome(__0, request);
            return false;
        }
        finally
        {
            request?.Close();
        }
    }

    /// <summary>
    /// This is shared by the prefix and BeginOutcome, so both describe the sender in the same way.
    /// The Steam ID stays null unless the client is registered with a nonzero id.
    /// </summary>
    private static VailHitRequest CreateRequest(VailHitEvent hit)
    {
        var raisedBy = hit.RaisedBy;
        var sourceConnectionId = raisedBy is null
            ? null
            : (uint?)raisedBy.ConnectionId;
        ulong? steamId = null;
        var registeredSteamId = default(CSteamID);
        if (raisedBy is not null
            && GameServerManager.GetRegisteredClient(raisedBy, ref registeredSteamId)
            && registeredSteamId.m_SteamID != 0ul)
        {
            steamId = registeredSteamId.m_SteamID;
        }
        var session = ServerSessions.ResolveSource(raisedBy);
        return new VailHitRequest(hit, sourceConnectionId, steamId, session);
    }

    private static void PublishState(VailHitHookStatus status, string detail)
    {
        var state = new ServerVailHitState(status, detail);
        Volatile.Write(ref _state, state);
        Modding.SetService(ServiceKey, state);
    }

    private static void ReportDispatchFailure(string detail)
    {
        if (Interlocked.Exchange(ref _reportedDispatchFailure, 1) != 0) return;
        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Server Vail-hit policy rejected a request: " + detail +
                " Further dispatch failures will not be logged.");
        }
        catch (Exception)
        {
            // Diagnostics cannot alter the fail-closed policy decision.
        }
    }

    /// <summary>
    /// Returns null, which means no report, when called off the owner thread, on a client, or when
    /// building the scope throws. Without a request it builds its own, so Processed still receives
    /// sender details when Receiving has no subscribers.
    /// </summary>
    private static VailHitOutcomeScope? BeginOutcome(VailHitEvent hit, VailHitRequest? request)
    {
        try
        {
            if (Environment.CurrentManagedThreadId != _ownerThreadId || !BoltNetwork.isServer)
                return null;
            request ??= CreateRequest(hit);
            var scope = new VailHitOutcomeScope(request);
            // Rejected hits skip the target snapshot, because Complete reports Rejected without
            // reading any health values.
            if (!request.IsRejected) scope.CaptureBefore();
            return scope;
        }
        catch (Exception error)
        {
            ReportOutcomeFailure(error);
            return null;
        }
        finally
        {
            // This also closes a request built here, so Reject and TryReadTargetDamageNode stop
            // working once dispatch moves on. The prefix's own finally block closes the request
            // again, which only rewrites 0.
            request?.Close();
        }
    }

    private static void AfterHit(bool __runOriginal, VailHitOutcomeScope? __state)
    {
        // Harmony skips postfixes when the original throws. RanOriginal then stays null, and the
        // finalizer passes faulted instead.
        if (__state is not null) __state.RanOriginal = __runOriginal;
    }

    /// <summary>
    /// The original exception is returned unchanged, so Harmony still throws it. The finalizer only
    /// observes.
    /// </summary>
    private static Exception? FinishHit(Exception? __exception, VailHitOutcomeScope? __state)
    {
        var faulted = __exception is not null;
        if (__state is not null)
        {
            RaiseOutcome(__state, faulted);
        }
        return __exception;
    }

    private static void RaiseOutcome(VailHitOutcomeScope scope, bool faulted)
    {
        // Processed is read again at this point. If every subscriber left between the prefix and
        // the finalizer, no report is made.
        var outcomeProcessed = Processed;
        if (outcomeProcessed is null
            || Environment.CurrentManagedThreadId != _ownerThreadId) return;
        VailHitOutcome outcome;
        try
        {
            // If Complete throws, the failure is logged once and no handler receives an outcome.
            outcome = scope.Complete(faulted);
        }
        catch (Exception error)
        {
            ReportOutcomeFailure(error);
            return;
        }
        foreach (var handler in Delegate.EnumerateInvocationList(outcomeProcessed))
        {
            try
            {
                handler(outcome);
            }
            catch (Exception error)
            {
                ReportOutcomeFailure(error);
            }
        }
    }

    private static void ReportOutcomeFailure(Exception error)
    {
        if (Interlocked.Exchange(ref _reportedOutcomeFailure, 1) != 0) return;
        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Server Vail-hit outcome observation failed (" +
                $"{error.GetType().FullName}). Further outcome failures will not be logged.");
        }
        catch (Exception)
        {
            // Diagnostics cannot alter the completed Vail-hit result.
        }
    }

    private static ServerVailHitState _state = new ServerVailHitState(
        VailHitHookStatus.NotAttempted,
        "The Vail-hit hook has not been installed.");

    /// <summary>
    /// Carried from the prefix to the finalizer through __state. It holds the bound target and the
    /// health and death values from before the call. These stay null when the capture failed.
    /// </summary>
    private sealed class VailHitOutcomeScope
    {
        private ServerWorld.NpcActorProbe? _target;
        private float? _healthBefore;
        private bool? _deadBefore;

        internal VailHitOutcomeScope(VailHitRequest request)
        {
            Request = request;
        }

        internal VailHitRequest Request { get; }
        /// <summary>
        /// This is null until the postfix sets it.
        /// </summary>
        internal bool? RanOriginal { get; set; }

        /// <summary>
        /// Any non-Success result from binding or reading leaves all three fields null. Complete
        /// then reports ActorUnavailable, unless an earlier rule applies.
        /// </summary>
        internal void CaptureBefore()
        {
            if (ServerWorld.NpcActorProbe.TryBind(
                    Request.RequestedTargetNetworkId,
                    out var target) != NpcStateReadStatus.Success
                || target.TryRead(
                    out var health,
                    out _,
                    out var dead) != NpcStateReadStatus.Success) return;
            _target = target;
            _healthBefore = health;
            _deadBefore = dead;
        }

        internal VailHitOutcome Complete(bool faulted)
        {
            float? healthAfter = null;
            bool? deadAfter = null;
            var subjectUnavailable = false;
            // The after-state is read only when a target was captured, the hit was not rejected,
            // and the original either ran or threw.
            if (_target is not null && !Request.IsRejected
                && (faulted || RanOriginal == true))
            {
                // IsCurrent is checked before reading and again after a failed read. A target that
                // vanished becomes ActorChanged instead of ActorUnavailable.
                if (!_target.IsCurrent()) subjectUnavailable = true;
                else if (_target.TryRead(out var afterHealth, out _, out var afterDead)
                    == NpcStateReadStatus.Success)
                {
                    healthAfter = afterHealth;
                    deadAfter = afterDead;
                }
                else if (!_target.IsCurrent()) subjectUnavailable = true;
            }

            // Precedence is Rejected, NativeException, NotObserved, ActorChanged,
            // ActorUnavailable, then the health comparison. Health 100 to 75 gives Applied;
            // 100 to 100 or to 110 gives NoHealthChange.
            var status = Request.IsRejected
                ? VailHitOutcomeStatus.Rejected
                : faulted
                    ? VailHitOutcomeStatus.NativeException
                : !faulted && RanOriginal != true
                    ? VailHitOutcomeStatus.NotObserved
                    : subjectUnavailable
                        ? VailHitOutcomeStatus.ActorChanged
                        : !_healthBefore.HasValue || !healthAfter.HasValue
                            ? VailHitOutcomeStatus.ActorUnavailable
                            : healthAfter.Value < _healthBefore.Value
                                ? VailHitOutcomeStatus.Applied
                                : VailHitOutcomeStatus.NoHealthChange;
            // The died flag compares the before and after death values. Alive before and dead
            // after gives true. Dead before gives false. A missing value on either side gives
            // null.
            return new VailHitOutcome(
                Request,
                status,
                _healthBefore,
                healthAfter,
                _deadBefore.HasValue && deadAfter.HasValue
                    ? !_deadBefore.Value && deadAfter.Value
                    : null,
                Time.frameCount);
        }
    }
}

public sealed class ServerVailHitState
{
    internal ServerVailHitState(VailHitHookStatus status, string detail)
    {
        Status = status;
        Detail = detail;
    }

    public VailHitHookStatus Status { get; }
    public string Detail { get; }
}

/// <summary>
/// Request nominally attributed to a registered player connection. Do not retain the object.
/// </summary>
public sealed class VailHitRequest
{
    private int _rejected;
    private readonly int _dispatchThreadId = Environment.CurrentManagedThreadId;
    private int _acceptingDecisions = 1;

    internal VailHitRequest(
        VailHitEvent source,
        uint? sourceConnectionId,
        ulong? registeredSteamId,
        ServerSession? sourceSession)
    {
        SourceConnectionId = sourceConnectionId;
        SourceSession = sourceSession;
        RegisteredSteamId = registeredSteamId;
        RequestedTargetNetworkId = source.GetTargetNetworkIdValue().PackedValue;
        RequestedDamage = source.Damage;
        RequestedDamageNodeId = source.DamageNodeId;
        RequestedWeight = source.Weight;
        RequestedDirection = (int)source.Direction;
        RequestedImpactType = (int)source.ImpactType;
        RequestedSubImpactType = (int)source.SubImpactType;
        var velocity = source.Velocity;
        RequestedVelocity = new Vector3(velocity.x, velocity.y, velocity.z);
        var senderDirection = source.SenderDir;
        ClaimedSenderDirection = new Vector3(
            senderDirection.x,
            senderDirection.y,
            senderDirection.z);
        ClaimedHitBehind = source.HitBehind;
        ClaimedComboEnder = source.ComboEnder;
        ClaimedKnockdown = source.Knockdown;
        ClaimedPowerAttack = source.PowerAttack;
        RequestedStatusType = source.StatusType;
        RequestedStatusDuration = source.StatusDuration;
        ClaimedBlocked = source.Blocked;
        ClaimedBlockedByArmor = source.BlockedByArmor;
        ReceivedAt = DateTimeOffset.UtcNow;
    }

    public uint? SourceConnectionId { get; }
    public ServerSession? SourceSession { get; }
    public ulong? RegisteredSteamId { get; }
    public ulong RequestedTargetNetworkId { get; }
    public float RequestedDamage { get; }
    public int RequestedDamageNodeId { get; }
    public float RequestedWeight { get; }
    public int RequestedDirection { get; }
    public int RequestedImpactType { get; }
    public int RequestedSubImpactType { get; }
    public Vector3 RequestedVelocity { get; }
    /// <summary>Claimed sender direction is unproven and never a trusted attacker position.</summary>
    public Vector3 ClaimedSenderDirection { get; }
    public bool ClaimedHitBehind { get; }
    public bool ClaimedComboEnder { get; }
    public bool ClaimedKnockdown { get; }
    public bool ClaimedPowerAttack { get; }
    public int RequestedStatusType { get; }
    public float RequestedStatusDuration { get; }
    public bool ClaimedBlocked { get; }
    public bool ClaimedBlockedByArmor { get; }
    public DateTimeOffset ReceivedAt { get; }
    public bool IsRejected => Volatile.Read(ref _rejected) != 0;

    public bool Reject()
    {
        if (Environment.CurrentManagedThreadId != _dispatchThreadId
            || Volatile.Read(ref _acceptingDecisions) == 0)
        {
            return false;
        }
        Volatile.Write(ref _rejected, 1);
        return true;
    }

    /// <summary>
    /// This works only on the dispatch thread while the request is still open. The wrong thread
    /// gives WrongThread, and a closed request gives Unavailable. Otherwise it reads the requested
    /// target and damage node through ServerWorld.
    /// </summary>
    public bool TryReadTargetDamageNode(
        out NpcDamageNodeSnapshot? snapshot,
        out NpcStateReadStatus status)
    {
        snapshot = null;
        if (Environment.CurrentManagedThreadId != _dispatchThreadId)
        {
            status = NpcStateReadStatus.WrongThread;
            return false;
        }
        if (Volatile.Read(ref _acceptingDecisions) == 0)
        {
            status = NpcStateReadStatus.Unavailable;
            return false;
        }
        return ServerWorld.TryReadNpcDamageNode(
            RequestedTargetNetworkId,
            RequestedDamageNodeId,
            out snapshot,
            out status);
    }

    internal void Close()
    {
        Volatile.Write(ref _acceptingDecisions, 0);
    }
}

/// <summary>
/// Direct result evidence for the target of one Vail hit request.
/// </summary>
public sealed class VailHitOutcome
{
    /// <summary>
    /// The sender and request fields are copied here, so the outcome keeps no reference to the
    /// closed request.
    /// </summary>
    internal VailHitOutcome(
        VailHitRequest request,
        VailHitOutcomeStatus status,
        float? healthBefore,
        float? healthAfter,
        bool? diedDuringCallback,
        int frame)
    {
        SourceSession = request.SourceSession;
        SourceConnectionId = request.SourceConnectionId;
        RegisteredSteamId = request.RegisteredSteamId;
        TargetNetworkId = request.RequestedTargetNetworkId;
        RequestedDamage = request.RequestedDamage;
        RequestedDamageNodeId = request.RequestedDamageNodeId;
        // This is read once at construction, when the decision is already closed.
        WasRejected = request.IsRejected;
        Status = status;
        HealthBefore = healthBefore;
        HealthAfter = healthAfter;
        // A drop from 100 to 75 gives 25. A rise from 75 to 110 is clamped to 0. If either value
        // is missing, HealthRemoved stays null.
        if (healthBefore.HasValue && healthAfter.HasValue)
            HealthRemoved = Math.Max(0f, healthBefore.Value - healthAfter.Value);
        DiedDuringCallback = diedDuringCallback;
        // Frame is Unity's Time.frameCount at the moment Complete runs, inside the finalizer.
        Frame = frame;
    }

    public ServerSession? SourceSession { get; }
    public uint? SourceConnectionId { get; }
    public ulong? RegisteredSteamId { get; }
    public ulong TargetNetworkId { get; }
    public float RequestedDamage { get; }
    public int RequestedDamageNodeId { get; }
    public bool WasRejected { get; }
    public VailHitOutcomeStatus Status { get; }
    public float? HealthBefore { get; }
    public float? HealthAfter { get; }
    public float? HealthRemoved { get; }
    /// <summary>True only for a before-to-after transition; already-dead requests remain null.</summary>
    public bool? DiedDuringCallback { get; }
    public int Frame { get; }
}
