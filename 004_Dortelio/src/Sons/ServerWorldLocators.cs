/*
 * Gives policy code a say over world-locator state messages on the server and lets it request
 * locator state changes. WorldLocatorRequest copies one incoming WorldObjectLocatorState event
 * into plain values, keeping the raw number it carries beside a mapped WorldLocatorState.
 * ServerWorldLocators registers the DispatchRoute.WorldLocators route with ServerDispatchGate
 * instead of patching a method, and RouteDispatch returns Forward or Reject for each event after
 * running the Receiving subscribers. RequestState sends a server-only state change for a locator
 * that WorldLocatorReads has already observed. Both paths require the thread that performed
 * installation.
 */
using Bolt;
using Endnight.Types;
using Dortelio.Loader;
using Sons.Save;
using System;
using global::Sons.TerrainDetail;

namespace Dortelio.Sons;

/// <summary>
/// Describes one candidate change before native code applies it.
/// </summary>
public sealed class WorldLocatorRequest
{
    private bool _rejected;
    /// <summary>
    /// Captured by the field initializer, so it is the thread that built the request; Reject
    /// refuses calls from any other thread.
    /// </summary>
    private readonly int _dispatchThreadId = System.Environment.CurrentManagedThreadId;
    private bool _acceptingDecisions = true;

    internal WorldLocatorRequest(
        WorldObjectLocatorState source,
        uint? sourceConnectionId,
        ulong? registeredSteamId,
        ServerSession sourceSession)
    {
        // Both ids come from the same eleven guid fields, so requests whose raw ids differ only in
        // the final four byte fields share one LocatorId.
        var id = source.Guid;
        RawLocatorId = new Guid(
            id._a, id._b, id._c,
            id._d, id._e, id._f, id._g, id._h,
            id._i, id._j, id._k);

        LocatorId = new Guid(
            id._a, id._b, id._c,
            id._d, id._e, id._f, id._g,
            0, 0, 0, 0);
        RequestedState = source.State;
        // RequestedState keeps the sent number, while only -1 through 4 map here. A state of 2
        // becomes Damaged; a state of 7 leaves KnownRequestedState null with RequestedState still
        // 7.
        KnownRequestedState = RequestedState switch
        {
            -1 => WorldLocatorState.None,
            0 => WorldLocatorState.Default,
            1 => WorldLocatorState.Cleared,
            2 => WorldLocatorState.Damaged,
            3 => WorldLocatorState.Destroyed,
            4 => WorldLocatorState.Burning,
            _ => null
        };
        RoutingTargets = (int)source.Targets;
        SourceConnectionId = sourceConnectionId;
        RegisteredSteamId = registeredSteamId;
        SourceSession = sourceSession;
        ReceivedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// The locator guid with all of its bytes.
    /// </summary>
    public Guid RawLocatorId { get; }

    /// <summary>
    /// The locator guid with its last four bytes cleared.
    /// </summary>
    public Guid LocatorId { get; }

    /// <summary>
    /// Raw numeric state as sent.
    /// </summary>
    public int RequestedState { get; }
    public WorldLocatorState? KnownRequestedState { get; }

    /// <summary>
    /// Raw Bolt routing targets.
    /// </summary>
    public int RoutingTargets { get; }
    public uint? SourceConnectionId { get; }
    public ulong? RegisteredSteamId { get; }
    public ServerSession SourceSession { get; }
    public DateTimeOffset ReceivedAt { get; }
    public bool IsRejected => System.Threading.Volatile.Read(ref _rejected);

    /// <summary>
    /// Marks this message to be rejected instead of forwarded.
    /// </summary>
    public bool Reject()
    {
        // A call after Close or from another thread returns false and leaves the flag untouched.
        if (System.Environment.CurrentManagedThreadId != _dispatchThreadId || !_acceptingDecisions)
        {
            return false;
        }

        System.Threading.Volatile.Write(ref _rejected, true);
        return true;
    }

    internal void Close()
    {
        // Nothing sets the flag back, so after dispatch Reject always returns false.
        _acceptingDecisions = false;
    }
}

/// <summary>
/// Installation state of the world-locator routing hook.
/// </summary>
public sealed class ServerWorldLocatorState
{
    internal ServerWorldLocatorState(WorldLocatorHookStatus status, string detail)
    {
        Status = status;
        Detail = detail;
    }

    public WorldLocatorHookStatus Status { get; }
    public string Detail { get; }
}

/// <summary>
/// Publishes the route gate and game-thread request primitive for world locators.
/// </summary>
public static class ServerWorldLocators
{
    public const string ServiceKey = "solmerel.sons.serverWorldLocators";

    public static event Action<WorldLocatorRequest> Receiving;

    public static ServerWorldLocatorState State => System.Threading.Volatile.Read(ref _state);

    internal static void InstallHarmonyPatches(
        HarmonySupportSnapshot support,
        Action<string> addStartupWarning)
    {
        // Only the first call gets past the exchange; later calls return without touching State,
        // even when the first ended Disabled or Failed.
        if (System.Threading.Interlocked.Exchange(ref _installationAttempted, 1) != 0)
        {
            return;
        }

        if (support == null || !support.SafeForHarmonyPatches)
        {
            var detail = support?.Detail ?? "Harmony support information is unavailable.";
            PublishState(WorldLocatorHookStatus.Disabled, detail);
            addStartupWarning?.Invoke("Server world-locator policy hook was not installed: " + detail);
            return;
        }

        // The owner thread is recorded before registration; RouteDispatch and RequestState both
        // compare against it.
        _ownerThreadId = System.Environment.CurrentManagedThreadId;
        PublishState(WorldLocatorHookStatus.Installing, "Registering the world-locator routing hook.");
        try
        {
            // Interception here rides on the gate's route rather than a Harmony patch, so
            // Installed only means this call did not throw.
            ServerDispatchGate.Register(DispatchRoute.WorldLocators);
        }
        catch (Exception error)
        {
            PublishState(WorldLocatorHookStatus.Failed, "World-locator hook registration failed; native patch state is uncertain.");
            addStartupWarning?.Invoke("Server world-locator policy hook failed: " + error);
            return;
        }

        PublishState(WorldLocatorHookStatus.Installed, "World-locator hook registration succeeded. This is not evidence of a received or blocked message.");
    }

    internal static DispatchVerdict RouteDispatch(Event source)
    {
        // Without subscribers every event is forwarded before it is even cast.
        var handlers = Receiving;
        if (handlers == null)
        {
            return DispatchVerdict.Forward;
        }

        // TryCast yields null for events that are not WorldObjectLocatorState, and those pass
        // through as Forward.
        if (!(source.TryCast<WorldObjectLocatorState>() is { } locator))
        {
            return DispatchVerdict.Forward;
        }

        WorldLocatorRequest request = null;
        try
        {
            if (!BoltNetwork.isServer)
            {
                return DispatchVerdict.Forward;
            }

            // The thread check comes after the server check, so a wrong-thread call is rejected
            // only on a running server, and it returns before any request exists.
            if (System.Environment.CurrentManagedThreadId != _ownerThreadId)
            {
                ReportDispatchFailure("The world-locator dispatch ran outside the loader's game thread.");
                return DispatchVerdict.Reject;
            }

            var connection = locator.RaisedBy;
            var connectionId = connection != null ? (uint?)connection.ConnectionId : null;
            ulong? registeredSteamId = null;
            Steamworks.CSteamID steamId = default;
            // A lookup that fails or yields a zero Steam ID leaves registeredSteamId null.
            if (connection != null
                && global::Sons.Multiplayer.GameServerManager.GetRegisteredClient(connection, ref steamId)
                && steamId.m_SteamID != 0)
            {
                registeredSteamId = steamId.m_SteamID;
            }
            request = new WorldLocatorRequest(
                locator,
                connectionId,
                registeredSteamId,
                ServerSessions.ResolveSource(connection));
            // Handlers run one at a time so a rejection stops the loop: if the first of two
            // handlers rejects, the second never sees the message.
            foreach (var handler in Delegate.EnumerateInvocationList(handlers))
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
            // Any exception rejects the message, and the request is also marked rejected so its
            // state matches the verdict.
            request?.Reject();
            ReportDispatchFailure("Reading world-locator context or running a policy handler failed (" + error.GetType().FullName + ").");
            return DispatchVerdict.Reject;
        }
        finally
        {
            // Runs on every return path, so a handler that kept the request gets false from Reject
            // afterwards.
            request?.Close();
        }
    }

    /// <summary>
    /// Shares the dispatch-failure flag, so whichever dispatch or release failure happens first is
    /// the only one logged.
    /// </summary>
    internal static void ReportReleaseFailure(Exception error)
    {
        ReportDispatchFailure("Releasing rejected world-locator storage failed (" + error.GetType().FullName + ").");
    }

    private static void PublishState(WorldLocatorHookStatus status, string detail)
    {
        var next = new ServerWorldLocatorState(status, detail);
        System.Threading.Volatile.Write(ref _state, next);
        // State and the Modding service receive the same object, in that order.
        Modding.SetService(ServiceKey, next);
    }

    private static void ReportDispatchFailure(string detail)
    {
        if (System.Threading.Interlocked.Exchange(ref _reportedDispatchFailure, 1) != 0)
        {
            return;
        }

        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Server world-locator policy rejected a message: " + detail + " Further dispatch failures will not be logged.");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Requests a server-side state change for a locator that has already been observed.
    /// </summary>
    public static WorldLocatorChangeStatus RequestState(Guid locatorId, WorldLocatorState newState)
    {
        // The checks run one after another and each returns its own status, so the caller can tell
        // why nothing was sent.
        if (State.Status != WorldLocatorHookStatus.Installed)
        {
            return WorldLocatorChangeStatus.Unavailable;
        }

        if (System.Environment.CurrentManagedThreadId != _ownerThreadId)
        {
            return WorldLocatorChangeStatus.WrongThread;
        }

        // Refuses values with no named member, such as a number cast to WorldLocatorState outside
        // the enum.
        if (!Enum.IsDefined(newState))
        {
            return WorldLocatorChangeStatus.InvalidState;
        }

        var mayHaveQueued = false;
        try
        {
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
            {
                return WorldLocatorChangeStatus.NotServer;
            }

            // The save manager must be found, be non-null, not be WasCollected, pass Unity's
            // object test and not be loading; any failure gives NotReady.
            if (!SingletonBehaviour<SaveGameManager>.TryGetInstance(out var manager)
                || manager == null
                || manager.WasCollected
                || !manager
                || manager._loadingInProgress)
            {
                return WorldLocatorChangeStatus.NotReady;
            }

            // TryRead supplies the wire id that the network call needs. The locator must also have
            // at least one observation, so ids never seen by WorldLocatorReads are refused.
            if (!WorldLocatorReads.TryRead(
                    locatorId,
                    out var snapshot,
                    out _,
                    out var wireId))
            {
                return WorldLocatorChangeStatus.ReadUnavailable;
            }

            if (!snapshot.HasAnyObservation)
            {
                return WorldLocatorChangeStatus.LocatorNotObserved;
            }

            // Set just before the send, so an exception from SetStateNetwork reports SendUncertain
            // while an exception from any earlier step reports Failed.
            mayHaveQueued = true;
            // The change is addressed to the server only and carries the wire id from TryRead
            // rather than locatorId.
            WorldObjectLocator.SetStateNetwork((int)newState, wireId, GlobalTargets.OnlyServer);
            return WorldLocatorChangeStatus.Queued;
        }
        catch (Exception error)
        {
            ReportRequestFailure(error);
            return mayHaveQueued
                ? WorldLocatorChangeStatus.SendUncertain
                : WorldLocatorChangeStatus.Failed;
        }
    }

    private static void ReportRequestFailure(Exception error)
    {
        // Request failures have their own once-only flag, separate from dispatch failures.
        if (System.Threading.Interlocked.Exchange(ref _reportedRequestFailure, 1) != 0)
        {
            return;
        }

        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "World-locator state request failed (" + error.GetType().FullName
                + "). Further request failures will not be logged.");
        }
        catch (Exception)
        {
        }
    }

    private static ServerWorldLocatorState _state = new(
        WorldLocatorHookStatus.NotAttempted,
        "The world-locator routing hook has not been installed.");

    private static int _installationAttempted;
    private static int _ownerThreadId;
    private static int _reportedDispatchFailure;
    private static int _reportedRequestFailure;
}
