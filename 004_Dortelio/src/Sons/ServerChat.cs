/*
 * Runs server chat through mod policy before the game shows or relays it. InstallHarmonyPatches
 * must run first, on the game thread: it records that thread, patches the server chat callback,
 * and only if that works registers a dispatch-gate route. When routing is installed, RouteDispatch
 * screens client-raised chat and BeforeChat passes those events through; otherwise BeforeChat
 * screens them. Both paths use ApplyGameChat, which builds a ChatRequest, runs Receiving handlers,
 * dispatches matching commands and notifies Forwarded observers. Status is one immutable
 * ServerChatState snapshot, replaced atomically and republished as a service. SendToSession queues
 * server-authored lines after IsPlainTextValid accepts them.
 */
using System;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Bolt;
using Steamworks;
using global::Sons.Multiplayer;
using Dortelio.Loader;

namespace Dortelio.Sons;
/// <summary>Policy phase of SOTF chat reception on the dedicated-server game thread.</summary>
public static class ServerChat
{
    /// <summary>
    /// Key under which every new state snapshot is published through Modding.SetService.
    /// </summary>
    public const string ServiceKey = "solmerel.sons.serverChat";
    /// <summary>
    /// Counted in UTF-16 code units by IsPlainTextValid, so a 513-unit string is refused even if it
    /// has fewer visible characters.
    /// </summary>
    public const int MaxMessageLength = 512;

    /// <summary>
    /// Flipped once by Interlocked.Exchange, so installation is attempted at most once, even when
    /// the first attempt is disabled or fails.
    /// </summary>
    private static int _installationAttempted;
    /// <summary>
    /// Installing thread, compared against the current thread before handlers run, commands
    /// dispatch or messages are sent.
    /// </summary>
    private static int _ownerThreadId;
    /// <summary>
    /// This and the two flags below are never reset, so only the first failure of each kind is
    /// logged.
    /// </summary>
    private static int _reportedDispatchFailure;
    private static int _reportedForwardFailure;
    private static int _reportedSendFailure;

    private static ServerChatState _state = new(
        ServerChatHookStatus.NotAttempted, "The chat hook has not been installed.");

    /// <summary>Raised before the game may show or relay the request. A rejection stops delivery.</summary>
    public static event Action<ChatRequest>? Receiving;
    /// <summary>
    /// Observers of accepted messages only; their exceptions are caught and logged and never change
    /// delivery.
    /// </summary>
    internal static Action<ChatRequest>? Forwarded;

    /// <summary>
    /// One volatile read returns a whole snapshot, so Status and RoutingStatus always come from the
    /// same publication.
    /// </summary>
    public static ServerChatState State => Volatile.Read(ref _state);

    internal static void InstallHarmonyPatches(HarmonySupportSnapshot? support, Action<string>? addStartupWarning)
    {
        // A second call returns here without touching the published state.
        if (Interlocked.Exchange(ref _installationAttempted, 1) != 0) return;
        // Without usable support information nothing is patched, and the state becomes Disabled
        // with the reason.
        if (support is null || !support.SafeForHarmonyPatches)
        {
            var detail = support?.Detail ?? "Harmony support information is unavailable.";
            PublishState(ServerChatHookStatus.Disabled, detail);
            addStartupWarning?.Invoke("Server chat policy hook was not installed: " + detail);
            return;
        }

        // Recorded before patching so the prefix can never run before the owner thread is known.
        _ownerThreadId = Environment.CurrentManagedThreadId;
        PublishState(ServerChatHookStatus.Installing, "Registering the server chat hook.");
        try
        {
            // Looks up the OnEvent overload that takes a ChatEvent; a null result becomes an
            // exception so it follows the failure path below.
            var target = AccessTools.Method(
                typeof(CoopServerCallbacks), nameof(CoopServerCallbacks.OnEvent), new[] { typeof(ChatEvent) });
            if (target is null)
                throw new MissingMethodException(
                    typeof(CoopServerCallbacks).FullName, nameof(CoopServerCallbacks.OnEvent) + "(ChatEvent)");
            // The prefix is ordered first and ahead of patches owned by "sonssdk_harmony", so
            // policy decides before those prefixes run.
            var prefix = new HarmonyMethod(typeof(ServerChat), nameof(BeforeChat))
            {
                priority = Priority.First,
                before = new[] { "sonssdk_harmony" }
            };
            new Harmony("com.solmerel.sotf.endnightloader.sons-server-chat").Patch(target, prefix: prefix);
        }
        catch (Exception error)
        {
            // The patch may have been partly applied, so the detail says the native state is
            // uncertain.
            PublishState(ServerChatHookStatus.Failed, "Chat hook registration failed; native patch state is uncertain.");
            addStartupWarning?.Invoke("Server chat policy hook failed: " + error);
            return;
        }

        PublishState(ServerChatHookStatus.Installed,
            "Chat hook registration succeeded. This is not evidence of a received or blocked message.");
        // Routing is registered only after the chat hook succeeds, so a routing status of
        // Installed implies Status is Installed too.
        InstallRoutingHook(addStartupWarning);
    }

    /// <summary>
    /// Harmony prefix; returning false skips the game's OnEvent. A client-raised event with routing
    /// installed was already screened by RouteDispatch, so it passes here to avoid running handlers
    /// twice.
    /// </summary>
    private static bool BeforeChat(ChatEvent __0)
    {
        try
        {
            if (State.RoutingStatus == ServerChatHookStatus.Installed && __0.RaisedBy is not null)
                return true;
        }
        catch (Exception error)
        {
            // An exception while reading the event source suppresses the message instead of
            // letting it through unchecked.
            ReportDispatchFailure("Reading chat callback source failed (" + error.GetType().FullName + ").");
            return false;
        }
        return ApplyGameChat(__0);
    }

    private static void InstallRoutingHook(Action<string>? addStartupWarning)
    {
        PublishRoutingState(ServerChatHookStatus.Installing, "Registering the incoming chat routing hook.");
        try
        {
            // Harmony support was checked by this hook's owner before chat installation began.
            ServerDispatchGate.Register(DispatchRoute.Chat);
        }
        catch (Exception error)
        {
            // Status stays Installed and only routing is Failed, so BeforeChat keeps applying
            // policy by itself.
            PublishRoutingState(ServerChatHookStatus.Failed,
                "Chat routing registration failed; callback-only policy remains, without a pre-forwarding guarantee.");
            addStartupWarning?.Invoke("Server chat routing hook failed; native patch state is uncertain: " + error);
            return;
        }
        PublishRoutingState(ServerChatHookStatus.Installed,
            "Incoming chat routing hook registered. This is not evidence of blocked delivery to peers.");
    }

    /// <summary>
    /// Returns Forward with no work when routing is not live or nobody listens, and for any event
    /// that is not a ChatEvent.
    /// </summary>
    internal static DispatchVerdict RouteDispatch(Event source)
    {
        if (State.RoutingStatus != ServerChatHookStatus.Installed
            || (Receiving is null && !Commands.HasRegistrations && Forwarded is null))
            return DispatchVerdict.Forward;
        var chat = source.TryCast<ChatEvent>();
        if (chat is null) return DispatchVerdict.Forward;
        try
        {
            // Server-side or server-raised events are forwarded here; BeforeChat handles those
            // without a source connection.
            if (!BoltNetwork.isServer || chat.RaisedBy is null) return DispatchVerdict.Forward;
            // Text beginning with the notice prefix is forwarded without policy; IsPlainTextValid
            // refuses that prefix for server-authored lines.
            if (chat.Message?.StartsWith(NoticeProtocol.Prefix, StringComparison.Ordinal) is true)
                return DispatchVerdict.Forward;
            return ApplyGameChat(chat) ? DispatchVerdict.Forward : DispatchVerdict.Reject;
        }
        catch (Exception error)
        {
            // With only Forwarded observers registered, a read failure must not block delivery, so
            // the message is forwarded.
            if (Receiving is null && !Commands.HasRegistrations) return DispatchVerdict.Forward;
            ReportDispatchFailure(
                "Reading incoming chat routing context failed (" + error.GetType().FullName + ").");
            return DispatchVerdict.Reject;
        }
    }

    /// <summary>
    /// Shares the dispatch flag, so it is silent if any earlier dispatch failure was already
    /// logged.
    /// </summary>
    internal static void ReportReleaseFailure(Exception error)
    {
        ReportDispatchFailure(
            "Releasing rejected chat storage failed (" + error.GetType().FullName + ").");
    }

    /// <summary>
    /// Returns true to let the game show and relay the message, false to suppress it. The event
    /// fields are read once into locals, so later subscription changes do not affect this message.
    /// </summary>
    private static bool ApplyGameChat(ChatEvent source)
    {
        var handlers = Receiving;
        var observers = Forwarded;
        // With no handlers and no commands there is nothing to decide, so observers are told and
        // the message is kept.
        if (handlers is null && !Commands.HasRegistrations)
        {
            ObserveOnly(source, observers);
            return true;
        }
        // Event-field teardown may run off the game thread. Rejecting it is safer than resuming reception.
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
        {
            ReportDispatchFailure("The chat callback ran outside the loader's game thread.");
            return false;
        }
        ChatRequest? request = null;
        try
        {
            // Off the server, policy is skipped and the message proceeds.
            if (!BoltNetwork.isServer) return true;
            var message = source.Message;
            var registration = Commands.FindRegistration(message);
            if (handlers is null && registration is null)
            {
                ObserveOnly(source, observers);
                return true;
            }
            // The rate reservation is charged only when the text matches a command; a refused
            // reservation drops the message before handlers see it.
            request = ReadRequest(source, message);
            if (registration is not null && !Commands.TryReserveCommand(request.SourceSession)) return false;
            // Handlers run before command dispatch, so a rejection stops the command from ever
            // running.
            if (!ApplyPolicy(request, handlers)) return false;
            if (registration is not null)
            {
                Commands.Dispatch(request, registration);
                return false; // A command receives one id-free announcement; the literal request is never game chat.
            }
            // Observers hear only messages that passed policy and are not commands.
            NotifyForwarded(observers, request);
            return true;
        }
        catch (Exception error)
        {
            // Marks the request rejected before the finally block closes it, while Reject still
            // accepts decisions.
            request?.Reject();
            ReportDispatchFailure(
                "Reading chat context or running a policy handler failed (" + error.GetType().FullName + ").");
            return false;
        }
        finally { request?.Close(); }
    }

    /// <summary>Dispatches one client-originated message through the command path on the game thread.
    /// The request carries no claimed sender id, selects inline reply delivery when asked, and is
    /// exposed with <see cref="ChatRequestOrigin.ClientCommand"/>.</summary>
    internal static ClientCommandOutcome DispatchClientCommand(
        ServerSession session, string message, bool inlineReplies,
        out string? reportedReply, out bool rateLimited)
    {
        // Out values are set before any early return, so callers always read defined values.
        reportedReply = null;
        rateLimited = false;
        // A call from any thread other than the installer's is refused before any game state is
        // touched.
        if (!Commands.HooksInstalled
            || Environment.CurrentManagedThreadId != _ownerThreadId) return ClientCommandOutcome.Unavailable;
        ChatRequest? request = null;
        try
        {
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer) return ClientCommandOutcome.Unavailable;
            // Null when the session no longer maps to a live connection.
            var connection = ServerSessions.ResolveCurrent(session);
            if (connection is null) return ClientCommandOutcome.Unavailable;
            // Charge every authenticated reception before syntax, scope, or registration checks. This
            // is the important cost: a flood of garbage must not consume this dedicated server's tick.
            if (!Commands.TryReserveCommand(session)) { rateLimited = true; return ClientCommandOutcome.Unavailable; }
            var handlers = Receiving;
            var registration = Commands.FindRegistration(message);
            ulong? steam = null;
            var id = default(CSteamID);
            // A Steam id of zero counts as no registered id.
            if (GameServerManager.GetRegisteredClient(connection, ref id) && id.m_SteamID != 0)
                steam = id.m_SteamID;
            // Claimed sender id is 0 because a client command carries no sender claim.
            request = new ChatRequest(message, claimedSenderNetworkId: 0, connection.ConnectionId, steam, session,
                ChatRequestOrigin.ClientCommand) { InlineReplies = inlineReplies };
            // Policy runs before the registration check, so handlers see unknown commands too and
            // can reject them before NotFound.
            if (!ApplyPolicy(request, handlers)) return ClientCommandOutcome.RejectedByPolicy;
            if (registration is null) return ClientCommandOutcome.NotFound;
            // Any status not listed maps to Failed.
            switch (Commands.Dispatch(request, registration, out reportedReply))
            {
                case CommandStatus.Succeeded: return ClientCommandOutcome.Succeeded;
                case CommandStatus.InvalidArguments: return ClientCommandOutcome.InvalidArguments;
                case CommandStatus.Denied: return ClientCommandOutcome.Denied;
                case CommandStatus.Unavailable: return ClientCommandOutcome.Unavailable;
                default: return ClientCommandOutcome.Failed;
            }
        }
        catch (Exception error)
        {
            request?.Reject();
            ReportDispatchFailure(
                "Processing a client command failed (" + error.GetType().FullName + ").");
            return ClientCommandOutcome.Failed;
        }
        finally { request?.Close(); }
    }

    /// <summary>
    /// Calls each handler separately in subscription order and stops at the first rejection. With
    /// three handlers where the second rejects, the third never runs and the result is false. A
    /// handler exception propagates to the caller's catch.
    /// </summary>
    private static bool ApplyPolicy(ChatRequest request, Action<ChatRequest>? handlers)
    {
        if (handlers is null) return true;
        foreach (Action<ChatRequest> handler in Delegate.EnumerateInvocationList(handlers))
        {
            handler(request);
            if (request.IsRejected) return false;
        }
        return true;
    }

    /// <summary>
    /// Sender.PackedValue is copied as the unverified claim; the Steam id is set only when the game
    /// reports a registered client with a non-zero id.
    /// </summary>
    private static ChatRequest ReadRequest(ChatEvent source, string message)
    {
        var connection = source.RaisedBy;
        ulong? registeredSteamId = null;
        var id = default(CSteamID);
        if (connection is not null && GameServerManager.GetRegisteredClient(connection, ref id)
            && id.m_SteamID != 0)
            registeredSteamId = id.m_SteamID;
        return new ChatRequest(message, source.Sender.PackedValue,
            connection?.ConnectionId, registeredSteamId, ServerSessions.ResolveSource(connection));
    }

    /// <summary>
    /// Observation is best effort: it silently does nothing on the wrong thread and never affects
    /// delivery, since its caller always returns true.
    /// </summary>
    private static void ObserveOnly(ChatEvent source, Action<ChatRequest>? forwarded)
    {
        if (forwarded is null || Environment.CurrentManagedThreadId != _ownerThreadId) return;
        ChatRequest? request = null;
        try
        {
            if (!BoltNetwork.isServer) return;
            request = ReadRequest(source, source.Message);
            NotifyForwarded(forwarded, request);
        }
        catch (Exception error) { ReportForwardFailure(error); }
        finally { request?.Close(); }
    }

    /// <summary>
    /// Catches observer exceptions so an accepted message is still delivered.
    /// </summary>
    private static void NotifyForwarded(Action<ChatRequest>? forwarded, ChatRequest request)
    {
        if (forwarded is null) return;
        try { forwarded(request); }
        catch (Exception error) { ReportForwardFailure(error); }
    }

    private static void ReportForwardFailure(Exception error)
    {
        // Only the first observer failure is logged; logger exceptions are swallowed.
        if (Interlocked.Exchange(ref _reportedForwardFailure, 1) != 0) return;
        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Observing forwarded chat failed; the message was still delivered: " +
                error.GetType().FullName + ": " + error.Message);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Uses the two-argument ServerChatState constructor, which resets routing to NotAttempted;
    /// this is harmless because routing is published only after the chat hook's final state.
    /// </summary>
    private static void PublishState(ServerChatHookStatus status, string detail)
    {
        var snapshot = new ServerChatState(status, detail);
        Volatile.Write(ref _state, snapshot);
        Dortelio.Loader.Modding.SetService(ServiceKey, snapshot);
    }

    /// <summary>
    /// Copies the current chat hook status and detail so that only the routing half of the snapshot
    /// changes.
    /// </summary>
    private static void PublishRoutingState(ServerChatHookStatus status, string detail)
    {
        var existing = State;
        var snapshot = new ServerChatState(existing.Status, existing.Detail, status, detail);
        Volatile.Write(ref _state, snapshot);
        Dortelio.Loader.Modding.SetService(ServiceKey, snapshot);
    }

    private static void ReportDispatchFailure(string detail)
    {
        // Later failures are counted neither in the log nor elsewhere; only the first one is
        // written.
        if (Interlocked.Exchange(ref _reportedDispatchFailure, 1) != 0) return;
        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Server chat policy rejected a message: " + detail +
                " Further dispatch failures will not be logged.");
        }
        catch (Exception) { }
    }

    /// <summary>Queues one plain-text chat line from the server to a single connected session.</summary>
    public static ChatSendResult SendToSession(ServerSession recipient, string plainText)
    {
        // Sending needs both the chat hook and the session hooks installed.
        if (State.Status != ServerChatHookStatus.Installed || !ServerSessions.HooksInstalled)
            return ChatSendResult.Unavailable;
        // Only the installer's thread may create and send Bolt events.
        if (Environment.CurrentManagedThreadId != Volatile.Read(ref _ownerThreadId))
            return ChatSendResult.WrongThread;
        if (!IsPlainTextValid(plainText)) return ChatSendResult.InvalidMessage;
        ChatEvent? chat = null;
        var sent = false;
        try
        {
            // The running and server checks sit inside the try so that exceptions from them become
            // Failed.
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer) return ChatSendResult.NotServer;
            var connection = ServerSessions.ResolveCurrent(recipient);
            if (connection is null)
                return ServerSessions.HooksInstalled ? ChatSendResult.SessionUnavailable : ChatSendResult.Unavailable;
            chat = ChatEvent.Create(connection, ReliabilityModes.ReliableOrdered);
            // Sender id 0 matches the id-free form used for server-authored lines.
            chat.Sender = new NetworkId(0);
            chat.Message = plainText;
            // Resolves the session again after creating the event. If the pointer or connection id
            // changed, the session moved, and the unsent event is released in finally.
            var current = ServerSessions.ResolveCurrent(recipient);
            if (current is null || current.Pointer != connection.Pointer
                || current.ConnectionId != connection.ConnectionId)
                return ServerSessions.HooksInstalled ? ChatSendResult.SessionUnavailable : ChatSendResult.Unavailable;
            // Set before Send, so an exception from Send reports DeliveryUncertain and the event
            // is not freed as if it were unsent.
            sent = true;
            chat.Send();
            return ChatSendResult.Queued;
        }
        catch (Exception error)
        {
            ReportSendFailure(error);
            return sent ? ChatSendResult.DeliveryUncertain : ChatSendResult.Failed;
        }
        finally
        {
            // Only events that never reached Send are freed; a free failure is logged through the
            // send flag.
            if (chat is not null && !sent)
            {
                try { chat.FreeStorage(); }
                catch (Exception error) { ReportSendFailure(error); }
            }
        }
    }

    /// <summary>
    /// Rejects null, empty, overlong or notice-prefixed text, control characters, angle brackets,
    /// and line and paragraph separators. Surrogates must be paired: "a" followed by a lone high
    /// surrogate fails when ++i reaches the length, and a low surrogate without a preceding high
    /// one fails at once.
    /// </summary>
    internal static bool IsPlainTextValid(string text)
    {
        if (string.IsNullOrEmpty(text) || text.Length > MaxMessageLength
            || text.StartsWith(NoticeProtocol.Prefix, StringComparison.Ordinal))
            return false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (char.IsControl(ch) || ch is '<' or '>' or '\u2028' or '\u2029') return false;
            if (char.IsHighSurrogate(ch))
            {
                if (++i == text.Length || !char.IsLowSurrogate(text[i])) return false;
            }
            else if (char.IsLowSurrogate(ch)) return false;
        }
        return true;
    }

    private static void ReportSendFailure(Exception error)
    {
        // Only the first send failure is logged, and only the exception type name is included.
        if (Interlocked.Exchange(ref _reportedSendFailure, 1) != 0) return;
        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Server chat sending failed (" + error.GetType().FullName +
                "). Further send failures will not be logged.");
        }
        catch (Exception) { }
    }
}
/// <summary>Immutable status plus an install diagnostic.</summary>
public sealed class ServerChatState
{
    /// <summary>
    /// Defaults the routing half to NotAttempted for snapshots written by PublishState.
    /// </summary>
    internal ServerChatState(ServerChatHookStatus status, string detail)
        : this(status, detail, ServerChatHookStatus.NotAttempted, "Incoming chat routing has not been installed.")
    {
    }

    internal ServerChatState(ServerChatHookStatus status, string detail,
        ServerChatHookStatus routingStatus, string routingDetail)
    {
        Status = status; Detail = detail;
        RoutingStatus = routingStatus; RoutingDetail = routingDetail;
    }

    /// <summary>
    /// Status and Detail describe the chat callback hook; RoutingStatus and RoutingDetail describe
    /// the dispatch-gate route.
    /// </summary>
    public ServerChatHookStatus Status { get; }
    public string Detail { get; }
    public ServerChatHookStatus RoutingStatus { get; }
    public string RoutingDetail { get; }
}
/// <summary>One submitted chat message. The sender id is a claim, never a verified identity.</summary>
public sealed class ChatRequest
{
    private bool _rejected;
    /// <summary>
    /// Captured at construction, so only the thread that built the request can reject it.
    /// </summary>
    private readonly int _dispatchThreadId = Environment.CurrentManagedThreadId;
    /// <summary>
    /// Cleared by Close; after that, Reject refuses decisions while IsRejected keeps its value.
    /// </summary>
    private bool _acceptingDecisions = true;

    internal ChatRequest(string message, ulong claimedSenderNetworkId, uint? sourceConnectionId,
        ulong? registeredSteamId, ServerSession sourceSession,
        ChatRequestOrigin origin = ChatRequestOrigin.GameChat)
    {
        Message = message; ClaimedSenderNetworkId = claimedSenderNetworkId;
        SourceConnectionId = sourceConnectionId; SourceSession = sourceSession;
        // ReceivedAt is the UTC time the request object was built, not a timestamp taken from the
        // network.
        RegisteredSteamId = registeredSteamId; ReceivedAt = DateTimeOffset.UtcNow; Origin = origin;
    }

    public string Message { get; }
    public ChatRequestOrigin Origin { get; }
    /// <summary>Registry-command replies travel in the reliable CommandResult rather than a id-free
    /// notice. Selected before the command's synchronous handler runs; ignored by other observers.</summary>
    internal bool InlineReplies { get; init; }
    /// <summary>Wire sender id; useful routing context but not proven by Bolt 1.5.0r6.</summary>
    public ulong ClaimedSenderNetworkId { get; }
    /// <summary>Current-dispatch Bolt transport id when the accepting event was raised by a client.</summary>
    public uint? SourceConnectionId { get; }
    /// <summary>Stable direct session for connection-id recycling. Missing for an unregistered observer.</summary>
    public ServerSession SourceSession { get; }
    /// <summary>Registered Steam id for this connection snapshot when the game has one.</summary>
    public ulong? RegisteredSteamId { get; }
    public DateTimeOffset ReceivedAt { get; }
    /// <summary>
    /// Volatile read, so a rejection written by Reject is seen by the dispatcher's check after each
    /// handler.
    /// </summary>
    public bool IsRejected => Volatile.Read(ref _rejected);

    /// <summary>Rejects a live request from the loader's game thread. Returns false after the request has
    /// closed, foreign-thread, or cross-thread cleanup begins.</summary>
    public bool Reject()
    {
        // Returns false without changing the request on a foreign thread or after Close, so late
        // or cross-thread callers cannot change a finished decision.
        if (Environment.CurrentManagedThreadId != _dispatchThreadId || !_acceptingDecisions) return false;
        Volatile.Write(ref _rejected, true);
        return true;
    }

    /// <summary>
    /// Called in the dispatch paths' finally blocks, so a handler that keeps the request cannot
    /// reject it later.
    /// </summary>
    internal void Close() => _acceptingDecisions = false;
}
