/*
 * Gives server mods a veto over Sleep events that clients raise. InstallHarmonyPatches runs once,
 * records the installing thread as the owner thread, registers the sleep dispatch route and
 * publishes each status step through State and the mod service registry. RouteDispatch wraps each
 * incoming Sleep event in a SleepRequest and runs the Receiving handlers in order. It returns
 * Reject as soon as one handler rejects, the call is off the owner thread, or anything throws.
 * Otherwise it returns Forward.
 */
using System;
using System.Threading;
using Bolt;
using Dortelio.Loader;
using Sons.Multiplayer;

namespace Dortelio.Sons
{
    public static class ServerSleep
    {
        /// <summary>
        /// Key under which PublishState stores each new ServerSleepState through
        /// Modding.SetService.
        /// </summary>
        public const string ServiceKey = "solmerel.sons.serverSleep";

        /// <summary>
        /// Set to 1 by the first install call. Later calls return at once, even when the first
        /// attempt failed.
        /// </summary>
        private static int _installationAttempted;
        /// <summary>
        /// Thread recorded at installation. RouteDispatch rejects events that arrive on any other
        /// thread.
        /// </summary>
        private static int _ownerThreadId;
        private static ServerSleepState _state = new ServerSleepState(
            SleepHookStatus.NotAttempted, "The sleep policy hook has not been installed.");
        /// <summary>
        /// Once set to 1, no further dispatch or release failures are logged.
        /// </summary>
        private static int _reportedDispatchFailure;

        /// <summary>
        /// Called in subscription order. Any handler can veto the event by calling Reject on the
        /// request.
        /// </summary>
        public static event Action<SleepRequest>? Receiving;

        public static ServerSleepState State => Volatile.Read(ref _state);

        /// <summary>
        /// Without usable Harmony support this publishes Disabled and adds a warning. Otherwise it
        /// moves through Installing to Installed, or to Failed if registration throws.
        /// </summary>
        internal static void InstallHarmonyPatches(
            HarmonySupportSnapshot? support, Action<string>? addStartupWarning)
        {
            if (Interlocked.Exchange(ref _installationAttempted, 1) != 0)
            {
                return;
            }

            if (support is null || !support.SafeForHarmonyPatches)
            {
                var detail = support?.Detail ?? "Harmony support information is unavailable.";
                PublishState(SleepHookStatus.Disabled, detail);
                addStartupWarning?.Invoke("Server sleep policy hook was not installed: " + detail);
                return;
            }

            Volatile.Write(ref _ownerThreadId, Environment.CurrentManagedThreadId);
            PublishState(SleepHookStatus.Installing, "Registering the sleep routing hook.");

            try
            {
                ServerDispatchGate.Register(DispatchRoute.Sleep);
            }
            catch (Exception error)
            {
                PublishState(SleepHookStatus.Failed,
                    "Sleep hook registration failed; native patch state is uncertain.");
                addStartupWarning?.Invoke("Server sleep policy hook failed: " + error);
                return;
            }

            PublishState(SleepHookStatus.Installed,
                "Sleep hook registration succeeded. Live sleep and policy handling remain unverified.");
        }

        /// <summary>
        /// Forwards untouched when nobody subscribes, the event is not a Sleep, or this is not the
        /// server. Handlers run from the delegate captured on entry, and the first handler that
        /// leaves the request rejected ends the loop with Reject.
        /// </summary>
        internal static DispatchVerdict RouteDispatch(Event source)
        {
            var handler = Receiving;
            if (handler is null)
            {
                return DispatchVerdict.Forward;
            }

            var sleeping = source.TryCast<Sleep>();
            if (sleeping is null)
            {
                return DispatchVerdict.Forward;
            }

            SleepRequest? request = null;
            try
            {
                if (!BoltNetwork.isServer)
                {
                    return DispatchVerdict.Forward;
                }

                if (Environment.CurrentManagedThreadId != Volatile.Read(ref _ownerThreadId))
                {
                    ReportDispatchFailure("The sleep callback ran outside the loader's game thread.");
                    return DispatchVerdict.Reject;
                }

                var raisedBy = sleeping.RaisedBy;
                var sourceConnectionId = raisedBy?.ConnectionId;
                // Stays null unless the raiser is a registered client with a nonzero Steam ID.
                ulong? registeredSteamId = null;
                var steamId = default(Steamworks.CSteamID);
                if (raisedBy is not null && GameServerManager.GetRegisteredClient(raisedBy, ref steamId) &&
                    steamId.m_SteamID != 0)
                {
                    registeredSteamId = steamId.m_SteamID;
                }

                request = new SleepRequest(
                    sleeping, sourceConnectionId, registeredSteamId, ServerSessions.ResolveSource(raisedBy));

                foreach (var callback in Delegate.EnumerateInvocationList(handler))
                {
                    callback(request);
                    if (request.IsRejected)
                    {
                        return DispatchVerdict.Reject;
                    }
                }

                return DispatchVerdict.Forward;
            }
            catch (Exception error)
            {
                // Marks the request rejected so that a handler still holding it agrees with the
                // Reject verdict returned below.
                request?.Reject();
                ReportDispatchFailure(
                    "Reading sleep context or running a policy handler failed (" + error.GetType().FullName + ").");
                return DispatchVerdict.Reject;
            }
            finally
            {
                // Runs on every exit path, so later Reject calls return false and cannot change
                // the verdict.
                request?.Close();
            }
        }

        /// <summary>
        /// Shares the dispatch-failure latch, so only the first failure of either kind is logged.
        /// </summary>
        internal static void ReportReleaseFailure(Exception error)
        {
            ReportDispatchFailure("Releasing rejected sleep storage failed (" + error.GetType().FullName + ").");
        }

        private static void PublishState(SleepHookStatus status, string detail)
        {
            var state = new ServerSleepState(status, detail);
            Volatile.Write(ref _state, state);
            Modding.SetService(ServiceKey, state);
        }

        /// <summary>
        /// Logs at most once. The latch is set even when LogSource is null, and logging exceptions
        /// are swallowed so dispatch never throws from here.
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
                    "Server sleep policy rejected an event: " + detail + " Further dispatch failures will not be logged.");
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Immutable pair of hook status and readable detail, replaced as a whole by PublishState.
    /// </summary>
    public sealed class ServerSleepState
    {
        internal ServerSleepState(SleepHookStatus status, string detail)
        {
            Status = status;
            Detail = detail;
        }

        public SleepHookStatus Status { get; }

        public string Detail { get; }
    }

    /// <summary>
    /// Values from one incoming Sleep event are copied in the constructor for handlers to read.
    /// Reject takes effect only on the dispatching thread and only until Close runs.
    /// </summary>
    public sealed class SleepRequest
    {
        private bool _rejected;
        /// <summary>
        /// Captured at construction, which RouteDispatch performs on the owner thread.
        /// </summary>
        private readonly int _dispatchThreadId = Environment.CurrentManagedThreadId;
        private bool _acceptingDecisions = true;

        internal SleepRequest(
            Sleep source, uint? sourceConnectionId, ulong? registeredSteamId, ServerSession? sourceSession)
        {
            SourceConnectionId = sourceConnectionId;
            SourceSession = sourceSession;
            RegisteredSteamId = registeredSteamId;
            RoutingTargets = source.Targets;
            var sourceEntity = source.TargetEntity;
            RoutedEntityNetworkId = sourceEntity != null
                ? sourceEntity.NetworkId.PackedValue
                : null;
            var sourceTargetConnection = source.TargetConnection;
            RoutedConnectionId = sourceTargetConnection != null
                ? sourceTargetConnection.ConnectionId
                : null;
            // Copied from the event's Aborted flag, so handlers can tell whether the event reports
            // an aborted sleep.
            Aborted = source.Aborted;
            ReceivedAt = DateTimeOffset.UtcNow;
        }

        public uint? SourceConnectionId { get; }

        public ServerSession? SourceSession { get; }

        public ulong? RegisteredSteamId { get; }

        public int RoutingTargets { get; }

        public ulong? RoutedEntityNetworkId { get; }

        public uint? RoutedConnectionId { get; }

        public bool Aborted { get; }

        public DateTimeOffset ReceivedAt { get; }

        public bool IsRejected => Volatile.Read(ref _rejected);

        /// <summary>
        /// Returns false, and changes nothing, when called from another thread or after dispatch
        /// has closed the request.
        /// </summary>
        public bool Reject()
        {
            if (Environment.CurrentManagedThreadId != _dispatchThreadId || !_acceptingDecisions)
            {
                return false;
            }

            Volatile.Write(ref _rejected, true);
            return true;
        }

        internal void Close() => _acceptingDecisions = false;
    }
}
