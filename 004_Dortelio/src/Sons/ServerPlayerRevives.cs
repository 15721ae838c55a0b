/*
 * Lets a server mod send a revive to a dying player and veto revive events that clients raise.
 * QueueRevive builds a PlayerHealed event aimed at the recipient's own player entity. It rechecks
 * the session, the entity and the dying flag just before sending. InstallHarmonyPatches runs once,
 * records the calling thread as the owner thread, registers the revive dispatch route and
 * publishes each status step through State and the mod service registry. RouteDispatch wraps each
 * incoming PlayerHealed in a PlayerReviveRequest and runs the Receiving handlers in order; any
 * rejection or exception yields Reject. QueueRevive and RouteDispatch both refuse to work off the
 * owner thread.
 */
using System;
using System.Threading;
using Bolt;
using Dortelio.Loader;
using Sons.Multiplayer;

namespace Dortelio.Sons
{
    public static class ServerPlayerRevives
    {
        /// <summary>
        /// Key under which PublishState stores each new ServerPlayerReviveState through
        /// Modding.SetService.
        /// </summary>
        public const string ServiceKey = "solmerel.sons.serverPlayerRevives";

        /// <summary>
        /// Set to 1 by the first InstallHarmonyPatches call. Every later call sees 1 and returns,
        /// whether the first attempt succeeded or not.
        /// </summary>
        private static int _installationAttempted;
        /// <summary>
        /// Managed thread ID recorded during installation. QueueRevive and RouteDispatch compare
        /// the current thread against it.
        /// </summary>
        private static int _ownerThreadId;
        /// <summary>
        /// Replaced as a whole by PublishState and read through Volatile, so a reader gets a
        /// matching Status and Detail pair.
        /// </summary>
        private static ServerPlayerReviveState _state = new ServerPlayerReviveState(
            PlayerReviveHookStatus.NotAttempted, "The player-revive hook has not been installed.");
        /// <summary>
        /// Latches for ReportDispatchFailure and ReportSendFailure. Once one is set to 1, the
        /// matching warning is never logged again.
        /// </summary>
        private static int _reportedDispatchFailure;
        private static int _reportedSendFailure;

        /// <summary>
        /// Policy handlers for incoming revive events. They are called in subscription order, and
        /// any of them can veto the event by calling Reject on the request.
        /// </summary>
        public static event Action<PlayerReviveRequest>? Receiving;

        public static ServerPlayerReviveState State => Volatile.Read(ref _state);

        /// <summary>
        /// Returns Queued only if the recipient's session resolves to a connection and that
        /// connection's attached entity has the same connection as its source (same Pointer and
        /// ConnectionId). Its IPlayerState must also report Dying == 1, both before and after the
        /// event is authored. For example, a player whose state reports Dying of 0 gets NotDying
        /// before anything is created.
        /// </summary>
        public static PlayerReviveStatus QueueRevive(ServerSession recipient)
        {
            if (State.Status != PlayerReviveHookStatus.Installed || !ServerSessions.HooksInstalled)
            {
                return PlayerReviveStatus.Unavailable;
            }

            // Checked before any game object is touched. The Volatile.Read pairs with the write in
            // InstallHarmonyPatches.
            if (Environment.CurrentManagedThreadId != Volatile.Read(ref _ownerThreadId))
            {
                return PlayerReviveStatus.WrongThread;
            }

            PlayerHealed? authored = null;
            var sent = false;
            try
            {
                if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
                {
                    return PlayerReviveStatus.NotServer;
                }

                var connection = ServerSessions.ResolveCurrent(recipient);
                if (connection is null)
                {
                    return PlayerReviveStatus.SessionUnavailable;
                }

                var entity = MultiplayerUtilities.GetEntityFromBoltConnectionForServer(connection);
                if (entity is null || entity.WasCollected || !entity || !entity.isAttached)
                {
                    return PlayerReviveStatus.PlayerUnavailable;
                }

                // The entity's source must be this exact connection, so an entity owned by another
                // connection is never targeted for this recipient.
                var entitySource = entity.source;
                if (entitySource is null ||
                    entitySource.Pointer != connection.Pointer ||
                    entitySource.ConnectionId != connection.ConnectionId)
                {
                    return PlayerReviveStatus.PlayerUnavailable;
                }

                var state = entity.GetState<IPlayerState>();
                if (state is null || state.WasCollected)
                {
                    return PlayerReviveStatus.PlayerStateUnavailable;
                }

                if (state.Dying != 1)
                {
                    return PlayerReviveStatus.NotDying;
                }

                // From here authored is non-null, so any early return or exception before sending
                // leads the finally block to free its storage.
                authored = PlayerHealed.Create(connection, ReliabilityModes.ReliableOrdered);
                authored.HealTarget = entity;
                authored.HealingItemId = 0;

                // Acquire the final transport claim only after the complete event has been
                // authored and the source player's live precondition has been rechecked.
                var finalConnection = ServerSessions.ResolveCurrent(recipient);
                if (finalConnection is null ||
                    finalConnection.Pointer != connection.Pointer ||
                    finalConnection.ConnectionId != connection.ConnectionId)
                {
                    return PlayerReviveStatus.SessionUnavailable;
                }

                // The entity must be the same object (same Pointer) as the HealTarget already
                // written into the event, not just any attached entity.
                var finalEntity = MultiplayerUtilities.GetEntityFromBoltConnectionForServer(finalConnection);
                if (finalEntity is null || finalEntity.WasCollected || !finalEntity || !finalEntity.isAttached ||
                    finalEntity.Pointer != entity.Pointer)
                {
                    return PlayerReviveStatus.PlayerUnavailable;
                }

                // Reads the same state object again, so a player whose Dying value changed while
                // the event was authored gets NotDying.
                if (state.Dying != 1)
                {
                    return PlayerReviveStatus.NotDying;
                }

                // Set before Send so that a throw from Send is reported as SendUncertain rather
                // than Failed, and the finally block then skips FreeStorage.
                sent = true;
                authored.Send();
                return PlayerReviveStatus.Queued;
            }
            catch (Exception error)
            {
                ReportSendFailure(error);
                return sent ? PlayerReviveStatus.SendUncertain : PlayerReviveStatus.Failed;
            }
            finally
            {
                if (authored is not null && !sent)
                {
                    try
                    {
                        // A throw here is only logged. The method still returns the status chosen
                        // above.
                        authored.FreeStorage();
                    }
                    catch (Exception error)
                    {
                        ReportSendFailure(error);
                    }
                }
            }
        }

        /// <summary>
        /// Only the first call does anything. Without usable Harmony support it publishes Disabled
        /// and adds a warning. Otherwise it moves through Installing to Installed, or to Failed if
        /// registration throws. The owner thread is written before Installing is published.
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
                PublishState(PlayerReviveHookStatus.Disabled, detail);
                addStartupWarning?.Invoke("Server player-revive policy hook was not installed: " + detail);
                return;
            }

            Volatile.Write(ref _ownerThreadId, Environment.CurrentManagedThreadId);
            PublishState(PlayerReviveHookStatus.Installing, "Registering the player-revive routing hook.");

            try
            {
                ServerDispatchGate.Register(DispatchRoute.PlayerRevives);
            }
            catch (Exception error)
            {
                PublishState(PlayerReviveHookStatus.Failed,
                    "Player-revive hook registration failed; native patch state is uncertain.");
                addStartupWarning?.Invoke("Server player-revive policy hook failed: " + error);
                return;
            }

            PublishState(PlayerReviveHookStatus.Installed,
                "Player-revive hook registration succeeded. Live revival and policy handling remain unverified.");
        }

        /// <summary>
        /// Returns Forward without building a request when nobody subscribes, the event is not a
        /// PlayerHealed, or this is not the server. A call on any thread other than the owner
        /// rejects the event outright. Handlers run from the delegate captured on entry, and the
        /// first handler that leaves the request rejected stops the rest.
        /// </summary>
        internal static DispatchVerdict RouteDispatch(Event source)
        {
            var handler = Receiving;
            if (handler is null)
            {
                return DispatchVerdict.Forward;
            }

            var healed = source.TryCast<PlayerHealed>();
            if (healed is null)
            {
                return DispatchVerdict.Forward;
            }

            PlayerReviveRequest? request = null;
            try
            {
                if (!BoltNetwork.isServer)
                {
                    return DispatchVerdict.Forward;
                }

                if (Environment.CurrentManagedThreadId != Volatile.Read(ref _ownerThreadId))
                {
                    ReportDispatchFailure("The player-revive callback ran outside the loader's game thread.");
                    return DispatchVerdict.Reject;
                }

                var raisedBy = healed.RaisedBy;
                var sourceConnectionId = raisedBy?.ConnectionId;
                // Stays null when the raiser is null, is not a registered client, or is registered
                // with a Steam ID of 0.
                ulong? registeredSteamId = null;
                var steamId = default(Steamworks.CSteamID);
                if (raisedBy is not null && GameServerManager.GetRegisteredClient(raisedBy, ref steamId) &&
                    steamId.m_SteamID != 0)
                {
                    registeredSteamId = steamId.m_SteamID;
                }

                request = new PlayerReviveRequest(
                    healed, sourceConnectionId, registeredSteamId, ServerSessions.ResolveSource(raisedBy));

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
                // Marks the request rejected so that a handler still holding it sees the same
                // outcome. The verdict is Reject either way.
                request?.Reject();
                ReportDispatchFailure(
                    "Reading player-revive context or running a policy handler failed (" +
                    error.GetType().FullName + ").");
                return DispatchVerdict.Reject;
            }
            finally
            {
                // Runs on every exit path, so a later Reject call returns false and cannot change
                // a verdict already given.
                request?.Close();
            }
        }

        /// <summary>
        /// Shares the dispatch-failure latch, so only the first failure of either kind is logged.
        /// </summary>
        internal static void ReportReleaseFailure(Exception error)
        {
            ReportDispatchFailure(
                "Releasing rejected player-revive storage failed (" + error.GetType().FullName + ").");
        }

        /// <summary>
        /// The same state object goes into the field and into the service registry, so both report
        /// one status once the two writes finish.
        /// </summary>
        private static void PublishState(PlayerReviveHookStatus status, string detail)
        {
            var state = new ServerPlayerReviveState(status, detail);
            Volatile.Write(ref _state, state);
            Modding.SetService(ServiceKey, state);
        }

        /// <summary>
        /// Logs only the first send failure. The latch is set even when LogSource is null, and an
        /// exception from logging is swallowed so reporting never throws into the caller.
        /// </summary>
        private static void ReportSendFailure(Exception error)
        {
            if (Interlocked.Exchange(ref _reportedSendFailure, 1) != 0)
            {
                return;
            }

            try
            {
                RuntimeEntryPoint.LogSource?.LogWarning(
                    "Server player-revive request failed (" + error.GetType().FullName +
                    "). Further send failures will not be logged.");
            }
            catch (Exception)
            {
            }
        }

        private static void ReportDispatchFailure(string detail)
        {
            if (Interlocked.Exchange(ref _reportedDispatchFailure, 1) != 0)
            {
                return;
            }

            try
            {
                RuntimeEntryPoint.LogSource?.LogWarning(
                    "Server player-revive policy rejected an event: " + detail +
                    " Further dispatch failures will not be logged.");
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Immutable pair of hook status and readable detail, swapped as a whole on each change.
    /// </summary>
    public sealed class ServerPlayerReviveState
    {
        internal ServerPlayerReviveState(PlayerReviveHookStatus status, string detail)
        {
            Status = status;
            Detail = detail;
        }

        public PlayerReviveHookStatus Status { get; }

        public string Detail { get; }
    }

    /// <summary>
    /// Values read from one incoming PlayerHealed are copied into the constructor, so handlers read
    /// plain fields. Reject takes effect only on the dispatching thread and only until Close is
    /// called.
    /// </summary>
    public sealed class PlayerReviveRequest
    {
        private bool _rejected;
        /// <summary>
        /// Captured at construction, which RouteDispatch performs on the owner thread.
        /// </summary>
        private readonly int _dispatchThreadId = Environment.CurrentManagedThreadId;
        private bool _acceptingDecisions = true;

        internal PlayerReviveRequest(
            PlayerHealed source, uint? sourceConnectionId, ulong? registeredSteamId, ServerSession? sourceSession)
        {
            SourceConnectionId = sourceConnectionId;
            SourceSession = sourceSession;
            RegisteredSteamId = registeredSteamId;
            RoutingTargets = source.Targets;
            var sourceEntity = source.TargetEntity;
            // Null when the event carries no target entity. The same applies to RoutedConnectionId
            // below.
            RoutedEntityNetworkId = sourceEntity != null
                ? sourceEntity.NetworkId.PackedValue
                : null;
            var sourceTargetConnection = source.TargetConnection;
            RoutedConnectionId = sourceTargetConnection != null
                ? sourceTargetConnection.ConnectionId
                : null;
            // Taken from the event's heal target, which is separate from the routed entity above.
            RequestedTargetNetworkId = source.GetHealTargetNetworkIdValue().PackedValue;
            RequestedHealingItemId = source.HealingItemId;
            ReceivedAt = DateTimeOffset.UtcNow;
        }

        public uint? SourceConnectionId { get; }

        public ServerSession? SourceSession { get; }

        public ulong? RegisteredSteamId { get; }

        public int RoutingTargets { get; }

        public ulong? RoutedEntityNetworkId { get; }

        public uint? RoutedConnectionId { get; }

        public ulong RequestedTargetNetworkId { get; }

        public int RequestedHealingItemId { get; }

        public DateTimeOffset ReceivedAt { get; }

        public bool IsRejected => Volatile.Read(ref _rejected);

        /// <summary>
        /// Returns true only when the rejection is recorded. Calls from another thread or after
        /// Close return false and leave the request unchanged. A repeated call within dispatch
        /// returns true again.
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
