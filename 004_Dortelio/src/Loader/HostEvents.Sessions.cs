using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Dortelio.Sons;

namespace Dortelio.Loader;

/// <summary>
/// The host event stream's start and stop, and the server session and chat events it records. The
/// stream itself (Emit, Flush, the writer) is in HostEvents.cs.
/// </summary>
internal static partial class HostEvents
{
    private static readonly Dictionary<Guid, Player> Joined = new();
    private static System.Threading.Timer? _settle;
    private static bool _subscribed;
    private const int MaxChatChars = 512;

    internal static void Initialize()
    {
        if (!Host.Enabled) return;

        // There is only one writer thread. A new one starts only after the previous one has exited
        // and cleared _writer.
        lock (Gate)
            if (_writer is null)
            {
                _stopping = false;
                _writer = new Thread(WriteLoop)
                {
                    IsBackground = true,
                    Name = "Dortelio host events",
                };
                _writer.Start();
            }

        // Session and chat events are hooked only on a server, and only once.
        if (!Host.IsServer || _subscribed) return;
        ServerSessions.Opened += OnSessionSeen;
        ServerSessions.RegistrationChanged += OnSessionSeen;
        ServerSessions.Closed += OnSessionClosed;
        // This is a single assigned handler, not an event, so Shutdown clears it by setting it to
        // null.
        ServerChat.Forwarded = OnChat;
        _subscribed = true;
    }

    internal static void Shutdown()
    {
        if (_subscribed)
        {
            ServerSessions.Opened -= OnSessionSeen;
            ServerSessions.RegistrationChanged -= OnSessionSeen;
            ServerSessions.Closed -= OnSessionClosed;
            ServerChat.Forwarded = null;
            _subscribed = false;
            _settle?.Dispose();
            _settle = null;
        }

        // Queued lines get up to one second before stopping. The writer still drains whatever
        // remains before it exits.
        Flush(1000);
        lock (Gate)
        {
            _stopping = true;
            Monitor.PulseAll(Gate);
        }
    }

    /// <summary>
    /// Runs for both opened and re-registered sessions. A session is recorded once, and only after
    /// it has a nonzero game Steam id.
    /// </summary>
    private static void OnSessionSeen(ServerSession? session)
    {
        if (session is null || Joined.ContainsKey(session.SessionId)) return;
        if (!ServerSessions.TryReadIdentity(session, out ServerIdentitySnapshot identity, out _)
            || identity.GameSteamId == 0) return;

        var player = new Player(session, identity.DisplayName, identity.GameSteamId);
        Joined[session.SessionId] = player;
        // The join waits until the client kind is settled; Settle retries every second.
        if (!Announce(player, false)) ScheduleSettle();
    }

    private static void OnSessionClosed(ServerSession? session)
    {
        // Only recorded sessions produce a leave, and Remove makes it happen once.
        if (session is null || !Joined.Remove(session.SessionId, out Player? leaving)) return;
        // Forcing the join first means every leave follows a join for that session.
        Announce(leaving, true);
        // Falls back to now when the close time is missing. A negative duration is reported as
        // zero.
        DateTimeOffset closedAt = session.ClosedAt ?? DateTimeOffset.UtcNow;
        Emit("leave", new
        {
            sessionId = session.SessionId.ToString(),
            name = leaving.Name,
            steamId = leaving.SteamId.ToString(),
            reason = DescribeLeave(session, leaving.SteamId),
            sessionMs = (long)Math.Max(0.0, (closedAt - session.FirstObservedAt).TotalMilliseconds),
        });
    }

    /// <summary>
    /// Returns true once the join has been emitted. force emits it even while the client kind is
    /// unsettled, so the kind may be "unknown".
    /// </summary>
    private static bool Announce(Player player, bool force)
    {
        if (player.Announced) return true;
        string clientKind = HostPlayers.ReadClientKind(player.Session, out bool settled);
        if (!settled && !force) return false;
        player.Announced = true;
        Emit("join", new
        {
            sessionId = player.Session.SessionId.ToString(),
            name = player.Name,
            steamId = player.SteamId.ToString(),
            clientKind,
            joinedAt = player.Session.FirstObservedAt.ToUnixTimeMilliseconds(),
        });
        return true;
    }

    private static void ScheduleSettle()
    {
        // One timer is reused. Change resets its single one-second due time, so repeated calls
        // postpone the tick rather than stack up.
        _settle ??= new System.Threading.Timer(_ => Host.Post(Settle));
        _settle.Change(1000, Timeout.Infinite);
    }

    private static void Settle()
    {
        // A tick can still arrive after Shutdown.
        if (!_subscribed) return;

        bool waiting = false;
        foreach (Player player in Joined.Values)
            waiting |= !Announce(player, false);
        if (waiting) ScheduleSettle();
    }

    /// <summary>
    /// Order matters. A departure request or kick token wins first, then a vanilla disconnect aimed
    /// at this connection, then quiet time. Example: 12000 ms quiet against a 10000 ms timeout is
    /// "timeout", 3000 ms is "quit". A missing value or a zero timeout gives "unknown".
    /// </summary>
    private static string DescribeLeave(ServerSession session, ulong steamId)
    {
        SessionDeparture? departure = session.Departure;
        if (departure is null) return "unknown";
        if (departure.Requested || departure.KickToken)
            return departure.KickTokenBanned || HasBannedRole(steamId) ? "ban" : "kick";

        // The ObservedAt check ignores observations for the same Steam id made before this session
        // was first seen.
        if (ServerAuthentication.TryReadLatest(steamId, out AuthenticationObservation latest)
            && latest.VanillaWillDisconnect && latest.VanillaTargetConnectionId == session.ConnectionId
            && latest.ObservedAt >= session.FirstObservedAt) return "kick";

        return departure.QuietMs is long quiet && departure.TimeoutMs is long timeout && timeout > 0
            ? quiet >= timeout ? "timeout" : "quit" : "unknown";
    }

    private static bool HasBannedRole(ulong steamId)
        => ServerRoles.TryRead(steamId, out StoredRoleSnapshot role, out _)
            && role.StoredRole == GameRole.Banned;

    private static void OnChat(ChatRequest request)
    {
        // Chat without a source connection is not logged.
        if (request is null || request.SourceConnectionId is null) return;

        ServerSession? session = request.SourceSession;
        string? name = null;
        // Uses the registered id when the sender is not a recorded player. Zero becomes null in
        // the event.
        ulong steamId = request.RegisteredSteamId ?? 0;
        if (session is not null && Joined.TryGetValue(session.SessionId, out Player? player))
        {
            // Forced so a chat never appears before its sender's join.
            Announce(player, true);
            name = player.Name;
            steamId = player.SteamId;
        }

        Emit("chat", new
        {
            kind = request.Origin == ChatRequestOrigin.ClientCommand ? "command" : "game",
            sessionId = session?.SessionId.ToString(),
            name,
            steamId = steamId == 0 ? null : steamId.ToString(),
            message = Bound(request.Message, MaxChatChars),
        });
    }

    /// <summary>
    /// Cuts in UTF-16 units and drops a trailing high surrogate so a pair is never split. With
    /// limit 512 and text[511] a high surrogate, 511 chars remain. limit must be at least 1.
    /// </summary>
    private static string? Bound(string? text, int limit)
    {
        if (text is null || text.Length <= limit) return text;
        int end = char.IsHighSurrogate(text[limit - 1]) ? limit - 1 : limit;
        return text[..end];
    }

    private sealed class Player(ServerSession session, string name, ulong steamId)
    {
        internal ServerSession Session { get; } = session;
        internal string Name { get; } = name;
        internal ulong SteamId { get; } = steamId;
        internal bool Announced { get; set; }
    }
}
