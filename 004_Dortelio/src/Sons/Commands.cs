/*
 * Routes slash-prefixed chat text to registered commands along two paths. Session commands arrive
 * as ChatRequest objects: FindRegistration resolves the name, TryReserveCommand applies
 * per-session and global token buckets, and Dispatch runs Execute, sends the reply on the
 * registration's channel and raises Completed. Execute validates the text and reads the sender's
 * identity, then authorizes, re-reads the identity, and runs the callback only if nothing changed.
 * Host commands come from a Harmony prefix on ChatBox.SendLine or from DispatchHostClientCommand,
 * and they run through ExecuteHost only on the thread that installed the patch. Both registries
 * share SyncRoot, and disposing a registration removes only that registration.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using BoltInternal;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Dortelio.Loader;
using SonsSdk.Networking;
using Steamworks;
using TheForest.UI;
using TheForest.UI.Multiplayer;
using UnityEngine;

namespace Dortelio.Sons;

public static class Commands
{
    public const int MaxNameLength = 64;
    public const int MaxMessageLength = 4096;

    /// <summary>
    /// The per-session bucket holds up to 8 commands and refills at 4 per second. The global
    /// bucket, which every session shares, holds 64 and refills at 32 per second.
    /// </summary>
    private const int SessionCommandBurst = 8;
    private const int SessionCommandsPerSecond = 4;
    private const int GlobalCommandBurst = 64;
    private const int GlobalCommandsPerSecond = 32;

    private static readonly object SyncRoot = new();
    /// <summary>
    /// OrdinalIgnoreCase makes "/Heal" and "/heal" the same command. It also backs the
    /// ReadOnlySpan&lt;char&gt; alternate lookup, which finds names without allocating a substring.
    /// </summary>
    private static readonly Dictionary<string, Registration> Registrations = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Budgets are keyed by session object identity, and an entry goes away when its session is
    /// collected.
    /// </summary>
    private static readonly ConditionalWeakTable<ServerSession, CommandBudget> SessionBudgets = new();

    // These are intentionally coarse abuse guards.
    private static double _globalTokens = GlobalCommandBurst;
    /// <summary>
    /// Zero means the global bucket has not been stamped yet, so the first Refill adds nothing and
    /// only records the time.
    /// </summary>
    private static long _globalRefillAt;
    /// <summary>
    /// ReportFailure flips this to 1 once, so only the first callback failure is logged.
    /// </summary>
    private static int _reportedFailure;
    /// <summary>
    /// Only the first InstallHostHarmonyPatch call does anything, even if that attempt failed.
    /// </summary>
    private static int _hostInstallationAttempted;
    /// <summary>
    /// Thread that installed the host patch. Host commands run only when invoked on this thread.
    /// </summary>
    private static int _hostOwnerThreadId;
    private static int _hostHookInstalled;
    /// <summary>
    /// This registry is separate from Registrations, so a host command and a session command can
    /// share a name.
    /// </summary>
    private static readonly Dictionary<string, HostRegistration> HostRegistrations = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True when client chat ingress and every guarded venue that can publish a
    /// server command reply are installed. Host commands additionally need
    /// HostHooksInstalled.
    /// </summary>
    public static bool HooksInstalled => ServerChat.State.Status == ServerChatHookStatus.Installed && ServerSessions.HooksInstalled;

    /// <summary>
    /// Raised when a session chat command reaches a terminal result. Host
    /// commands do not raise this session-oriented event.
    /// Callback exceptions are isolated per subscriber.
    /// </summary>
    public static event Action<CommandCompletion> Completed;

    /// <summary>
    /// Registers a server-owned command. A reply is sent only to the source
    /// player. Names are matched case-insensitively.
    /// The name must contain 1-64 ASCII letters, digits, dots, underscores or
    /// hyphens.
    /// </summary>
    public static IDisposable Register(string name, Func<CommandContext, bool> authorize, Func<CommandContext, CommandResult> execute) =>
        Register(name, authorize, execute, CommandReplyChannel.NegotiatedNotice);

    /// <summary>
    /// Registers a server-owned command with an explicit reply channel.
    /// GameChat requires server chat routing to be installed. InlineOnly
    /// returns the result only to an originating client command that accepts
    /// inline replies.
    /// Command text is chat-visible by design. Do not place secrets in a command
    /// or its name.
    /// </summary>
    public static IDisposable Register(string name, Func<CommandContext, bool> authorize, Func<CommandContext, CommandResult> execute, CommandReplyChannel replyChannel)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(authorize);
        ArgumentNullException.ThrowIfNull(execute);
        // Enum.IsDefined rejects integers cast to CommandReplyChannel that match no member.
        if (!Enum.IsDefined(replyChannel))
        {
            throw new ArgumentOutOfRangeException(nameof(replyChannel));
        }

        ValidateName(name);
        // Only GameChat and InlineOnly names are compared with compatibility-mod commands; a
        // NegotiatedNotice command may share a name with one.
        if (replyChannel is CommandReplyChannel.GameChat or CommandReplyChannel.InlineOnly)
        {
            CheckLegacyName(name);
        }

        // The registration object is the returned handle, and disposing it unregisters the name.
        var registration = new Registration(name, authorize, execute, replyChannel);
        lock (SyncRoot)
        {
            // TryAdd under the lock makes a duplicate name in any letter case fail instead of
            // replacing the existing entry.
            if (!Registrations.TryAdd(name, registration))
            {
                throw new InvalidOperationException("That command name is already registered.");
            }
        }

        return registration;
    }

    private static void ValidateName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Example: "" and a 65-character name throw here, while "tp.home_2" passes both checks.
        if (name.Length is 0 or > MaxNameLength)
        {
            throw new ArgumentException("Command names must contain between 1 and 64 characters.", nameof(name));
        }

        foreach (var ch in name)
        {
            if (!IsNameCharacter(ch))
            {
                throw new ArgumentException("Command names may contain only ASCII letters, digits, dots, underscores and hyphens.", nameof(name));
            }
        }
    }

    private static void CheckLegacyName(string name)
    {
        // A null table means there is nothing to clash with. The keys are compared
        // case-insensitively, matching this registry's own comparer.
        var legacy = SonsSdk.Networking.ServerCommands.Commands;
        if (legacy is not null)
        {
            foreach (var candidate in legacy.Keys)
            {
                if (string.Equals(name, candidate, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("That command name is already registered by a compatibility mod.");
                }
            }
        }
    }

    internal static bool HasRegistrations
    {
        get
        {
            lock (SyncRoot)
            {
                return Registrations.Count != 0;
            }
        }
    }

    /// <summary>
    /// Returns null for text that is not a well-formed command, or for a name with no session
    /// registration.
    /// </summary>
    internal static Registration FindRegistration(string message)
    {
        var nameEnd = FindNameEnd(message);
        if (nameEnd < 0)
        {
            return null;
        }

        lock (SyncRoot)
        {
            // The span skips the '/' and has length nameEnd - 1. For "/heal me", nameEnd is 5, so
            // the lookup key is "heal".
            return Registrations.GetAlternateLookup<ReadOnlySpan<char>>().TryGetValue(message.AsSpan(1, nameEnd - 1), out var registration)
                ? registration
                : null;
        }
    }

    /// <summary>
    /// Takes one token from both the global and the session bucket, or from neither; a stale or
    /// null session never consumes tokens.
    /// </summary>
    internal static bool TryReserveCommand(ServerSession session)
    {
        if (session is null || !session.IsCurrent)
        {
            return false;
        }

        var now = Stopwatch.GetTimestamp();
        Refill(ref _globalTokens, ref _globalRefillAt, GlobalCommandBurst, GlobalCommandsPerSecond, now);
        // A session's first budget starts full at 8 tokens.
        var budget = SessionBudgets.GetValue(session, static _ => new CommandBudget());
        Refill(ref budget.Tokens, ref budget.RefillAt, SessionCommandBurst, SessionCommandsPerSecond, now);
        // Both buckets are refilled before the check, and nothing is deducted unless each has a
        // whole token, so a refused command leaves both counts as they were.
        if (_globalTokens < 1 || budget.Tokens < 1)
        {
            return false;
        }

        _globalTokens -= 1;
        budget.Tokens -= 1;
        return true;
    }

    /// <summary>
    /// Adds perSecond tokens per elapsed second since the last stamp, capped at burst, then stamps
    /// now. Example: at 4 per second, 250 ms adds 1.0 token. Because every call restamps, each
    /// interval is counted once.
    /// </summary>
    private static void Refill(ref double tokens, ref long refillAt, int burst, int perSecond, long now)
    {
        // The first call (refillAt 0) only records the time; the starting tokens come from the
        // initializers.
        if (refillAt != 0 && now > refillAt)
        {
            tokens = Math.Min(burst, tokens + ((now - refillAt) * ((double)perSecond / Stopwatch.Frequency)));
        }

        refillAt = now;
    }

    internal static CommandStatus Dispatch(ChatRequest request, Registration registration)
    {
        return Dispatch(request, registration, out _);
    }

    /// <summary>
    /// reportedReply exposes the reply text even for InlineOnly, where this method sends nothing
    /// itself.
    /// </summary>
    internal static CommandStatus Dispatch(ChatRequest request, Registration registration, out string reportedReply)
    {
        ServerIdentitySnapshot identity = null;
        IdentityReadStatus? identityStatus = null;
        CommandResult result;
        try
        {
            result = Execute(request, registration, out identity, out identityStatus);
        }
        catch (Exception error)
        {
            ReportFailure(error);
            result = new CommandResult(CommandStatus.Failed, "The command could not be completed.");
        }

        reportedReply = result.Reply;

        NoticeSendResult? noticeStatus = null;
        NoticeDelivery noticeDelivery = null;
        ChatSendResult? chatStatus = null;
        // Nothing is sent for a null reply or on InlineOnly; an empty string is still sent.
        if (result.Reply is not null && registration.ReplyChannel is not CommandReplyChannel.InlineOnly)
        {
            if (registration.ReplyChannel == CommandReplyChannel.GameChat)
            {
                // GameChat has no tracked send, so a tracking request is reported as
                // UnsupportedTracking and no chat line is sent.
                chatStatus = result.TrackReply
                    ? ChatSendResult.UnsupportedTracking
                    : ServerChat.SendToSession(request.SourceSession, result.Reply);
            }
            else
            {
                noticeStatus = result.TrackReply
                    ? ServerNotices.SendTrackedToSession(request.SourceSession, result.Reply, out noticeDelivery)
                    : ServerNotices.SendToSession(request.SourceSession, result.Reply);
            }
        }

        // The delegate is read once, so subscribers added meanwhile don't affect this call; with
        // none, no completion is built.
        var completed = Completed;
        if (completed is null)
        {
            return result.Status;
        }

        var completion = new CommandCompletion(
            registration.Name,
            request.SourceSession,
            identity,
            identityStatus,
            result.Status,
            noticeStatus,
            request.ReceivedAt,
            noticeDelivery,
            chatStatus);
        // Each subscriber runs in its own try, so a throwing handler does not stop later handlers.
        foreach (var subscriber in completed.GetInvocationList().Cast<Action<CommandCompletion>>())
        {
            try
            {
                subscriber(completion);
            }
            catch (Exception error)
            {
                ReportFailure(error);
            }
        }

        return result.Status;
    }

    /// <summary>
    /// Checks run in this order: InlineOnly origin, input text, hooks, first identity read,
    /// authorization, second identity read. The callback runs only if all of them pass.
    /// </summary>
    private static CommandResult Execute(
        ChatRequest request,
        Registration registration,
        out ServerIdentitySnapshot identity,
        out IdentityReadStatus? identityStatus)
    {
        identity = null;
        identityStatus = null;
        // An InlineOnly command is Unavailable unless the request is a client command that accepts
        // inline replies; the input text is not checked first.
        if (registration.ReplyChannel == CommandReplyChannel.InlineOnly &&
            (request.Origin != ChatRequestOrigin.ClientCommand || !request.InlineReplies))
        {
            return Unavailable();
        }

        if (!IsInputValid(request.Message))
        {
            return new CommandResult(CommandStatus.InvalidArguments, "Command input is invalid.");
        }

        if (!CanExecute(registration))
        {
            return Unavailable();
        }

        // The read status is kept even on failure, so the completion can report why.
        var identityRead = ServerSessions.TryReadIdentity(request.SourceSession, out identity, out var firstStatus);
        identityStatus = firstStatus;
        if (!identityRead)
        {
            return Unavailable();
        }

        var nameEnd = FindNameEnd(request.Message);
        // Arguments are the raw text after the single space or tab that ends the name: "/heal"
        // gives "", and "/heal  5" gives " 5".
        var arguments = nameEnd == request.Message.Length ? string.Empty : request.Message[(nameEnd + 1)..];
        var context = new CommandContext(registration.Name, arguments, identity, request.ReceivedAt, request.Origin);
        if (!registration.Authorize(context))
        {
            return new CommandResult(CommandStatus.Denied, "You are not allowed to use this command.");
        }

        // The second read catches any session, identity or role change made while authorize ran.
        // Its status replaces the first.
        var revalidatedRead = ServerSessions.TryReadIdentity(request.SourceSession, out var revalidated, out var secondStatus);
        identityStatus = secondStatus;
        // Hooks and chat routing are re-checked as well, because they gate whether a reply can be
        // published.
        if (!CanExecute(registration) || !revalidatedRead || !SameIdentity(identity, revalidated))
        {
            return Unavailable();
        }

        // A callback that returns null counts as Failed.
        return registration.Execute(context) ?? new CommandResult(CommandStatus.Failed, "The command could not be completed.");
    }

    private static CommandResult Unavailable() => new(CommandStatus.Unavailable, "The command is not available for this session.");

    /// <summary>
    /// GameChat also needs chat routing installed; every other channel needs only HooksInstalled.
    /// </summary>
    private static bool CanExecute(Registration registration)
    {
        return HooksInstalled && (registration.ReplyChannel != CommandReplyChannel.GameChat || ServerChat.State.RoutingStatus == ServerChatHookStatus.Installed);
    }

    // Identity is re-read after authorization; any change in session, identity
    // or role invalidates the command instead of executing it.
    private static bool SameIdentity(ServerIdentitySnapshot first, ServerIdentitySnapshot second)
    {
        return ReferenceEquals(first.Session, second.Session)
            && first.GameSteamId == second.GameSteamId
            && first.IdentitySource == second.IdentitySource
            && first.RegisteredSteamId == second.RegisteredSteamId
            && first.RoleStatus == second.RoleStatus
            && first.StoredRole == second.StoredRole;
    }

    /// <summary>
    /// Returns the index of the first space or tab after the name, or message.Length if there is
    /// none. Returns -1 for null or empty text, a missing leading '/', an empty name, a disallowed
    /// character or an over-long name. Example: "/tp home" returns 3.
    /// </summary>
    private static int FindNameEnd(string message)
    {
        if (string.IsNullOrEmpty(message) || message[0] != '/' || message.Length == 1)
        {
            return -1;
        }

        var index = 1;
        // A tab ends the command name just like a space.
        while (index < message.Length && message[index] is not (' ' or '\t'))
        {
            // Rejects as soon as a 65th name character is seen, while a 64-character name that
            // ends the text still passes.
            if (index > MaxNameLength || !IsNameCharacter(message[index]))
            {
                return -1;
            }

            index++;
        }

        // Text such as "/ x" stops at index 1, so an empty name is rejected.
        return index == 1 ? -1 : index;
    }

    /// <summary>
    /// This is the same character set that ValidateName enforces, so every registered name can be
    /// parsed out of chat text.
    /// </summary>
    private static bool IsNameCharacter(char value) => value is
        (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '.' or '_' or '-';

    internal static bool IsCommandTextValid(string message)
    {
        return FindNameEnd(message) >= 0 && IsInputValid(message);
    }

    internal static string ReadName(string message)
    {
        var nameEnd = FindNameEnd(message);
        // The name without the slash, in the sender's letter case.
        return nameEnd < 0 ? null : message[1..nameEnd];
    }

    /// <summary>
    /// Rejects text over 4096 UTF-16 units, control characters other than tab (so newlines fail),
    /// U+2028 and U+2029, and unpaired surrogates.
    /// </summary>
    private static bool IsInputValid(string message)
    {
        if (message.Length > MaxMessageLength)
        {
            return false;
        }

        for (var index = 0; index < message.Length; index++)
        {
            var character = message[index];
            // && binds tighter than ||, so this reads: a control character other than tab, or one
            // of the two separators.
            if (char.IsControl(character) && character != '\t' || character is '\u2028' or '\u2029')
            {
                return false;
            }

            if (char.IsHighSurrogate(character))
            {
                // A high surrogate must be directly followed by a low one; the pre-increment
                // consumes the pair.
                if (++index == message.Length || !char.IsLowSurrogate(message[index]))
                {
                    return false;
                }

                continue;
            }

            // A low surrogate reaching this check had no high surrogate before it.
            if (char.IsLowSurrogate(character))
            {
                return false;
            }
        }

        return true;
    }

    private static void ReportFailure(Exception error)
    {
        // Exchange lets exactly one caller on any thread log; later failures stay silent. Only the
        // exception type is logged.
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0)
        {
            return;
        }

        try
        {
            RuntimeEntryPoint.LogSource?.LogWarning("Server command callback failed (" + error.GetType().FullName + "). Further command callback failures will not be logged.");
        }
        catch (Exception)
        {
            // Runtime teardown can make BepInEx logging unusable.
        }
    }

    /// <summary>
    /// True only after the listen-host chat input hook is installed.
    /// </summary>
    public static bool HostHooksInstalled => Volatile.Read(ref _hostHookInstalled) == 1;

    /// <summary>
    /// Registers a command for a listen-host's own chat input. A reply is shown
    /// as a local chat line for the host.
    /// </summary>
    public static IDisposable RegisterHost(string name, Func<HostCommandContext, bool> authorize, Func<HostCommandContext, CommandResult> execute)
    {
        // A null name is rejected here first, before the callback checks.
        ValidateName(name);
        ArgumentNullException.ThrowIfNull(authorize);
        ArgumentNullException.ThrowIfNull(execute);
        // Host names are always compared with compatibility-mod commands, whatever the channel.
        CheckLegacyName(name);
        var registration = new HostRegistration(name, authorize, execute);
        lock (SyncRoot)
        {
            if (!HostRegistrations.TryAdd(name, registration))
            {
                throw new InvalidOperationException("That host command name is already registered.");
            }
        }

        return registration;
    }

    internal static void InstallHostHarmonyPatch(HarmonySupportSnapshot support, Action<string> addStartupWarning)
    {
        if (Interlocked.Exchange(ref _hostInstallationAttempted, 1) != 0)
        {
            return;
        }

        // When the Harmony support check fails, the hook is never installed and HostHooksInstalled
        // stays false.
        if (support is null || !support.SafeForHarmonyPatches)
        {
            addStartupWarning?.Invoke("Listen-host command input hook was not installed: " + (support?.Detail ?? "Harmony support information is unavailable."));
            return;
        }

        // The owner thread is recorded before patching; BeforeHostChat and
        // DispatchHostClientCommand compare against it.
        _hostOwnerThreadId = Environment.CurrentManagedThreadId;
        try
        {
            var method = AccessTools.Method(typeof(ChatBox), nameof(ChatBox.SendLine), new[] { typeof(string) });
            if (method is null)
            {
                throw new MissingMethodException(typeof(ChatBox).FullName, nameof(ChatBox.SendLine) + "(string)");
            }

            // Priority.Last runs this prefix after other prefixes, so __runOriginal shows whether
            // an earlier prefix already skipped SendLine.
            new Harmony("com.example.sotf.endnightloader.sons-host-commands").Patch(
                method,
                prefix: new HarmonyMethod(typeof(Commands), nameof(BeforeHostChat)) { priority = Priority.Last });
            // Set only after Patch returns. If Patch throws, the flag stays 0 and the prefix
            // passes every line through.
            Volatile.Write(ref _hostHookInstalled, 1);
        }
        catch (Exception error)
        {
            addStartupWarning?.Invoke("Listen-host command input hook failed; native patch state is uncertain: " + error);
        }
    }

    /// <summary>
    /// Harmony prefix for SendLine, where __0 is the line text. Returning true lets the line be
    /// sent and false swallows it. Non-commands and unregistered names pass through unchanged.
    /// </summary>
    private static bool BeforeHostChat(ChatBox __instance, string __0, bool __runOriginal)
    {
        if (!__runOriginal || !HostHooksInstalled)
        {
            return true;
        }

        var nameEnd = FindNameEnd(__0);
        if (nameEnd < 0)
        {
            return true;
        }

        HostRegistration registration;
        lock (SyncRoot)
        {
            if (!HostRegistrations.GetAlternateLookup<ReadOnlySpan<char>>().TryGetValue(__0.AsSpan(1, nameEnd - 1), out registration))
            {
                return true;
            }
        }

        // A registered command arriving off the owner thread is consumed
        // without running.
        if (Environment.CurrentManagedThreadId != Volatile.Read(ref _hostOwnerThreadId))
        {
            // A registered command seen on another thread is swallowed without running.
            return false;
        }

        try
        {
            // Outside a running listen-host server, including on dedicated servers, the line goes
            // out as normal chat.
            if (!BoltNetwork.isRunning || !BoltNetwork.isServer
                || !global::Sons.Multiplayer.GameServerManager.HasDedicatedState
                || global::Sons.Multiplayer.GameServerManager.IsDedicatedServer)
            {
                return true;
            }

            // A stale chat box or an unresolved host player swallows the line without running the
            // command.
            if (!IsCurrentHostChatBox(__instance)
                || !LocalHost.TryGetPlayer(out var player))
            {
                return false;
            }

            CommandResult result;
            try
            {
                result = ExecuteHost(__0, nameEnd, registration, player);
            }
            catch (Exception error)
            {
                ReportFailure(error);
                result = new CommandResult(CommandStatus.Failed, "The command could not be completed.");
            }

            // The reply is shown only if it is untracked and valid plain text, and both the player
            // and the chat box are still current after the callback ran.
            if (!result.TrackReply
                && ServerChat.IsPlainTextValid(result.Reply)
                && player.IsCurrent
                && IsCurrentHostChatBox(__instance))
            {
                __instance.AddLine(default, result.Reply, true);
            }
        }
        catch (Exception error)
        {
            // Any other failure still swallows the line, because the method falls through to
            // return false.
            ReportFailure(error);
        }

        return false;
    }

    /// <summary>
    /// Follows Execute's order: input check, currency, authorize, currency again, run. The chat-box
    /// path passes no world, so only the player's currency is checked there.
    /// </summary>
    private static CommandResult ExecuteHost(string message, int nameEnd, HostRegistration registration, HostPlayer player, WorldRecordContext world = null)
    {
        if (!IsInputValid(message))
        {
            return new CommandResult(CommandStatus.InvalidArguments, "Command input is invalid.");
        }

        if (!player.IsCurrent || (world is not null && !world.IsCurrent))
        {
            return Unavailable();
        }

        var arguments = nameEnd == message.Length ? string.Empty : message[(nameEnd + 1)..];
        var context = new HostCommandContext(registration.Name, arguments, player, DateTimeOffset.UtcNow);
        if (!registration.Authorize(context))
        {
            return new CommandResult(CommandStatus.Denied, "You are not allowed to use this command.");
        }

        if (!player.IsCurrent || (world is not null && !world.IsCurrent))
        {
            return Unavailable();
        }

        return registration.Execute(context) ?? new CommandResult(CommandStatus.Failed, "The command could not be completed.");
    }

    internal static ClientCommandOutcome DispatchHostClientCommand(string message, HostPlayer player, WorldRecordContext world, out string reply, out bool replyTruncated)
    {
        reply = null;
        replyTruncated = false;
        // Host commands from this path run only after the hook is installed and only on the owner
        // thread.
        if (!HostHooksInstalled || Environment.CurrentManagedThreadId != Volatile.Read(ref _hostOwnerThreadId))
        {
            return ClientCommandOutcome.Unavailable;
        }

        if (!NoticeProtocol.IsCommandValid(message))
        {
            return ClientCommandOutcome.InvalidArguments;
        }

        try
        {
            if (player is null || world is null || !player.IsCurrent || !world.IsCurrent)
            {
                return ClientCommandOutcome.Unavailable;
            }

            var nameEnd = FindNameEnd(message);
            HostRegistration registration;
            lock (SyncRoot)
            {
                var lookup = HostRegistrations.GetAlternateLookup<ReadOnlySpan<char>>();
                if (!lookup.TryGetValue(message.AsSpan(1, nameEnd - 1), out registration))
                {
                    return ClientCommandOutcome.NotFound;
                }
            }

            var result = ExecuteHost(message, nameEnd, registration, player, world);
            // Tracked replies produce no inline text. Untracked ones go through LimitCommandReply,
            // which reports any truncation.
            if (!result.TrackReply)
            {
                reply = NoticeProtocol.LimitCommandReply(result.Reply, out replyTruncated);
            }

            // Statuses without a direct mapping, such as Failed, become
            // ClientCommandOutcome.Failed.
            return result.Status switch
            {
                CommandStatus.Succeeded => ClientCommandOutcome.Succeeded,
                CommandStatus.InvalidArguments => ClientCommandOutcome.InvalidArguments,
                CommandStatus.Denied => ClientCommandOutcome.Denied,
                CommandStatus.Unavailable => ClientCommandOutcome.Unavailable,
                _ => ClientCommandOutcome.Failed,
            };
        }
        catch (Exception error)
        {
            ReportFailure(error);
            return ClientCommandOutcome.Failed;
        }
    }

    /// <summary>
    /// True only when this wrapper and the HUD's current chat box are both alive and point to the
    /// same native object. The Unity bool operator detects destroyed objects.
    /// </summary>
    private static bool IsCurrentHostChatBox(ChatBox chat)
    {
        if (chat is null || chat.WasCollected || !chat)
        {
            return false;
        }

        var hud = HudGui._instance;
        if (hud is null || hud.WasCollected || !hud)
        {
            return false;
        }

        var current = hud.Chatbox;
        return current is not null
            && !current.WasCollected
            && current && current.Pointer == chat.Pointer;
    }

    /// <summary>
    /// Fields rather than properties, so Refill can take them by ref.
    /// </summary>
    private sealed class CommandBudget
    {
        public double Tokens = SessionCommandBurst;
        public long RefillAt;
    }

    /// <summary>
    /// Dispose removes the entry only while the name still maps to this instance, so an old handle
    /// cannot remove a later registration and repeated Dispose calls do nothing.
    /// </summary>
    internal sealed class Registration(string name, Func<CommandContext, bool> authorize, Func<CommandContext, CommandResult> execute, CommandReplyChannel replyChannel) : IDisposable
    {
        internal string Name { get; } = name;
        internal Func<CommandContext, bool> Authorize { get; } = authorize;
        internal Func<CommandContext, CommandResult> Execute { get; } = execute;
        internal CommandReplyChannel ReplyChannel { get; } = replyChannel;

        public void Dispose()
        {
            lock (SyncRoot)
            {
                if (Registrations.TryGetValue(Name, out var current) && ReferenceEquals(current, this))
                {
                    Registrations.Remove(Name);
                }
            }
        }
    }

    /// <summary>
    /// Dispose has the same rule for host commands: it removes the entry only if the name still
    /// maps to this instance.
    /// </summary>
    private sealed class HostRegistration(string name, Func<HostCommandContext, bool> authorize, Func<HostCommandContext, CommandResult> execute) : IDisposable
    {
        internal string Name { get; } = name;
        internal Func<HostCommandContext, bool> Authorize { get; } = authorize;
        internal Func<HostCommandContext, CommandResult> Execute { get; } = execute;

        public void Dispose()
        {
            lock (SyncRoot)
            {
                if (HostRegistrations.TryGetValue(Name, out var current) && ReferenceEquals(current, this))
                {
                    HostRegistrations.Remove(Name);
                }
            }
        }
    }
}
