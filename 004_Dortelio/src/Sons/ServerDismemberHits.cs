/*
 * Lets subscribers of Receiving veto each DismemberHitEvent that the server receives, before the
 * game's OnEvent handler for that event runs. InstallHarmonyPatches runs only once. It records the
 * installing thread as the owner thread and publishes each stage as an immutable
 * ServerDismemberHitState, both through State and under ServiceKey. For each hit, BeforeHit copies
 * the event into a DismemberHitRequest, runs the handlers in order and stops at the first
 * rejection. An exception or a call from the wrong thread rejects the hit. The request accepts
 * decisions only until BeforeHit's finally block closes it.
 */
using System;
using System.Numerics;
using System.Threading;
using HarmonyLib;
using Dortelio.Loader;
using Sons.Multiplayer;
using Steamworks;

namespace Dortelio.Sons;

/// <summary>
/// Server-side policy point for dismember melee hits.
/// </summary>
public static class ServerDismemberHits
{
    public const string ServiceKey = "solmerel.sons.serverDismemberHits";
    /// <summary>
    /// Interlocked.Exchange sets this from 0 to 1 on the first install call, so every later call
    /// returns at once, even when the first attempt was disabled or failed.
    /// </summary>
    private static int _installationAttempted;
    /// <summary>
    /// This is captured at install time. BeforeHit rejects any dispatch that arrives on a different
    /// thread.
    /// </summary>
    private static int _ownerThreadId;
    /// <summary>
    /// This latch ensures that only the first dispatch failure is logged.
    /// </summary>
    private static int _reportedDispatchFailure;

    /// <summary>
    /// Handlers run synchronously inside the prefix. Any handler can call Reject on the request to
    /// block the hit, and the remaining handlers are then skipped.
    /// </summary>
    public static event Action<DismemberHitRequest>? Receiving;

    public static ServerDismemberHitState State => Volatile.Read(ref _state);

    internal static void InstallHarmonyPatches(
        HarmonySupportSnapshot support,
        Action<string> addStartupWarning)
    {
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0) return;
        if (support is null || !support.SafeForHarmonyPatches)
        {
            var detail = support?.Detail ?? "Harmony support information is unavailable.";
            PublishState(DismemberHitHookStatus.Disabled, detail);
            addStartupWarning?.Invoke(
                "Server dismember-hit policy hook was not installed: " + detail);
            return;
        }

        // The owner thread is captured before patching, so the id is already set when the prefix
        // first runs.
        _ownerThreadId = Environment.CurrentManagedThreadId;
        PublishState(DismemberHitHookStatus.Installing, "Registering the dismember-hit hook.");
        try
        {
            // This looks up the exact OnEvent overload that takes a DismemberHitEvent. A null
            // result is turned into an exception so it takes the same Failed path as a patch
            // error.
            var method = AccessTools.Method(
                typeof(CoopServerCallbacks),
                nameof(CoopServerCallbacks.OnEvent),
                new[] { typeof(DismemberHitEvent) });
            if (method is null)
            {
                throw new MissingMethodException(
                    typeof(CoopServerCallbacks).FullName,
                    nameof(CoopServerCallbacks.OnEvent) + "(DismemberHitEvent)");
            }
            var harmony =
                new Harmony("com.solmerel.sotf.endnightloader.sons-server-dismember-hits");
            // VeryHigh priority and the before ordering place this prefix ahead of prefixes
            // registered under the sonssdk_harmony id.
            var prefix = new HarmonyMethod(typeof(ServerDismemberHits), nameof(BeforeHit))
            {
                priority = Priority.VeryHigh,
                before = new[] { "sonssdk_harmony" },
            };
            harmony.Patch(method, prefix, null, null, null, null);
        }
        catch (Exception error)
        {
            // The patch call may have partly applied before throwing, so the published detail
            // calls the state uncertain.
            PublishState(
                DismemberHitHookStatus.Failed,
                "Dismember-hit hook registration failed; native patch state is uncertain.");
            addStartupWarning?.Invoke("Server dismember-hit policy hook failed: " + error);
            return;
        }

        PublishState(
            DismemberHitHookStatus.Installed,
            "Dismember-hit hook registration succeeded. This is not evidence of a received or blocked request.");
    }

    /// <summary>
    /// Harmony prefix: returning false skips the game's OnEvent for this hit. __0 is the event
    /// argument, and __runOriginal is false when an earlier prefix has already skipped the
    /// original.
    /// </summary>
    private static bool BeforeHit(
        DismemberHitEvent __0,
        bool __runOriginal)
    {
        // An earlier prefix has already skipped the original, so that decision is kept and no
        // handlers run.
        if (!__runOriginal) return false;
        var receiving = Receiving;
        // With no subscribers, the hit passes through without a request being built.
        if (receiving is null) return true;
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
        {
            ReportDispatchFailure("The dismember-hit callback ran outside the loader's game thread.");
            return false;
        }
        DismemberHitRequest? request = null;
        try
        {
            // Clients pass the hit through unchanged. The finally block still runs, with request
            // still null.
            if (!BoltNetwork.isServer) return true;
            var raisedBy = __0.RaisedBy;
            var sourceConnectionId = raisedBy is null
                ? null
                : (uint?)raisedBy.ConnectionId;
            ulong? steamId = null;
            var registeredSteamId = default(CSteamID);
            // The Steam ID is set only when a connection exists, the client is registered and the
            // returned id is nonzero. A registered lookup that yields 0 still leaves steamId null.
            var hasSteamId = raisedBy is not null
                && GameServerManager.GetRegisteredClient(raisedBy, ref registeredSteamId);
            if (hasSteamId && registeredSteamId.m_SteamID != 0ul)
                steamId = registeredSteamId.m_SteamID;
            request = new DismemberHitRequest(
                __0,
                sourceConnectionId,
                steamId,
                ServerSessions.ResolveSource(raisedBy));
            // Receiving was copied into a local variable, so handlers subscribed during dispatch
            // are not called for this hit.
            foreach (var handler in Delegate.EnumerateInvocationList(receiving))
            {
                handler(request);
                if (request.IsRejected)
                {
                    return false;
                }
            }
            return true;
        }
        catch (Exception error)
        {
            // The hit fails closed: the request is marked rejected while it is still open and
            // still on the dispatch thread.
            request?.Reject();
            ReportDispatchFailure(
                "Reading dismember-hit context or running a policy handler failed (" +
                $"{error.GetType().FullName}).");
            return false;
        }
        finally
        {
            // After this point Reject returns false, so a handler that kept the request cannot
            // change the decision later.
            request?.Close();
        }
    }

    /// <summary>
    /// The state object is immutable. A new one replaces the old one, and the same object is
    /// registered as a service under ServiceKey.
    /// </summary>
    private static void PublishState(DismemberHitHookStatus status, string detail)
    {
        var state = new ServerDismemberHitState(status, detail);
        Volatile.Write(ref _state, state);
        Modding.SetService(ServiceKey, state);
    }

    private static void ReportDispatchFailure(string detail)
    {
        // Only the first failure is logged, and any exception from logging is swallowed.
        if (Interlocked.Exchange(ref _reportedDispatchFailure, 1) != 0) return;
        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Server dismember-hit policy rejected a request: " + detail +
                " Further dispatch failures will not be logged.");
        }
        catch (Exception)
        {
            // Diagnostics cannot alter the fail-closed policy decision.
        }
    }

    private static ServerDismemberHitState _state = new ServerDismemberHitState(
        DismemberHitHookStatus.NotAttempted,
        "The dismember-hit hook has not been installed.");
}

public sealed class ServerDismemberHitState
{
    internal ServerDismemberHitState(DismemberHitHookStatus status, string detail)
    {
        Status = status;
        Detail = detail;
    }

    public DismemberHitHookStatus Status { get; }
    public string Detail { get; }
}

/// <summary>
/// The event's values are copied once, at construction. Only Reject changes the request afterwards.
/// </summary>
public sealed class DismemberHitRequest
{
    private int _rejected;
    /// <summary>
    /// This is the thread that constructed the request, which is BeforeHit's thread. Reject
    /// compares against it.
    /// </summary>
    private readonly int _dispatchThreadId = Environment.CurrentManagedThreadId;
    /// <summary>
    /// The value is 1 while handlers may still decide. Close sets it to 0.
    /// </summary>
    private int _acceptingDecisions = 1;

    internal DismemberHitRequest(
        DismemberHitEvent source,
        uint? sourceConnectionId,
        ulong? registeredSteamId,
        ServerSession? sourceSession)
    {
        SourceConnectionId = sourceConnectionId;
        SourceSession = sourceSession;
        RegisteredSteamId = registeredSteamId;
        RequestedTargetNetworkId = source.GetTargetNetworkIdValue().PackedValue;
        RequestedDirection = (int)source.Direction;
        RequestedImpactType = (int)source.ImpactType;
        RequestedSubImpactType = (int)source.SubImpactType;
        RequestedImpactPosition = UnityValue.Vector3(source.ImpactPos);
        RequestedImpactDirection = UnityValue.Vector3(source.ImpactDir);
        RequestedDamage = source.Damage;
        RequestedPartId = source.PartId;
        RequestedPartPosition = UnityValue.Vector3(source.PartPosition);
        var rotation = source.PartRotation;
        // The Unity quaternion is copied into System.Numerics one component at a time.
        RequestedPartRotation = new Quaternion(rotation.x, rotation.y, rotation.z, rotation.w);
        ReceivedAt = DateTimeOffset.UtcNow;
    }

    public uint? SourceConnectionId { get; }
    public ServerSession? SourceSession { get; }
    public ulong? RegisteredSteamId { get; }
    public ulong RequestedTargetNetworkId { get; }
    public int RequestedDirection { get; }
    public int RequestedImpactType { get; }
    public int RequestedSubImpactType { get; }
    public Vector3 RequestedImpactPosition { get; }
    public Vector3 RequestedImpactDirection { get; }
    public float RequestedDamage { get; }
    public int RequestedPartId { get; }
    public Vector3 RequestedPartPosition { get; }
    public Quaternion RequestedPartRotation { get; }
    public DateTimeOffset ReceivedAt { get; }
    public bool IsRejected => Volatile.Read(ref _rejected) != 0;

    /// <summary>
    /// Reject returns false when called off the dispatch thread or after Close, and then changes
    /// nothing. Otherwise it sets the rejected flag and returns true, and repeated calls keep
    /// returning true.
    /// </summary>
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

    internal void Close()
    {
        Volatile.Write(ref _acceptingDecisions, 0);
    }
}
