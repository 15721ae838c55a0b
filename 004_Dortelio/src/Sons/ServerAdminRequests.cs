/*
 * Gives plugins a veto over admin commands that reach a running server through one Harmony prefix
 * on the AdminCommand overload of CoopServerCallbacks.OnEvent. Installation runs once, records the
 * owner thread, and publishes each state snapshot both in a field and as a Modding service under
 * ServiceKey. The prefix builds an AdminRequest carrying the source connection, registered Steam
 * id and session, then passes it to each Receiving handler in turn. It blocks the command when a
 * handler rejects it, when a handler throws, or when the callback arrives off the owner thread,
 * and closes the request afterward so later Reject calls do nothing.
 */
using System;
using System.Threading;
using Bolt;
using HarmonyLib;
using Dortelio.Loader;
using Steamworks;

namespace Dortelio.Sons;

/// <summary>
/// Notifies loaded plugins about admin commands received by a live server.
///
/// Any policy handler may reject a request; rejection is remembered by the request object and is
/// never a global kill switch.
/// </summary>
public static class ServerAdminRequests
{
    /// <summary>
    /// Key under which PublishState registers every state snapshot with Modding.SetService.
    /// </summary>
    public const string ServiceKey = "solmerel.sons.serverAdminRequests";
    private static ServerAdminRequestState _state = new(AdminRequestHookStatus.NotAttempted, "The admin-request hook has not been installed.");
    private static int _installationAttempted, _ownerThreadId, _reportedDispatchFailure;

    public static event Action<AdminRequest>? Receiving;
    public static ServerAdminRequestState State => Volatile.Read(ref _state);

    internal static void InstallHarmonyPatches(HarmonySupportSnapshot support, Action<string>? addStartupWarning)
    {
        // Later calls return without changing state or adding warnings.
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0) return;
        if (support is null || !support.SafeForHarmonyPatches)
        {
            var detail = support?.Detail ?? "Harmony support information is unavailable.";
            PublishState(AdminRequestHookStatus.Disabled, detail);
            addStartupWarning?.Invoke("Server admin-request policy hook was not installed: " + detail);
            return;
        }

        _ownerThreadId = Environment.CurrentManagedThreadId;
        PublishState(AdminRequestHookStatus.Installing, "Registering the admin-request hook.");
        try
        {
            var target = AccessTools.Method(typeof(CoopServerCallbacks), nameof(CoopServerCallbacks.OnEvent), new[] { typeof(AdminCommand) })
                ?? throw new MissingMethodException(typeof(CoopServerCallbacks).FullName, nameof(CoopServerCallbacks.OnEvent) + "(AdminCommand)");
            // Priority.First, together with the before ordering, puts this prefix ahead of other
            // prefixes, including those registered under the named Harmony id.
            var prefix = new HarmonyMethod(typeof(ServerAdminRequests), nameof(BeforeRequest))
            {
                priority = Priority.First,
                before = new[] { "sonssdk_harmony" },
            };
            new Harmony("com.solmerel.sotf.endnightloader.sons-server-admin-requests").Patch(target, prefix: prefix);
        }
        catch (Exception error)
        {
            // With a single Patch call, a failure leaves it unknown whether the prefix is active.
            PublishState(AdminRequestHookStatus.Failed, "Admin-request hook registration failed; native patch state is uncertain.");
            addStartupWarning?.Invoke("Server admin-request policy hook failed: " + error);
            return;
        }
        PublishState(AdminRequestHookStatus.Installed, "Admin-request hook registration succeeded. This is not evidence of a received or blocked request.");
    }

    private static bool BeforeRequest(AdminCommand __0, bool __runOriginal)
    {
        // If an earlier prefix already skipped the command, keep it skipped.
        if (!__runOriginal) return false;
        if (Receiving is not { } handlers) return true;
        // A callback on another thread blocks the command instead of running handlers there.
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
        {
            ReportDispatchFailure("The admin-request callback ran outside the loader's game thread.");
            return false;
        }

        AdminRequest? request = null;
        try
        {
            // Off a server, the command runs natively and no handler sees it.
            if (!BoltNetwork.isServer) return true;
            var connection = __0.RaisedBy;
            uint? sourceConnectionId = connection is null ? null : connection.ConnectionId;
            ulong? registeredSteamId = null;
            CSteamID steamClient = default;
            // A Steam id is recorded only when the connection is registered with a nonzero id.
            if (connection is not null && global::Sons.Multiplayer.GameServerManager.GetRegisteredClient(connection, ref steamClient) && steamClient.m_SteamID != 0)
                registeredSteamId = steamClient.m_SteamID;
            var source = ServerSessions.ResolveSource(connection);
            request = new AdminRequest(__0.Command, __0.Data, sourceConnectionId, registeredSteamId, source);
            foreach (Action<AdminRequest> handler in handlers.GetInvocationList())
            {
                handler(request);
                // The first rejection stops the remaining handlers and skips the native command.
                if (request.IsRejected) return false;
            }
            return true;
        }
        catch (Exception error)
        {
            // Any exception rejects the request and blocks the command.
            request?.Reject();
            ReportDispatchFailure("Reading admin-request context or running a policy handler failed (" + error.GetType().FullName + ").");
            return false;
        }
        finally { request?.Close(); }
    }

    private static void PublishState(AdminRequestHookStatus status, string detail)
    {
        var snapshot = new ServerAdminRequestState(status, detail);
        Volatile.Write(ref _state, snapshot);
        Modding.SetService(ServiceKey, snapshot);
    }

    private static void ReportDispatchFailure(string detail)
    {
        // Only the first dispatch failure is logged; exceptions from logging are swallowed.
        if (Interlocked.Exchange(ref _reportedDispatchFailure, 1) != 0) return;
        try { RuntimeEntryPoint.LogSource?.LogWarning("Server admin-request policy rejected a request: " + detail + " Further dispatch failures will not be logged."); }
        catch (Exception) { }
    }
}

public sealed class ServerAdminRequestState
{
    internal ServerAdminRequestState(AdminRequestHookStatus status, string detail) { Status = status; Detail = detail; }
    public AdminRequestHookStatus Status { get; }
    public string Detail { get; }
}

public sealed class AdminRequest
{
    private readonly int _dispatchThreadId = Environment.CurrentManagedThreadId;
    private bool _rejected, _acceptingDecisions = true;

    internal AdminRequest(string command, string data, uint? sourceConnectionId, ulong? registeredSteamId, ServerSession? sourceSession)
    {
        Command = command;
        Data = data;
        SourceConnectionId = sourceConnectionId;
        RegisteredSteamId = registeredSteamId;
        SourceSession = sourceSession;
        ReceivedAt = DateTimeOffset.UtcNow;
    }

    public string Command { get; }
    public string Data { get; }
    public uint? SourceConnectionId { get; }
    public ulong? RegisteredSteamId { get; }
    public ServerSession? SourceSession { get; }
    public DateTimeOffset ReceivedAt { get; }
    public bool IsRejected => Volatile.Read(ref _rejected);

    public bool Reject()
    {
        // Reject works only on the dispatch thread before Close. It returns true when the
        // rejection is recorded, and repeated calls return true again.
        if (Environment.CurrentManagedThreadId != _dispatchThreadId || !_acceptingDecisions) return false;
        Volatile.Write(ref _rejected, true);
        return true;
    }

    /// <summary>
    /// Closing stops new decisions but keeps any rejection already recorded.
    /// </summary>
    internal void Close() => _acceptingDecisions = false;
}
