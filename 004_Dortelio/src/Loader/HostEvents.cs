/*
 * Records host events as JSON lines in a file that exists whether or not a client is attached, and
 * copies each line to any attached clients. Emit formats a line, queues it under Gate and
 * broadcasts it. One background writer thread takes the whole queue as a batch, appends it to the
 * file, and moves the file aside once it would pass the size limit. Flush waits until the queue is
 * empty and no batch is in flight. On a server, session open, registration, close and forwarded
 * chat callbacks become join, leave and chat events. A join is held back until the client kind
 * settles, unless a chat or leave forces it out first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Dortelio.Sons;

namespace Dortelio.Loader;

/// <summary>Durable operational stream available even when no client is attached.</summary>
internal static class HostEvents
{
    /// <summary>
    /// Once 4096 lines are waiting, each new line evicts the oldest one and counts it as dropped.
    /// </summary>
    private const int QueueLimit = 4096;
    /// <summary>
    /// A formatted line over 1 MiB of UTF-8 is replaced by a stub that carries only event, ts and
    /// truncated.
    /// </summary>
    private const int MaxLineBytes = 1024 * 1024;
    /// <summary>
    /// Any write that would push a non-empty file past 4 MiB first moves that file to the
    /// previous-file path.
    /// </summary>
    private const long RotateBytes = 4 * 1024 * 1024;
    private const int MaxChatChars = 512;

    // UTF-8, no BOM.
    private static readonly UTF8Encoding Utf8 = new(false);
    /// <summary>
    /// Appended after every line, so the file holds one JSON object per line.
    /// </summary>
    private static readonly byte[] NewLine = [0x0A];
    /// <summary>
    /// Guards Lines, _writing, _writer and _stopping, and serves as the monitor that the writer,
    /// Flush and Enqueue wait on and pulse.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Queue<string> Lines = new();
    /// <summary>
    /// Sessions that were identified with a nonzero game Steam ID, keyed by session id; this map is
    /// not guarded by Gate.
    /// </summary>
    private static readonly Dictionary<Guid, Player> Joined = new();
    /// <summary>
    /// A one-shot timer that ScheduleSettle re-arms; its callback hands Settle to Host.Post.
    /// </summary>
    private static System.Threading.Timer? _settle;
    private static Thread? _writer;
    /// <summary>
    /// Counts the lines the writer has taken off the queue but not finished writing, so Flush does
    /// not treat an empty queue as written.
    /// </summary>
    private static int _writing;
    private static bool _stopping;
    private static long _dropped;
    /// <summary>
    /// Each of these flags is switched to 1 by Interlocked.Exchange, so its warning is logged only
    /// the first time.
    /// </summary>
    private static int _reportedDrop;
    private static int _reportedWriteFailure;
    private static int _reportedRotateFailure;
    /// <summary>
    /// _file and _length are only touched from the writer thread, through Write, Rotate, OpenFile
    /// and CloseFile.
    /// </summary>
    private static FileStream? _file;
    private static long _length;
    private static bool _subscribed;

    /// <summary>Events that no longer fit the queue and were not written.</summary>
    internal static long Dropped => Interlocked.Read(ref _dropped);

    /// <summary>
    /// Can be called repeatedly: the writer thread starts only when none exists, and the session
    /// subscriptions are made at most once.
    /// </summary>
    internal static void Initialize()
    {
        if (!Host.Enabled) return;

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

        // Only a server subscribes to session and chat callbacks; _subscribed stops a second call
        // from adding duplicate handlers.
        if (!Host.IsServer || _subscribed) return;
        ServerSessions.Opened += OnSessionSeen;
        ServerSessions.RegistrationChanged += OnSessionSeen;
        ServerSessions.Closed += OnSessionClosed;
        ServerChat.Forwarded = OnChat;
        _subscribed = true;
    }

    /// <summary>
    /// Unsubscribing first stops new join, leave and chat events. Queued lines then get up to 1000
    /// ms to reach the file, and the writer is woken to stop. The writer exits only after the queue
    /// is empty, but Shutdown does not wait for it.
    /// </summary>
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

        Flush(1000);
        lock (Gate)
        {
            _stopping = true;
            Monitor.PulseAll(Gate);
        }
    }

    /// <summary>Queues one event and copies it to clients that are attached now.</summary>
    internal static void Emit(string type, object? fields = null)
    {
        // Events with an empty type are ignored.
        if (!Host.Enabled || string.IsNullOrEmpty(type)) return;
        try
        {
            string line = Format(type, fields);
            Enqueue(line);
            // The broadcast runs only after the line is queued; if formatting or queueing throws,
            // nothing is broadcast and a warning is logged instead.
            HostOutput.Broadcast(line);
        }
        catch (Exception ex)
        {
            try { RuntimeEntryPoint.LogSource?.LogWarning($"Host event '{type}' was not written: {ex.GetType().FullName}: {ex.Message}"); }
            catch (Exception) { }
        }
    }

    /// <summary>Waits until queued events reach the file, or the timeout expires.</summary>
    internal static bool Flush(int timeoutMs)
    {
        // A negative timeout is treated as 0, so Flush(0) returns true only if everything is
        // already written.
        long deadline = Environment.TickCount64 + Math.Max(0, timeoutMs);
        lock (Gate)
            while (Lines.Count > 0 || _writing > 0)
            {
                long remaining = deadline - Environment.TickCount64;
                // Without a writer thread nothing would drain the queue, so the method gives up at
                // once.
                if (_writer is null || remaining <= 0) return false;
                // Woken by every PulseAll (a new line, a finished batch, the writer exiting),
                // after which the loop condition is checked again.
                Monitor.Wait(Gate, (int)Math.Min(remaining, int.MaxValue));
            }

        return true;
    }

    /// <summary>
    /// Writes event and ts first. Caller fields named event, ts, id, ok or command are skipped so
    /// they cannot override them. Values are deep-cloned because a JsonNode can belong to only one
    /// parent.
    /// </summary>
    private static string Format(string type, object? fields)
    {
        string timestamp = HostOutput.Utc(DateTimeOffset.UtcNow);
        var node = new JsonObject { ["event"] = type, ["ts"] = timestamp };
        if (fields is not null)
            foreach (var pair in HostOutput.ToObject(fields))
                if (pair.Key is not "event" and not "ts" and not "id" and not "ok"
                    and not "command") node[pair.Key] = pair.Value?.DeepClone();

        string text = node.ToJsonString(HostOutput.Json);
        if (Utf8.GetByteCount(text) <= MaxLineBytes) return text;

        return new JsonObject
        {
            ["event"] = type,
            ["ts"] = timestamp,
            ["truncated"] = true,
        }.ToJsonString(HostOutput.Json);
    }

    private static void Enqueue(string line)
    {
        lock (Gate)
        {
            // For example, with 4096 lines queued, the 4097th line removes the oldest before it is
            // added.
            if (Lines.Count >= QueueLimit)
            {
                Lines.Dequeue();
                Interlocked.Increment(ref _dropped);
                if (Interlocked.Exchange(ref _reportedDrop, 1) == 0)
                    RuntimeEntryPoint.LogSource?.LogWarning("The host event file is behind; the oldest events are being dropped.");
            }
            Lines.Enqueue(line);
            Monitor.PulseAll(Gate);
        }
    }

    /// <summary>
    /// Swaps the whole queue out under the lock, so producers are not blocked during file I/O. The
    /// loop ends only when stopping is requested and the queue is empty, so lines still waiting are
    /// written first.
    /// </summary>
    private static void WriteLoop()
    {
        while (true)
        {
            string[] batch;
            lock (Gate)
            {
                while (Lines.Count == 0 && !_stopping) Monitor.Wait(Gate);
                if (Lines.Count == 0) break;
                batch = Lines.ToArray();
                Lines.Clear();
                // Set before the lock is released, so a concurrent Flush sees the batch as still
                // in flight.
                _writing = batch.Length;
            }

            Write(batch);

            lock (Gate)
            {
                _writing = 0;
                Monitor.PulseAll(Gate);
            }
        }

        // Clearing _writer afterwards makes later Flush calls return false rather than wait for a
        // thread that is gone.
        CloseFile();
        lock (Gate)
        {
            _writer = null;
            Monitor.PulseAll(Gate);
        }
    }

    /// <summary>
    /// The file is opened lazily. Any exception abandons the rest of the batch, which is not
    /// retried, and closes the file so the next batch reopens it.
    /// </summary>
    private static void Write(string[] batch)
    {
        try
        {
            foreach (string line in batch)
            {
                byte[] encoded = Utf8.GetBytes(line);
                FileStream file = OpenFile();
                // Example: with _length at 4,194,000 and a 400-byte line, 4,194,000 + 400 + 1 =
                // 4,194,401 > 4,194,304, so the file rotates before the write.
                if (_length > 0 && _length + encoded.Length + 1 > RotateBytes) file = Rotate();
                file.Write(encoded, 0, encoded.Length);
                file.Write(NewLine, 0, NewLine.Length);
                _length += encoded.Length + 1;
            }
            // The file is flushed once per batch, not once per line.
            _file?.Flush();
        }
        catch (Exception ex)
        {
            CloseFile();
            if (Interlocked.Exchange(ref _reportedWriteFailure, 1) == 0)
                try { RuntimeEntryPoint.LogSource?.LogWarning($"Writing {LoaderPaths.HostEventsPath} failed: {ex.GetType().FullName}: {ex.Message}"); }
                catch (Exception) { }
        }
    }

    /// <summary>
    /// The current file replaces any previous file. If that move fails with an IO or access error,
    /// the current file is truncated and reused, and this is logged once.
    /// </summary>
    private static FileStream Rotate()
    {
        CloseFile();
        string path = LoaderPaths.HostEventsPath;
        try
        {
            File.Move(path, LoaderPaths.HostEventsPreviousPath, true);
            return OpenFile();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (Interlocked.Exchange(ref _reportedRotateFailure, 1) == 0)
                try { RuntimeEntryPoint.LogSource?.LogWarning($"Rotating {path} failed, so it was cleared: {ex.Message}"); }
                catch (Exception) { }
        }

        // FileMode.Create truncates the existing file, so the old contents are gone.
        _file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
        _length = 0;
        return _file;
    }

    private static FileStream OpenFile()
    {
        if (_file is not null) return _file;
        string path = LoaderPaths.HostEventsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        _file = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
        // Seeded from the existing size because FileMode.Append keeps earlier contents, which
        // count toward rotation.
        _length = _file.Length;
        return _file;
    }

    /// <summary>
    /// Also resets _length, so the next OpenFile reads the real size again; errors from Dispose are
    /// swallowed.
    /// </summary>
    private static void CloseFile()
    {
        FileStream? open = _file;
        _file = null;
        _length = 0;
        try { open?.Dispose(); }
        catch (Exception) { }
    }

    /// <summary>
    /// Runs on both open and registration change. A session whose identity has no game Steam ID yet
    /// is skipped, so a later registration change can still add it. If the join cannot be announced
    /// yet, a retry is scheduled.
    /// </summary>
    private static void OnSessionSeen(ServerSession? session)
    {
        if (session is null || Joined.ContainsKey(session.SessionId)) return;
        if (!ServerSessions.TryReadIdentity(session, out ServerIdentitySnapshot identity, out _)
            || identity.GameSteamId == 0) return;

        var player = new Player(session, identity.DisplayName, identity.GameSteamId);
        Joined[session.SessionId] = player;
        if (!Announce(player, false)) ScheduleSettle();
    }

    private static void OnSessionClosed(ServerSession? session)
    {
        if (session is null || !Joined.Remove(session.SessionId, out Player? leaving)) return;
        // Forcing the join first means a leave line is always preceded by a join line for the same
        // session.
        Announce(leaving, true);
        // Falls back to now when no close time is recorded; the duration below is clamped at zero.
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
    /// Returns true once the join has been emitted for this player. force emits the join even when
    /// the client kind is still unsettled.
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
        // Created on first use. Change re-arms it as one-shot for 1 s, so repeated calls push the
        // retry back rather than stack up.
        _settle ??= new System.Threading.Timer(_ => Host.Post(Settle));
        _settle.Change(1000, Timeout.Infinite);
    }

    /// <summary>
    /// Does nothing after Shutdown. It retries every unannounced player and reschedules while any
    /// are still unsettled. ReadClientKind settles each session 20 s after it was first observed,
    /// so the retries end.
    /// </summary>
    private static void Settle()
    {
        if (!_subscribed) return;

        bool waiting = false;
        foreach (Player player in Joined.Values)
            waiting |= !Announce(player, false);
        if (waiting) ScheduleSettle();
    }

    /// <summary>
    /// Checks run in order. A requested departure or kick token gives ban when the token is banned
    /// or the stored role is Banned, otherwise kick. A disconnect the game decided on, seen for
    /// this connection since the session began, gives kick. Otherwise the quiet time is compared
    /// with the timeout.
    /// </summary>
    private static string DescribeLeave(ServerSession session, ulong steamId)
    {
        SessionDeparture? departure = session.Departure;
        if (departure is null) return "unknown";
        if (departure.Requested || departure.KickToken)
            return departure.KickTokenBanned || HasBannedRole(steamId) ? "ban" : "kick";

        if (ServerAuthentication.TryReadLatest(steamId, out AuthenticationObservation latest)
            && latest.VanillaWillDisconnect && latest.VanillaTargetConnectionId == session.ConnectionId
            && latest.ObservedAt >= session.FirstObservedAt) return "kick";

        // Example: quiet 30000 and timeout 30000 give timeout; quiet 500 gives quit; a missing or
        // zero timeout gives unknown.
        return departure.QuietMs is long quiet && departure.TimeoutMs is long timeout && timeout > 0
            ? quiet >= timeout ? "timeout" : "quit" : "unknown";
    }

    private static bool HasBannedRole(ulong steamId)
        => ServerRoles.TryRead(steamId, out StoredRoleSnapshot role, out _)
            && role.StoredRole == GameRole.Banned;

    /// <summary>
    /// Requests without a source connection are skipped. A tracked sender's join is forced out
    /// first and their stored name and Steam ID are used. An unknown sender falls back to the
    /// registered Steam ID, and 0 becomes null.
    /// </summary>
    private static void OnChat(ChatRequest request)
    {
        if (request is null || request.SourceConnectionId is null) return;

        ServerSession? session = request.SourceSession;
        string? name = null;
        ulong steamId = request.RegisteredSteamId ?? 0;
        if (session is not null && Joined.TryGetValue(session.SessionId, out Player? player))
        {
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
    /// Cuts text to the limit, stepping back one char if the cut would split a surrogate pair. For
    /// example, with limit 512 and a high surrogate at index 511, 511 chars are kept.
    /// </summary>
    private static string? Bound(string? text, int limit)
    {
        if (text is null || text.Length <= limit) return text;
        int end = char.IsHighSurrogate(text[limit - 1]) ? limit - 1 : limit;
        return text[..end];
    }

    /// <summary>
    /// Announced is set only by Announce and never cleared.
    /// </summary>
    private sealed class Player(ServerSession session, string name, ulong steamId)
    {
        internal ServerSession Session { get; } = session;
        internal string Name { get; } = name;
        internal ulong SteamId { get; } = steamId;
        internal bool Announced { get; set; }
    }
}
