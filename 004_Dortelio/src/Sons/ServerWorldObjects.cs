/*
 * Gives policy code a veto over storage-container opens and breakable-object breaks that clients
 * report to the server. InstallHarmonyPatches records the owner thread and installs two prefixes
 * on CoopServerCallbacks.OnEvent overloads, one per event type, each tracked under its own
 * operation. BeforeOpen and BeforeBreak forward to BeforeRequest, which uses ReadRequest to turn
 * the event into a WorldObjectRequest and runs the Receiving subscribers, skipping the original
 * once one rejects. ServerWorldObjectState keeps both hook statuses in one immutable object that
 * PublishState rebuilds on each change.
 */
using Bolt;
using Dortelio.Loader;
using System;

namespace Dortelio.Sons;

/// <summary>
/// Describes one candidate world-object change before native code applies it.
/// </summary>
public sealed class WorldObjectRequest
{
    /// <summary>
    /// Set only through Reject and read through IsRejected with volatile access; it is never
    /// cleared.
    /// </summary>
    private bool _rejected;
    // Bolt callbacks run on the Unity thread. A handler that retains this object and calls from another
    // thread gets a negative result rather than locking or mutating game state from the wrong owner.
    private readonly int _dispatchThreadId = System.Environment.CurrentManagedThreadId;
    /// <summary>
    /// Cleared by Close; after that, Reject returns false even on the dispatch thread.
    /// </summary>
    private bool _acceptingDecisions = true;

    internal WorldObjectRequest(
        WorldObjectOperation operation,
        ulong requestedTargetNetworkId,
        int? requestedContentsSeed,
        uint? sourceConnectionId,
        ulong? registeredSteamId,
        ServerSession sourceSession)
    {
        Operation = operation;
        RequestedTargetNetworkId = requestedTargetNetworkId;
        RequestedContentsSeed = requestedContentsSeed;
        SourceConnectionId = sourceConnectionId;
        RegisteredSteamId = registeredSteamId;
        SourceSession = sourceSession;
        // Set at construction, which BeforeRequest performs before any handler runs.
        ReceivedAt = DateTimeOffset.UtcNow;
    }

    public WorldObjectOperation Operation { get; }
    public ulong RequestedTargetNetworkId { get; }

    /// <summary>
    /// The contents seed sent with a container open; absent for object breaks.
    /// </summary>
    public int? RequestedContentsSeed { get; }
    public uint? SourceConnectionId { get; }
    public ulong? RegisteredSteamId { get; }
    public ServerSession SourceSession { get; }
    public DateTimeOffset ReceivedAt { get; }
    public bool IsRejected => System.Threading.Volatile.Read(ref _rejected);

    /// <summary>
    /// Suppresses the original Bolt event.
    /// </summary>
    public bool Reject()
    {
        // A refused call returns false and leaves IsRejected unchanged; a repeated accepted call
        // writes true again and returns true.
        if (System.Environment.CurrentManagedThreadId != _dispatchThreadId || !_acceptingDecisions)
        {
            return false;
        }

        System.Threading.Volatile.Write(ref _rejected, true);
        return true;
    }

    internal void Close()
    {
        _acceptingDecisions = false;
    }
}

/// <summary>
/// Installation state of the container-open and object-break hooks.
/// </summary>
public sealed class ServerWorldObjectState
{
    internal ServerWorldObjectState(
        WorldObjectHookStatus openStatus,
        string openDetail,
        WorldObjectHookStatus breakStatus,
        string breakDetail)
    {
        OpenStatus = openStatus;
        OpenDetail = openDetail;
        BreakStatus = breakStatus;
        BreakDetail = breakDetail;
    }

    public WorldObjectHookStatus OpenStatus { get; }
    public string OpenDetail { get; }
    public WorldObjectHookStatus BreakStatus { get; }
    public string BreakDetail { get; }
}

/// <summary>
/// Publishes policy ingress for storage-container opens and breakable-object breaks.
/// Each handler receives the native Bolt event before the original native method body.
/// </summary>
public static class ServerWorldObjects
{
    public const string ServiceKey = "solmerel.sons.serverWorldObjects";

    public static event Action<WorldObjectRequest> Receiving;

    public static ServerWorldObjectState State => System.Threading.Volatile.Read(ref _state);

    internal static void InstallHarmonyPatches(HarmonySupportSnapshot support, Action<string> addStartupWarning)
    {
        // Only the first call proceeds, and both hooks share this one attempt, so no later call
        // retries either of them.
        if (System.Threading.Interlocked.Exchange(ref _installationAttempted, 1) != 0)
        {
            return;
        }

        if (support == null || !support.SafeForHarmonyPatches)
        {
            var detail = support?.Detail ?? "Harmony support information is unavailable.";
            // With unusable Harmony support, both operations are marked Disabled with the same
            // detail.
            PublishState(WorldObjectOperation.OpenContainer, WorldObjectHookStatus.Disabled, detail);
            PublishState(WorldObjectOperation.BreakObject, WorldObjectHookStatus.Disabled, detail);
            addStartupWarning?.Invoke("Server world-object policy hooks were not installed: " + detail);
            return;
        }

        _ownerThreadId = System.Environment.CurrentManagedThreadId;
        // The two installs are independent: a failure in the open hook is caught inside
        // InstallHook, so the break hook is still attempted.
        InstallHook(WorldObjectOperation.OpenContainer, typeof(StorageContainerOpened), "BeforeOpen", addStartupWarning);
        InstallHook(WorldObjectOperation.BreakObject, typeof(BreakableObjectBroken), "BeforeBreak", addStartupWarning);
    }

    private static void InstallHook(
        WorldObjectOperation operation,
        Type eventType,
        string prefixName,
        Action<string> addStartupWarning)
    {
        // Only the status for this operation changes; the other hook's status is kept as
        // published.
        PublishState(operation, WorldObjectHookStatus.Installing, "Registering the world-object hook.");
        try
        {
            var target = HarmonyLib.AccessTools.Method(
                typeof(CoopServerCallbacks),
                "OnEvent",
                new[] { eventType });
            if (target == null)
            {
                throw new System.MissingMethodException(
                    typeof(CoopServerCallbacks).FullName,
                    "OnEvent(" + eventType.Name + ")");
            }

            var prefix = new HarmonyLib.HarmonyMethod(typeof(ServerWorldObjects), prefixName)
            {
                priority = 800,
                before = new[] { "sonssdk_harmony" }
            };
            // Both hooks are patched under the same Harmony id.
            new HarmonyLib.Harmony("com.solmerel.sotf.endnightloader.sons-server-world-objects")
                .Patch(target, prefix: prefix);
        }
        catch (Exception error)
        {
            PublishState(operation, WorldObjectHookStatus.Failed, "World-object hook registration failed; native patch state is uncertain.");
            addStartupWarning?.Invoke("Server world-object " + operation + " policy hook failed: " + error);
            return;
        }

        PublishState(operation, WorldObjectHookStatus.Installed, "World-object hook registration succeeded. This is not evidence of a received or blocked request.");
    }

    private static bool BeforeOpen(StorageContainerOpened __0, bool __runOriginal)
    {
        // The && short-circuits, so when an earlier prefix has already skipped the original, no
        // handler runs and the original stays skipped.
        return __runOriginal && BeforeRequest(__0);
    }

    private static bool BeforeBreak(BreakableObjectBroken __0, bool __runOriginal)
    {
        return __runOriginal && BeforeRequest(__0);
    }

    private static bool BeforeRequest(Event source)
    {
        // A local copy fixes the subscriber list for this call. With no subscribers, the event
        // runs normally before any thread check.
        var handlers = Receiving;
        if (handlers == null)
        {
            return true;
        }

        // A callback on another thread skips the original and is logged once, without building a
        // request.
        if (System.Environment.CurrentManagedThreadId != _ownerThreadId)
        {
            ReportDispatchFailure("The world-object callback ran outside the loader's game thread.");
            return false;
        }

        WorldObjectRequest request = null;

        try
        {
            if (!BoltNetwork.isServer)
            {
                return true;
            }

            var connection = source.RaisedBy;
            var connectionId = connection != null ? (uint?)connection.ConnectionId : null;
            ulong? registeredSteamId = null;
            Steamworks.CSteamID steamId = default;
            // A missing connection, a failed lookup or a zero Steam ID all leave registeredSteamId
            // null.
            if (connection != null
                && global::Sons.Multiplayer.GameServerManager.GetRegisteredClient(connection, ref steamId)
                && steamId.m_SteamID != 0)
            {
                registeredSteamId = steamId.m_SteamID;
            }
            request = ReadRequest(source, connectionId, registeredSteamId,
                ServerSessions.ResolveSource(connection));

            // Subscribers are called one by one in subscription order. The first rejection returns
            // false, so later subscribers never see that request.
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
        catch (Exception error)
        {
            // Errors from reading the event or from a handler block the event, and the request,
            // when it was built, is also marked rejected.
            request?.Reject();
            ReportDispatchFailure("Reading world-object context or running a policy handler failed (" + error.GetType().FullName + ").");
            return false;
        }
        finally
        {
            // Runs on every exit, so a request a handler kept can no longer be rejected
            // afterwards.
            request?.Close();
        }
    }

    private static WorldObjectRequest ReadRequest(
        Event eventArgs,
        uint? connectionId,
        ulong? registeredSteamId,
        ServerSession sourceSession)
    {
        // Only an open carries a contents seed; every other event is treated as a break.
        if (eventArgs is StorageContainerOpened opened)
        {
            return new WorldObjectRequest(
                WorldObjectOperation.OpenContainer,
                opened.GetContainerEntityNetworkIdValue().PackedValue,
                opened.ContentsSeed,
                connectionId,
                registeredSteamId,
                sourceSession);
        }

        // The cast throws for any other event type; BeforeRequest catches that and blocks the
        // event.
        var broken = (BreakableObjectBroken)eventArgs;
        return new WorldObjectRequest(
            WorldObjectOperation.BreakObject,
            broken.GetEntityNetworkIdValue().PackedValue,
            null,
            connectionId,
            registeredSteamId,
            sourceSession);
    }

    private static void PublishState(WorldObjectOperation operation, WorldObjectHookStatus status, string detail)
    {
        // Rebuilds the whole state from the current one. If Open is Installed and Break becomes
        // Failed, the new object holds Installed with the open detail and Failed with the new
        // break detail.
        var state = State;
        var next = operation == WorldObjectOperation.OpenContainer
            ? new ServerWorldObjectState(status, detail, state.BreakStatus, state.BreakDetail)
            : new ServerWorldObjectState(state.OpenStatus, state.OpenDetail, status, detail);
        System.Threading.Volatile.Write(ref _state, next);
        Modding.SetService(ServiceKey, next);
    }

    private static void ReportDispatchFailure(string detail)
    {
        // Only the first dispatch failure is written to the log, and errors from the logger are
        // swallowed.
        if (System.Threading.Interlocked.Exchange(ref _reportedDispatchFailure, 1) != 0)
        {
            return;
        }

        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Server world-object policy rejected a request: " + detail + " Further dispatch failures will not be logged.");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Both hooks start as NotAttempted until InstallHarmonyPatches runs.
    /// </summary>
    private static ServerWorldObjectState _state = new(
        WorldObjectHookStatus.NotAttempted,
        "The container-open hook has not been installed.",
        WorldObjectHookStatus.NotAttempted,
        "The object-break hook has not been installed.");

    private static int _installationAttempted;
    private static int _ownerThreadId;
    private static int _reportedDispatchFailure;
}
