using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Bolt;
using HarmonyLib;
using Dortelio.Loader;
using TheForest.UI.Multiplayer;

namespace Dortelio.Sons;

/// <summary>
/// Both ends of the notice channel. Frames ride in game chat behind NoticeProtocol.Prefix: the
/// server sees a client's frames through the dispatch gate and refuses them as chat, and a client
/// takes the server's frames out of its chat box before they are shown. A client opens the channel
/// with a hello carrying a fresh random token; every later frame in either direction carries that
/// token, so a frame from anyone else on the chat never matches.
/// </summary>
public static class ServerNotices
{
    public const string ServiceKey = "solmerel.sons.serverNotices";
    /// <summary>
    /// The client draws this many random bytes, and a hello must carry exactly this many.
    /// </summary>
    private const int TokenBytes = 32;
    /// <summary>
    /// This is the per-peer cap on tracked notices that are waiting; one more returns
    /// PendingLimitReached.
    /// </summary>
    private const int MaxPendingDeliveries = 32;
    private const int MaxPeers = 256;
    private const int MaxFrameChars = 1024;

    private static readonly object SyncRoot = new();
    /// <summary>
    /// Peers are keyed by object identity. Two ServerSession instances that compare equal still get
    /// separate channels.
    /// </summary>
    private static readonly Dictionary<ServerSession, PeerState> Peers = new(ReferenceEqualityComparer.Instance);
    private static readonly Queue<ClientCommand> CompletedCommands = new();
    /// <summary>
    /// This limits how deeply frame JSON may nest.
    /// </summary>
    private static readonly JsonSerializerOptions FrameOptions = new() { MaxDepth = 4 };
    private static int _installationAttempted;
    private static int _hooksInstalled;
    private static int _ownerThreadId;
    private static int _reportedFailure;
    private static Client? _client;
    private static Guid? _hostSession;

    /// <summary>Raised on the game thread, from Tick, once for each client command that ends.</summary>
    public static event Action<ClientCommand>? ClientCommandCompleted;

    public static bool HooksInstalled => Volatile.Read(ref _hooksInstalled) != 0;

    /// <summary>A listen host runs its own client commands in place, without the chat channel.</summary>
    public static bool HostCommandsSupported
        => HooksInstalled && Commands.HostHooksInstalled && IsListenHost;

    /// <summary>
    /// With no client, the lifted comparison is false.
    /// </summary>
    public static bool ClientSupportsCommands => CurrentClient()?.ServerCommandVersion >= 1;

    public static bool ClientSupportsCommandReplies => CurrentClient()?.ServerCommandReplyVersion >= 1;

    /// <summary>True on a client whose server took the messenger, or on a host with a messenger policy.</summary>
    public static bool MessengerAvailable
        => CurrentClient()?.ServerMessengerVersion >= 1 || HooksInstalled && IsListenHost && Messenger.HasHandler;

    private static bool IsListenHost
        => BoltNetwork.isRunning && BoltNetwork.isServer
            && !global::Sons.Multiplayer.GameServerManager.IsDedicatedServer;

    internal static void InstallHarmonyPatches(HarmonySupportSnapshot support, Action<string>? addStartupWarning)
    {
        // One attempt only, as for the other server hooks.
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0) return;
        if (support is null || !support.SafeForHarmonyPatches)
        {
            addStartupWarning?.Invoke("Server notices were not installed: "
                + (support?.Detail ?? "Harmony support information is unavailable."));
            return;
        }
        // The thread that installs is taken as the game thread. Tick, sends and frame handling act
        // only on it.
        _ownerThreadId = Environment.CurrentManagedThreadId;
        try
        {
            var addLine = AccessTools.Method(typeof(ChatBox), nameof(ChatBox.AddLine))
                ?? throw new MissingMethodException(typeof(ChatBox).FullName, nameof(ChatBox.AddLine));
            // Priority.First and the before list put this prefix ahead of the sonssdk_harmony
            // patch, so that patch never sees a frame line.
            new Harmony("com.solmerel.sotf.endnightloader.sons-server-notices").Patch(addLine,
                prefix: new HarmonyMethod(typeof(ServerNotices), nameof(BeforeChatLine))
                {
                    priority = Priority.First,
                    before = new[] { "sonssdk_harmony" }
                });
            // The gate is registered only after the patch succeeds. A throw here leaves the gate
            // unregistered.
            ServerDispatchGate.Register(DispatchRoute.Notices);
        }
        catch (Exception error)
        {
            addStartupWarning?.Invoke("Server notices failed; native patch state is uncertain: " + error);
            return;
        }
        // This is written last, after _ownerThreadId and the patch. A reader that sees
        // HooksInstalled true also sees the owner thread. If installation fails, this stays 0 and
        // every entry point reports itself unavailable.
        Volatile.Write(ref _hooksInstalled, 1);
    }

    /// <summary>Per frame: ends overdue deliveries and commands, raises completions, shows notices.</summary>
    public static void Tick()
    {
        if (!HooksInstalled || Environment.CurrentManagedThreadId != _ownerThreadId) return;
        try
        {
            // This is in milliseconds and does not wrap.
            long now = Environment.TickCount64;
            lock (SyncRoot)
            {
                List<ServerSession>? gone = null;
                foreach (var (session, peer) in Peers)
                {
                    // A session that is no longer current ends all its deliveries as
                    // PeerUnavailable. Its peer is dropped after the loop.
                    if (!session.IsCurrent)
                    {
                        (gone ??= new()).Add(session);
                        foreach (var delivery in peer.Deliveries.Values) delivery.Update(NoticeDeliveryStatus.PeerUnavailable);
                        continue;
                    }
                    List<Guid>? ended = null;
                    foreach (var (id, delivery) in peer.Deliveries)
                    {
                        // Deliveries that reach ExpiresAt and deliveries already in a terminal
                        // state both leave the map here. Removal waits until after the loop
                        // because the map is being enumerated.
                        if (now < delivery.ExpiresAt && !delivery.State.IsTerminal) continue;
                        delivery.Update(NoticeDeliveryStatus.TimedOut);
                        (ended ??= new()).Add(id);
                    }
                    if (ended is not null) foreach (var id in ended) peer.Deliveries.Remove(id);
                }
                if (gone is not null) foreach (var session in gone) Peers.Remove(session);
            }
            // Client work and completions run outside SyncRoot.
            TickClient(now);
            RaiseCompletions();
            NoticeDisplay.Tick();
        }
        catch (Exception error)
        {
            // A failure skips the rest of this tick's steps. Only the first failure is logged.
            ReportFailure(error);
        }
    }

    /// <summary>Drops the listen host's command session, so the next world starts a new one.</summary>
    public static void ClearHostCommandSession()
    {
        // _client is dropped too, so the next connection sends a new hello.
        _hostSession = null;
        _client = null;
        NoticeDisplay.Clear();
    }

    public static bool TryGetCurrentCommandSession(out Guid sessionId)
    {
        if (HostCommandsSupported)
        {
            // The host session id is created on first use and lasts until ClearHostCommandSession.
            sessionId = _hostSession ??= Guid.NewGuid();
            return true;
        }
        var client = CurrentClient();
        // Guid.Empty is returned only together with false.
        sessionId = client?.SessionId ?? Guid.Empty;
        return client is not null && client.ServerCommandVersion >= 1;
    }

    public static bool TryGetCurrentMessengerSession(out Guid sessionId, bool requireAvailable)
    {
        if (HooksInstalled && IsListenHost)
        {
            sessionId = _hostSession ??= Guid.NewGuid();
            return !requireAvailable || Messenger.HasHandler;
        }
        var client = CurrentClient();
        sessionId = client?.SessionId ?? Guid.Empty;
        return client is not null && (!requireAvailable || client.ServerMessengerVersion >= 1);
    }

    /// <summary>A scope stays current while the session that produced it is the current one.</summary>
    public static bool MessengerScopeCurrent(Guid scope)
        => scope != Guid.Empty && TryGetCurrentMessengerSession(out var current, false) && current == scope;

    public static ClientCommandSendResult SubmitClientCommand(string command, Guid? expectedSessionId, out ClientCommand? request)
    {
        request = null;
        if (!HooksInstalled) return ClientCommandSendResult.Unavailable;
        if (Environment.CurrentManagedThreadId != _ownerThreadId) return ClientCommandSendResult.WrongThread;
        if (!NoticeProtocol.IsCommandValid(command)) return ClientCommandSendResult.InvalidCommand;
        if (HostCommandsSupported)
        {
            var session = _hostSession ??= Guid.NewGuid();
            // A different expected session means the caller's session has ended.
            if (expectedSessionId.HasValue && expectedSessionId.Value != session) return ClientCommandSendResult.ServerUnavailable;
            if (!LocalHost.TryGetPlayer(out var player) || !WorldRecords.TryGetCurrent(out var world, out _))
                return ClientCommandSendResult.ServerUnavailable;
            // A host command is finished before this returns. It uses sequence 0 and its result is
            // already ServerReported.
            request = new ClientCommand(0);
            var outcome = Commands.DispatchHostClientCommand(command, player, world, out var reply, out var truncated);
            request.Update(ClientCommandProgress.ServerReported, outcome, reply, truncated);
            return ClientCommandSendResult.Queued;
        }
        if (!BoltNetwork.isRunning || !BoltNetwork.isClient) return ClientCommandSendResult.NotClient;
        var client = CurrentClient();
        if (client is null || client.ServerCommandVersion < 1) return ClientCommandSendResult.Unsupported;
        if (expectedSessionId.HasValue && expectedSessionId.Value != client.SessionId) return ClientCommandSendResult.ServerUnavailable;
        if (client.Commands.Count >= ClientCommands.MaxPendingCommands) return ClientCommandSendResult.PendingLimitReached;
        // The sequence stops at long.MaxValue instead of wrapping to a value the server would
        // refuse.
        if (client.CommandSequence == long.MaxValue) return ClientCommandSendResult.SequenceExhausted;
        // The number is used up before the send, so a failed send still spends it. The server
        // drops any command whose sequence is not above the last one it saw, so numbers must only
        // grow.
        var sequence = ++client.CommandSequence;
        request = new ClientCommand(sequence);
        // The command is registered before the send, so its entry exists when the result arrives.
        client.Commands.Add(sequence, request);
        var sent = SendToServer(NoticeProtocol.Encode("command", client.Token, command,
            commandVersion: 1, commandSequence: sequence, commandReplyVersion: 1));
        switch (sent)
        {
            case SendOutcome.Sent:
                request.Update(ClientCommandProgress.Queued);
                return ClientCommandSendResult.Queued;
            // An uncertain command stays pending. It ends with a result or with its timeout.
            case SendOutcome.Uncertain:
                request.Update(ClientCommandProgress.SendUncertain);
                return ClientCommandSendResult.SendUncertain;
            default:
                client.Commands.Remove(sequence);
                request.Update(ClientCommandProgress.Unavailable);
                return ClientCommandSendResult.Failed;
        }
    }

    internal static void EnqueueClientCommandCompletion(ClientCommand command)
    {
        lock (SyncRoot) CompletedCommands.Enqueue(command);
    }

    public static bool SubmitMessenger(string channel, string target, string text, out Guid id, out string? detail)
    {
        // The id is drawn before any check, so even a refused request returns one.
        id = Guid.NewGuid();
        detail = null;
        if (!HooksInstalled || Environment.CurrentManagedThreadId != _ownerThreadId)
        {
            detail = "Messenger is unavailable.";
            return false;
        }
        var payload = new MessengerWire.Payload { Id = id, Channel = channel, Target = target, Text = text };
        if (!MessengerWire.TryEncode("messenger-request", payload, out var json))
        {
            detail = "The message is not valid.";
            return false;
        }
        if (HooksInstalled && IsListenHost)
        {
            // The host's own request goes straight to the policy, as a client's would on arrival.
            if (!LocalHost.TryGetPlayer(out var player) || !WorldRecords.TryGetCurrent(out var world, out _))
            {
                detail = "Messenger is unavailable.";
                return false;
            }
            // The host has no ServerSession; a client request passes no host player instead.
            var result = Messenger.Handle(new MessengerRequest(id, null!, player, world, channel, target, text));
            Messenger.DispatchCompleted(result);
            return true;
        }
        var client = CurrentClient();
        if (client is null || client.ServerMessengerVersion < 1)
        {
            detail = "Messenger is unavailable.";
            return false;
        }
        if (client.MessengerRequests.Count >= Messenger.MaxPendingRequests)
        {
            detail = "Too many messenger requests are pending.";
            return false;
        }
        client.MessengerRequests.Add(id);
        if (SendToServer(NoticeProtocol.Encode("messenger-request", client.Token, json,
                messengerVersion: 1, messengerSequence: ++client.MessengerSequence)) == SendOutcome.Failed)
        {
            client.MessengerRequests.Remove(id);
            detail = "The request could not be sent.";
            return false;
        }
        return true;
    }

    public static NoticeSendResult SendToSession(ServerSession recipient, string message)
        => SendNotice(recipient, message, tracked: false, out _);

    public static NoticeSendResult SendTrackedToSession(ServerSession recipient, string message, out NoticeDelivery? delivery)
        => SendNotice(recipient, message, tracked: true, out delivery);

    public static NoticeSendResult SendMessengerToSession(ServerSession recipient, MessengerMessage message)
    {
        var check = CheckServerSend(recipient, out var peer);
        if (check.HasValue) return check.Value;
        if (!peer!.SupportsMessenger) return NoticeSendResult.PeerUnavailable;
        if (!MessengerWire.TryEncode("messenger-message", MessengerWire.FromMessage(message), out var json))
            return NoticeSendResult.InvalidMessage;
        return ToSendResult(SendToPeer(recipient, NoticeProtocol.Encode("messenger-message", peer.Token, json,
            messengerVersion: 1, messengerSequence: ++peer.MessengerSequence)));
    }

    /// <summary>The listen host receives in place; the message never crosses the network.</summary>
    public static NoticeSendResult SendMessengerToHost(HostPlayer recipient, WorldRecordContext world, MessengerMessage message)
    {
        if (!HooksInstalled) return NoticeSendResult.Unavailable;
        if (Environment.CurrentManagedThreadId != _ownerThreadId) return NoticeSendResult.WrongThread;
        if (!IsListenHost) return NoticeSendResult.NotServer;
        if (recipient is null || world is null || !recipient.IsCurrent || !world.IsCurrent) return NoticeSendResult.PeerUnavailable;
        // This encoding only checks the message. The host receives the object itself.
        if (!MessengerWire.TryEncode("messenger-message", MessengerWire.FromMessage(message), out _))
            return NoticeSendResult.InvalidMessage;
        Messenger.DispatchReceived(message, _hostSession ??= Guid.NewGuid());
        return NoticeSendResult.Queued;
    }

    /// <summary>
    /// The dispatch gate's notice branch. A frame from a client is handled here and then refused
    /// as chat, so peers never see it. An event an earlier branch already refused is only counted,
    /// and kept blocked without being freed a second time.
    /// </summary>
    internal static DispatchVerdict RouteDispatch(Event source, bool verdict)
    {
        // While not installed, the earlier verdict passes through unchanged.
        if (!HooksInstalled) return verdict ? DispatchVerdict.Forward : DispatchVerdict.Retain;
        ChatEvent? chat;
        string? message;
        BoltConnection? connection;
        try
        {
            chat = source.TryCast<ChatEvent>();
            message = chat?.Message;
            connection = chat?.RaisedBy;
        }
        catch (Exception error)
        {
            ReportFailure(error);
            return verdict ? DispatchVerdict.Forward : DispatchVerdict.Retain;
        }
        if (message is null || !message.StartsWith(NoticeProtocol.Prefix, StringComparison.Ordinal))
            return verdict ? DispatchVerdict.Forward : DispatchVerdict.Retain;
        // An earlier branch already refused and freed this event. It is only counted, and it stays
        // retained so it is not freed twice.
        if (!verdict)
        {
            ClientSignals.RecordUnexpectedNotice(connection);
            return DispatchVerdict.Retain;
        }
        // Frames never reach game chat, whatever happens below.
        if (connection is null || !BoltNetwork.isServer || Environment.CurrentManagedThreadId != _ownerThreadId)
            return DispatchVerdict.Reject;
        try
        {
            var session = ServerSessions.ResolveSource(connection);
            if (session is null || !TryReadFrame(message, out var frame, out var token))
            {
                ClientSignals.RecordMalformedNotice(connection);
                return DispatchVerdict.Reject;
            }
            HandleClientFrame(session, connection, frame!, token!);
        }
        catch (Exception error)
        {
            ReportFailure(error);
        }
        return DispatchVerdict.Reject;
    }

    internal static void ReportReleaseFailure(Exception error) => ReportFailure(error);

    private static void HandleClientFrame(ServerSession session, BoltConnection connection, NoticeProtocol.Frame frame, byte[] token)
    {
        PeerState? peer;
        lock (SyncRoot) Peers.TryGetValue(session, out peer);
        if (frame.Kind == "hello")
        {
            // Only hello version 2 with a 32-byte token opens a channel.
            if (frame.Version != 2 || token.Length != TokenBytes)
            {
                ClientSignals.RecordMalformedNotice(connection);
                return;
            }
            ClientSignals.RecordHello(session, frame);
            // A repeated hello starts the channel over under its new token.
            peer = new PeerState(new NoticePeer(connection.Pointer, connection.ConnectionId, session.RegisteredSteamId, session,
                frame.ReceiptVersion >= 1, frame.CommandVersion >= 1, frame.CommandReplyVersion >= 1,
                frame.MessengerVersion >= 1), token);
            lock (SyncRoot)
            {
                // Past 256 channels, a hello from a new session is dropped with no welcome,
                // although RecordHello has already counted it. A session that already has a
                // channel may always hello again.
                if (!Peers.ContainsKey(session) && Peers.Count >= MaxPeers) return;
                Peers[session] = peer;
            }
            // The welcome carries the client's own token back. The client ignores any frame whose
            // token differs.
            SendToPeer(session, NoticeProtocol.Encode("welcome", token, receiptVersion: 1, commandVersion: 1,
                commandReplyVersion: 1, messengerVersion: 1));
            return;
        }
        if (peer is null || !NoticeProtocol.Matches(peer.Token, token))
        {
            ClientSignals.RecordUnexpectedNotice(connection);
            return;
        }
        switch (frame.Kind)
        {
            case "receipt":
                NoticeDelivery? delivery = null;
                lock (SyncRoot)
                    if (frame.NoticeId.HasValue) peer.Deliveries.TryGetValue(frame.NoticeId.Value, out delivery);
                var status = frame.Outcome switch
                {
                    "accepted" => NoticeDeliveryStatus.ClientAccepted,
                    "hud-invoked" => NoticeDeliveryStatus.ClientHudInvoked,
                    "expired" => NoticeDeliveryStatus.ClientExpired,
                    "queue-evicted" => NoticeDeliveryStatus.ClientQueueEvicted,
                    "display-failed" => NoticeDeliveryStatus.ClientDisplayFailed,
                    _ => (NoticeDeliveryStatus?)null
                };
                if (delivery is null || status is null)
                {
                    ClientSignals.RecordUnexpectedNotice(connection);
                    return;
                }
                delivery.Update(status.Value);
                return;
            case "command":
                // The sequence is recorded before the command is checked, so a malformed command
                // still spends its number and cannot be replayed later.
                if (frame.CommandSequence <= peer.CommandSequence)
                {
                    ClientSignals.RecordReplayedCommand(session);
                    return;
                }
                peer.CommandSequence = frame.CommandSequence;
                if (!NoticeProtocol.IsCommandValid(frame.Message))
                {
                    ClientSignals.RecordMalformedNotice(connection);
                    return;
                }
                var outcome = ServerChat.DispatchClientCommand(session, frame.Message, peer.Peer.SupportsCommandReplies,
                    out var reply, out var rateLimited);
                if (rateLimited) ClientSignals.RecordRateLimitedCommand(session);
                if (outcome == ClientCommandOutcome.NotFound) ClientSignals.RecordUnknownCommand(session, Commands.ReadName(frame.Message));
                // The reply text goes out only to clients that declared reply support. The result
                // echoes the client's sequence.
                SendToPeer(session, NoticeProtocol.Encode("command-result", peer.Token,
                    peer.Peer.SupportsCommandReplies ? reply : null, outcome: outcome.ToString(),
                    commandVersion: 1, commandSequence: frame.CommandSequence, commandReplyVersion: 1));
                return;
            case "messenger-request":
                // A messenger request must carry a sequence above the last one accepted and must
                // decode. Otherwise it is counted as malformed and the sequence does not advance.
                if (frame.MessengerSequence <= peer.MessengerRequestSequence
                    || !MessengerWire.TryDecode("messenger-request", frame.Message, out var payload))
                {
                    ClientSignals.RecordMalformedNotice(connection);
                    return;
                }
                peer.MessengerRequestSequence = frame.MessengerSequence;
                WorldRecords.TryGetCurrent(out var world, out _);
                var result = Messenger.Handle(new MessengerRequest(payload.Id, session, null!, world,
                    payload.Channel, payload.Target, payload.Text));
                // If the result cannot be encoded, no result frame is sent.
                if (MessengerWire.TryEncode("messenger-result",
                        new MessengerWire.Payload { Id = result.Id, Accepted = result.Accepted, Detail = result.Detail }, out var json))
                    SendToPeer(session, NoticeProtocol.Encode("messenger-result", peer.Token, json,
                        messengerVersion: 1, messengerSequence: frame.MessengerSequence));
                return;
            default:
                ClientSignals.RecordUnexpectedNotice(connection);
                return;
        }
    }

    private static NoticeSendResult SendNotice(ServerSession recipient, string message, bool tracked, out NoticeDelivery? delivery)
    {
        delivery = null;
        var check = CheckServerSend(recipient, out var peer);
        if (check.HasValue) return check.Value;
        if (!NoticeProtocol.IsMessageValid(message)) return NoticeSendResult.InvalidMessage;
        if (tracked)
        {
            if (!peer!.Peer.SupportsReceipts) return NoticeSendResult.ReceiptsUnsupported;
            lock (SyncRoot)
            {
                if (peer.Deliveries.Count >= MaxPendingDeliveries) return NoticeSendResult.PendingLimitReached;
                delivery = new NoticeDelivery(peer.Peer);
                peer.Deliveries.Add(delivery.Id, delivery);
            }
        }
        // An untracked notice carries receipt version 0 and no id, so the client sends no receipts
        // for it.
        var sent = SendToPeer(recipient, NoticeProtocol.Encode("notice", peer!.Token, message,
            receiptVersion: tracked ? 1 : 0, noticeId: delivery?.Id));
        delivery?.Update(sent switch
        {
            SendOutcome.Sent => NoticeDeliveryStatus.Queued,
            SendOutcome.Uncertain => NoticeDeliveryStatus.SendUncertain,
            _ => NoticeDeliveryStatus.Unavailable
        });
        return ToSendResult(sent);
    }

    private static NoticeSendResult? CheckServerSend(ServerSession recipient, out PeerState? peer)
    {
        peer = null;
        if (!HooksInstalled) return NoticeSendResult.Unavailable;
        if (Environment.CurrentManagedThreadId != _ownerThreadId) return NoticeSendResult.WrongThread;
        if (!BoltNetwork.isRunning || !BoltNetwork.isServer) return NoticeSendResult.NotServer;
        if (recipient is null) return NoticeSendResult.PeerUnavailable;
        lock (SyncRoot) Peers.TryGetValue(recipient, out peer);
        // A session that is no longer current is refused at once, even before Tick removes its
        // peer.
        return peer is null || !recipient.IsCurrent ? NoticeSendResult.PeerUnavailable : null;
    }

    private static NoticeSendResult ToSendResult(SendOutcome outcome) => outcome switch
    {
        SendOutcome.Sent => NoticeSendResult.Queued,
        SendOutcome.Uncertain => NoticeSendResult.SendUncertain,
        SendOutcome.NoPeer => NoticeSendResult.PeerUnavailable,
        _ => NoticeSendResult.Failed
    };

    /// <summary>One chat line from the server to a single session, as ServerChat sends plain text.</summary>
    private static SendOutcome SendToPeer(ServerSession recipient, string frame)
    {
        var connection = ServerSessions.ResolveCurrent(recipient);
        if (connection is null) return SendOutcome.NoPeer;
        // ReliableOrdered keeps frames to one peer in send order.
        return Send(ChatEvent.Create(connection, ReliabilityModes.ReliableOrdered), frame);
    }

    private static SendOutcome SendToServer(string frame)
    {
        if (!BoltNetwork.isRunning || !BoltNetwork.isClient || BoltNetwork.server is null) return SendOutcome.NoPeer;
        return Send(ChatEvent.Create(GlobalTargets.OnlyServer), frame);
    }

    private static SendOutcome Send(ChatEvent chat, string frame)
    {
        var sent = false;
        try
        {
            chat.Sender = new NetworkId(0);
            chat.Message = frame;
            // The flag is set just before Send, because once Send has been called an exception
            // cannot show whether the event left. That case reports Uncertain and keeps the
            // storage. Storage is freed only when the failure came before Send.
            sent = true;
            chat.Send();
            return SendOutcome.Sent;
        }
        catch (Exception error)
        {
            ReportFailure(error);
            if (!sent)
            {
                try { chat.FreeStorage(); }
                catch (Exception) { }
            }
            return sent ? SendOutcome.Uncertain : SendOutcome.Failed;
        }
    }

    /// <summary>
    /// A client's chat box never shows a frame. Frames from the server are handled; any other
    /// line passes to the game.
    /// </summary>
    private static bool BeforeChatLine(string __1)
    {
        if (__1 is null || !__1.StartsWith(NoticeProtocol.Prefix, StringComparison.Ordinal)) return true;
        try
        {
            if (Environment.CurrentManagedThreadId == _ownerThreadId && BoltNetwork.isClient
                && TryReadFrame(__1, out var frame, out var token))
                HandleServerFrame(frame!, token!);
        }
        catch (Exception error)
        {
            ReportFailure(error);
        }
        return false;
    }

    private static void HandleServerFrame(NoticeProtocol.Frame frame, byte[] token)
    {
        var client = CurrentClient();
        if (client is null || !NoticeProtocol.Matches(client.Token, token)) return;
        switch (frame.Kind)
        {
            case "welcome":
                client.ServerReceiptVersion = frame.ReceiptVersion;
                client.ServerCommandVersion = frame.CommandVersion;
                client.ServerCommandReplyVersion = frame.CommandReplyVersion;
                client.ServerMessengerVersion = frame.MessengerVersion;
                return;
            case "notice":
                if (!NoticeProtocol.IsMessageValid(frame.Message)) return;
                var noticeId = frame.ReceiptVersion >= 1 ? frame.NoticeId : null;
                // "accepted" goes out before display. A second receipt follows from the display
                // callback with the final outcome.
                if (noticeId.HasValue) SendReceipt(client, noticeId.Value, "accepted");
                NoticeDisplay.Enqueue(frame.Message, noticeId.HasValue
                    ? outcome => SendReceipt(client, noticeId.Value, outcome switch
                    {
                        NoticeDisplayOutcome.HudInvoked => "hud-invoked",
                        NoticeDisplayOutcome.Expired => "expired",
                        NoticeDisplayOutcome.QueueEvicted => "queue-evicted",
                        _ => "display-failed"
                    })
                    : null);
                return;
            case "command-result":
                // A result for an unknown sequence, or for a command that has already timed out,
                // is ignored.
                if (!client.Commands.Remove(frame.CommandSequence, out var command)) return;
                // Enum.TryParse also accepts numeric text. IsDefined turns an undefined number
                // into Failed, as it does for text that cannot be parsed.
                var outcome = Enum.TryParse<ClientCommandOutcome>(frame.Outcome, out var parsed)
                    && Enum.IsDefined(parsed) ? parsed : ClientCommandOutcome.Failed;
                command.Update(ClientCommandProgress.ServerReported, outcome,
                    string.IsNullOrEmpty(frame.Message) ? null : frame.Message, frame.ReplyTruncated);
                return;
            case "messenger-message":
                if (MessengerWire.TryDecode("messenger-message", frame.Message, out var message))
                    Messenger.DispatchReceived(new MessengerMessage(message.Id, message.Channel, message.Conversation,
                        message.Sender, message.Name, message.Text), client.SessionId);
                return;
            case "messenger-result":
                if (MessengerWire.TryDecode("messenger-result", frame.Message, out var result)
                    && client.MessengerRequests.Remove(result.Id))
                    Messenger.DispatchCompleted(new MessengerResult(result.Id, result.Accepted, result.Detail));
                return;
        }
    }

    private static void SendReceipt(Client client, Guid noticeId, string outcome)
    {
        // Only the client that is current now sends receipts. A display callback that fires after
        // a reconnect does not send under the old token.
        if (ReferenceEquals(client, _client))
            SendToServer(NoticeProtocol.Encode("receipt", client.Token, receiptVersion: 1, noticeId: noticeId, outcome: outcome));
    }

    /// <summary>
    /// Opens the client's channel once it is connected and in the world, and ends commands that
    /// waited too long for their result.
    /// </summary>
    private static void TickClient(long now)
    {
        // When this process stops being a connected client, pending commands end as
        // ServerUnavailable and the channel is dropped.
        if (!BoltNetwork.isRunning || !BoltNetwork.isClient || BoltNetwork.isServer || BoltNetwork.server is null)
        {
            if (_client is not null)
            {
                foreach (var command in _client.Commands.Values) command.Update(ClientCommandProgress.ServerUnavailable);
                _client = null;
            }
            return;
        }
        // A different server pointer means a new server. The channel is reopened with a new token
        // and SessionId, but only once the local player is in the world.
        if (_client is null || _client.Server != BoltNetwork.server.Pointer)
        {
            if (!TheForest.Utils.LocalPlayer.IsInWorld) return;
            var client = new Client(BoltNetwork.server.Pointer, RandomNumberGenerator.GetBytes(TokenBytes));
            // If the hello is not sent for certain, _client stays null. The next tick retries with
            // a fresh token.
            if (SendToServer(NoticeProtocol.EncodeHello(client.Token, "dortelio", null, null, null)) != SendOutcome.Sent) return;
            _client = client;
        }
        List<long>? overdue = null;
        foreach (var (sequence, command) in _client.Commands)
            if (now >= command.ExpiresAt) (overdue ??= new()).Add(sequence);
        if (overdue is null) return;
        foreach (var sequence in overdue)
            if (_client.Commands.Remove(sequence, out var command)) command.Update(ClientCommandProgress.TimedOut);
    }

    private static void RaiseCompletions()
    {
        while (true)
        {
            ClientCommand command;
            lock (SyncRoot)
            {
                if (CompletedCommands.Count == 0) return;
                command = CompletedCommands.Dequeue();
            }
            // This is dispatched outside the lock, so handlers may call back into this class.
            Modding.Dispatch("ClientCommands.Completed", ClientCommandCompleted, command);
        }
    }

    private static Client? CurrentClient()
    {
        var client = _client;
        // A client counts only while Bolt's server pointer still matches the one it was opened
        // for.
        return client is not null && BoltNetwork.isClient && BoltNetwork.server?.Pointer == client.Server ? client : null;
    }

    private static bool TryReadFrame(string line, out NoticeProtocol.Frame? frame, out byte[]? token)
    {
        frame = null;
        token = null;
        // The limit counts the prefix as well. A longer line is refused before any JSON parsing.
        if (line.Length > MaxFrameChars) return false;
        try
        {
            frame = JsonSerializer.Deserialize<NoticeProtocol.Frame>(line.AsSpan(NoticeProtocol.Prefix.Length), FrameOptions);
            if (frame?.Kind is null || frame.Token is null) return false;
            // A token that is not Base64 throws FormatException, which makes this false. Other
            // exceptions reach the caller's catch.
            token = Convert.FromBase64String(frame.Token);
            return true;
        }
        catch (Exception error) when (error is JsonException or FormatException)
        {
            return false;
        }
    }

    private static void ReportFailure(Exception error)
    {
        // Only one warning is written per process.
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0) return;
        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning("Server notices failed (" + error.GetType().FullName
                + "). Further failures will not be logged.");
        }
        catch (Exception) { }
    }

    private enum SendOutcome
    {
        Sent,
        Uncertain,
        NoPeer,
        Failed
    }

    /// <summary>The server's record of one client's channel.</summary>
    private sealed class PeerState(NoticePeer peer, byte[] token)
    {
        internal NoticePeer Peer { get; } = peer;
        internal byte[] Token { get; } = token;
        internal bool SupportsMessenger => Peer.SupportsMessenger;
        internal long CommandSequence;
        internal long MessengerSequence;
        internal long MessengerRequestSequence;
        internal Dictionary<Guid, NoticeDelivery> Deliveries { get; } = new();
    }

    /// <summary>This process's channel to the server it joined.</summary>
    private sealed class Client(IntPtr server, byte[] token)
    {
        internal IntPtr Server { get; } = server;
        internal byte[] Token { get; } = token;
        /// <summary>
        /// Every new Client gets its own SessionId, so sessions from before a reconnect no longer
        /// match.
        /// </summary>
        internal Guid SessionId { get; } = Guid.NewGuid();
        internal int ServerReceiptVersion;
        internal int ServerCommandVersion;
        internal int ServerCommandReplyVersion;
        internal int ServerMessengerVersion;
        internal long CommandSequence;
        internal long MessengerSequence;
        internal Dictionary<long, ClientCommand> Commands { get; } = new();
        internal HashSet<Guid> MessengerRequests { get; } = new();
    }
}
