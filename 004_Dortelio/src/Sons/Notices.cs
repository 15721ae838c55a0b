/*
 * Carries short server notices, client commands and messenger traffic as string frames, and tracks
 * each item's progress. NoticeProtocol builds JSON frames behind a fixed prefix, capped at 1024
 * UTF-8 bytes, and MessengerWire checks messenger payloads by kind. Messenger, ClientCommands and
 * the peer and state types form the public surface, and they forward session and sending work to
 * ServerNotices. Delivery and command objects hold an immutable state snapshot that is replaced
 * whole and no longer changes once it is terminal, with deadlines on the monotonic tick counter.
 * NoticeDisplay queues notice text and, from Tick, shows at most one entry on the HUD every six
 * seconds, reporting each outcome through a callback.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Dortelio.Loader;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Sons
{
    /// <summary>
    /// Immutable description of one remote connection: the native connection handle stays internal,
    /// while the id, the optional registered Steam ID, the session and the four capability flags
    /// are public.
    /// </summary>
    public sealed class NoticePeer
    {
        internal NoticePeer(
            IntPtr connection,
            uint connectionId,
            ulong? registeredSteamId,
            ServerSession session,
            bool supportsReceipts,
            bool supportsCommands,
            bool supportsCommandReplies,
            bool supportsMessenger)
        {
            Connection = connection;
            ConnectionId = connectionId;
            RegisteredSteamId = registeredSteamId;
            Session = session;
            SupportsReceipts = supportsReceipts;
            SupportsCommands = supportsCommands;
            SupportsCommandReplies = supportsCommandReplies;
            SupportsMessenger = supportsMessenger;
        }

        internal IntPtr Connection { get; }
        public uint ConnectionId { get; }
        public ulong? RegisteredSteamId { get; }
        public ServerSession Session { get; }
        public bool SupportsReceipts { get; }
        public bool SupportsCommands { get; }
        public bool SupportsCommandReplies { get; }
        public bool SupportsMessenger { get; }
    }

    /// <summary>
    /// Immutable record of a notice's text and the time it was received; NoticeId is optional and
    /// defaults to null.
    /// </summary>
    public sealed class ServerNotice
    {
        internal ServerNotice(string message, DateTimeOffset receivedAt, Guid? noticeId = null)
        {
            Message = message;
            ReceivedAt = receivedAt;
            NoticeId = noticeId;
        }

        public string Message { get; }
        public DateTimeOffset ReceivedAt { get; }
        public Guid? NoticeId { get; }
    }

    /// <summary>
    /// Public messenger entry point. At most one policy handler is registered at a time, and Handle
    /// routes requests to it; received messages and completed results are passed on to event
    /// subscribers.
    /// </summary>
    public static class Messenger
    {
        /// <summary>
        /// These limits are UTF-8 byte counts checked by MessengerWire: message text is capped at
        /// 256 bytes and a whole encoded payload at 512.
        /// </summary>
        public const int MaxTextBytes = 256;
        public const int MaxPayloadBytes = 512;
        public const int MaxPendingRequests = 8;
        private static Func<MessengerRequest, MessengerResult> _handler;
        /// <summary>
        /// One-shot flags for ReportFailure: each is 0 until the first failure in its area is
        /// logged and then stays 1, so a handler or subscriber that keeps throwing logs a single
        /// warning.
        /// </summary>
        private static int _reportedPolicyFailure;
        private static int _reportedReceiveFailure;

        public static event Action<MessengerMessage> Received;
        public static event Action<MessengerResult> Completed;
        public static bool IsAvailable { get { return ServerNotices.MessengerAvailable; } }

        public static bool TryGetCurrentSession(out Guid sessionId)
        {
            return ServerNotices.TryGetCurrentMessengerSession(out sessionId, true);
        }

        /// <summary>
        /// Installs the handler only if none is set, using a compare-exchange so that two
        /// concurrent callers cannot both succeed; the loser gets InvalidOperationException.
        /// Disposing the returned object unregisters the handler.
        /// </summary>
        public static IDisposable RegisterHandler(Func<MessengerRequest, MessengerResult> handler)
        {
            ArgumentNullException.ThrowIfNull(handler);
            if (Interlocked.CompareExchange(ref _handler, handler, null) != null)
            {
                throw new InvalidOperationException("A messenger handler is already registered.");
            }
            return new Registration(handler);
        }

        public static bool TrySubmit(string channel, string target, string text, out Guid id, out string detail)
        {
            return ServerNotices.SubmitMessenger(channel, target, text, out id, out detail);
        }

        public static NoticeSendResult SendToSession(
            ServerSession recipient,
            MessengerMessage message)
        {
            return ServerNotices.SendMessengerToSession(recipient, message);
        }

        public static NoticeSendResult SendToHost(
            HostPlayer recipient,
            WorldRecordContext world,
            MessengerMessage message)
        {
            return ServerNotices.SendMessengerToHost(recipient, world, message);
        }

        /// <summary>
        /// A volatile read, so a handler set or cleared on another thread is seen without locking.
        /// </summary>
        internal static bool HasHandler
        {
            get { return Volatile.Read(ref _handler) != null; }
        }

        /// <summary>
        /// Handler faults never escape. A missing handler, a thrown exception, a null result, a
        /// result with a different id, or a detail that fails ValidDetail each become a rejected
        /// result that carries the request's id.
        /// </summary>
        internal static MessengerResult Handle(MessengerRequest request)
        {
            Func<MessengerRequest, MessengerResult> handler = Volatile.Read(ref _handler);
            if (handler == null) return new MessengerResult(request.Id, false, "Messenger policy is unavailable.");
            try
            {
                MessengerResult result = handler(request);
                // Example: a handler that accepts with a 200-character detail fails the 128-byte
                // detail check, and the generic failure result replaces its answer.
                if (result != null && result.Id == request.Id && MessengerWire.ValidDetail(result.Detail))
                {
                    return result;
                }
            }
            catch (Exception error)
            {
                ReportFailure(ref _reportedPolicyFailure, "policy", error);
            }
            return new MessengerResult(request.Id, false, "Messenger handling failed.");
        }

        /// <summary>
        /// Calls subscribers one at a time instead of invoking the multicast delegate, so one
        /// subscriber that throws does not stop the rest.
        /// </summary>
        internal static void DispatchReceived(MessengerMessage message, Guid scope)
        {
            Action<MessengerMessage> completion = Received;
            if (completion == null) return;
            foreach (Action<MessengerMessage> subscriber
                in Delegate.EnumerateInvocationList(completion))
            {
                // Rechecked before every subscriber: once the given scope is no longer current,
                // the remaining subscribers are skipped.
                if (!ServerNotices.MessengerScopeCurrent(scope)) break;
                try
                {
                    subscriber(message);
                }
                catch (Exception error)
                {
                    ReportFailure(ref _reportedReceiveFailure, "Received subscriber", error);
                }
            }
        }

        /// <summary>
        /// Hands the event to the shared dispatcher with a label that names this event.
        /// </summary>
        internal static void DispatchCompleted(MessengerResult result)
        {
            Modding.Dispatch("Messenger.Completed", Completed, result);
        }

        /// <summary>
        /// Only the first call for a flag logs, and Interlocked.Exchange keeps that true across
        /// threads. A failure while logging is swallowed, so reporting from a catch block cannot
        /// raise a new exception.
        /// </summary>
        private static void ReportFailure(ref int reported, string area, Exception error)
        {
            if (Interlocked.Exchange(ref reported, 1) != 0) return;
            try
            {
                RuntimeEntryPoint.LogSource?.LogWarning(
                    "Messenger " + area + " failed (" + error.GetType().FullName + "). Further failures will not be logged.");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each registration clears the global handler at most once. Exchange takes its reference
        /// on the first Dispose, and the compare-exchange clears the slot only if it still holds
        /// this handler, so disposing an old registration leaves a newer handler in place.
        /// </summary>
        private sealed class Registration : IDisposable
        {
            private Func<MessengerRequest, MessengerResult> _registered;

            public Registration(Func<MessengerRequest, MessengerResult> handler)
            {
                _registered = handler;
            }

            public void Dispose()
            {
                Func<MessengerRequest, MessengerResult> current
                    = Interlocked.Exchange(ref _registered, null);
                if (current != null) Interlocked.CompareExchange(ref _handler, null, current);
            }
        }
    }

    /// <summary>
    /// Immutable request passed to the registered handler; the MessengerResult that answers it must
    /// echo its Id.
    /// </summary>
    public sealed class MessengerRequest
    {
        internal MessengerRequest(
            Guid id,
            ServerSession session,
            HostPlayer hostPlayer,
            WorldRecordContext world,
            string channel,
            string target,
            string text)
        {
            Id = id;
            Session = session;
            HostPlayer = hostPlayer;
            World = world;
            Channel = channel;
            Target = target;
            Text = text;
        }
        public Guid Id { get; }
        public ServerSession Session { get; }
        public HostPlayer HostPlayer { get; }
        public WorldRecordContext World { get; }
        public string Channel { get; }
        public string Target { get; }
        public string Text { get; }
    }

    /// <summary>
    /// Handle only accepts a result whose Id equals the request's and whose Detail is null or
    /// passes the 128-byte detail check.
    /// </summary>
    public sealed class MessengerResult
    {
        public MessengerResult(Guid id, bool accepted, string detail)
        {
            Id = id;
            Accepted = accepted;
            Detail = detail;
        }
        public Guid Id { get; }
        public bool Accepted { get; }
        public string Detail { get; }
    }

    /// <summary>
    /// Immutable message given to Received subscribers; FromMessage maps it onto the wire payload.
    /// </summary>
    public sealed class MessengerMessage
    {
        public MessengerMessage(
            Guid id,
            string channel,
            string conversationId,
            string senderId,
            string senderName,
            string text)
        {
            Id = id;
            Channel = channel;
            ConversationId = conversationId;
            SenderId = senderId;
            SenderName = senderName;
            Text = text;
        }
        public Guid Id { get; }
        public string Channel { get; }
        public string ConversationId { get; }
        public string SenderId { get; }
        public string SenderName { get; }
        public string Text { get; }
    }

    /// <summary>
    /// Validation and JSON encoding for three messenger payload kinds. All kinds share one Payload
    /// shape, and each kind requires the fields it does not use to be absent.
    /// </summary>
    internal static class MessengerWire
    {
        internal static bool ValidChannel(string channel)
        {
            return channel == "expedition" || channel == "tribe" || channel == "direct";
        }

        /// <summary>
        /// Only the direct channel takes a target, which must be the literal host or a hyphenated
        /// GUID in D format (36 characters) other than the all-zero one. Every other channel needs
        /// a null or empty target.
        /// </summary>
        internal static bool ValidTarget(string channel, string target)
        {
            if (channel != "direct") return string.IsNullOrEmpty(target);
            return target == "host"
                || Guid.TryParseExact(target, "D", out Guid id) && id != Guid.Empty;
        }

        internal static bool ValidDetail(string value)
        {
            return ValidText(value, 128, true);
        }

        /// <summary>
        /// The char-length test is a cheap early reject, because UTF-8 never uses fewer bytes than
        /// UTF-16 code units: 300 chars always exceed 256 bytes. Control characters, angle brackets
        /// and the two Unicode line separators are refused. The encoder throws on invalid input, so
        /// an unpaired surrogate lands in the catch and returns false.
        /// </summary>
        internal static bool ValidText(string value, int bytes, bool allowEmpty = false)
        {
            // Null passes only when allowEmpty is set, and the same flag decides whether blank or
            // whitespace-only text passes.
            if (value == null) return allowEmpty;
            if (value.Length > bytes || (!allowEmpty && string.IsNullOrWhiteSpace(value))) return false;
            foreach (char character in value)
            {
                if (char.IsControl(character) || character == '<' || character == '>'
                    || character == '\u2028' || character == '\u2029')
                {
                    return false;
                }
            }
            try { return Utf8.GetByteCount(value) <= bytes; }
            catch (EncoderFallbackException) { return false; }
        }

        /// <summary>
        /// Validates before serializing and then checks the serialized size, leaving json null on
        /// any failure. Fields can each be within their limits and still go over 512 bytes once
        /// joined: 256 + 96 + 64 + 64 bytes of values alone is 480, before keys and the id.
        /// </summary>
        internal static bool TryEncode(string kind, Payload payload, out string json)
        {
            json = null;
            if (!Valid(kind, payload)) return false;
            string text = JsonSerializer.Serialize(payload, Options);
            if (Utf8.GetByteCount(text) > Messenger.MaxPayloadBytes) return false;
            json = text;
            return true;
        }

        /// <summary>
        /// Checks the size before parsing, first by char count and then by UTF-8 bytes, so
        /// oversized input is never parsed. Unknown members and nesting deeper than two are refused
        /// by the options as a JsonException, which returns false.
        /// </summary>
        internal static bool TryDecode(string kind, string json, out Payload payload)
        {
            payload = null;
            if (json == null || json.Length > Messenger.MaxPayloadBytes) return false;
            try
            {
                if (Utf8.GetByteCount(json) > Messenger.MaxPayloadBytes) return false;
                payload = JsonSerializer.Deserialize<Payload>(json, Options);
                return Valid(kind, payload);
            }
            catch (Exception exception)
                when (exception is JsonException || exception is EncoderFallbackException)
            {
                return false;
            }
        }

        /// <summary>
        /// Each kind needs its own fields and needs every other field absent. A request carries a
        /// channel, text and, for direct, a target. A message carries a channel, text and non-blank
        /// conversation, sender and name. A result carries only the id, Accepted and an optional
        /// detail. An empty id or an unknown kind fails.
        /// </summary>
        private static bool Valid(string kind, Payload value)
        {
            if (value == null || value.Id == Guid.Empty) return false;
            switch (kind)
            {
                case "messenger-request":
                    return ValidChannel(value.Channel) && ValidTarget(value.Channel, value.Target)
                        && ValidText(value.Text, Messenger.MaxTextBytes) && value.Conversation == null
                        && value.Sender == null && value.Name == null && !value.Accepted
                        && value.Detail == null;
                case "messenger-message":
                    return ValidChannel(value.Channel) && value.Target == null
                        && ValidText(value.Text, Messenger.MaxTextBytes) && ValidText(value.Conversation, 96)
                        && ValidText(value.Sender, 64) && ValidText(value.Name, 64)
                        && !value.Accepted && value.Detail == null;
                case "messenger-result":
                    return value.Channel == null && value.Target == null && value.Text == null
                        && value.Conversation == null && value.Sender == null
                        && value.Name == null && ValidDetail(value.Detail);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Throws on invalid UTF-16 instead of substituting characters; callers catch this as
        /// EncoderFallbackException.
        /// </summary>
        private static readonly System.Text.UTF8Encoding Utf8
            = new System.Text.UTF8Encoding(false, true);
        /// <summary>
        /// WhenWritingDefault leaves out null strings, a false Accepted and an empty Guid. Disallow
        /// turns unknown members into a deserialization error. Relaxed escaping writes non-ASCII
        /// and HTML-sensitive characters as they are, which keeps the encoded size close to the raw
        /// text.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            MaxDepth = 2
        };

        /// <summary>
        /// Single-letter property names leave more of the 512-byte payload budget for the text
        /// fields.
        /// </summary>
        internal sealed class Payload
        {
            [JsonPropertyName("i")] public Guid Id { get; set; }
            [JsonPropertyName("c")] public string Channel { get; set; }
            [JsonPropertyName("t")] public string Target { get; set; }
            [JsonPropertyName("x")] public string Text { get; set; }
            [JsonPropertyName("v")] public string Conversation { get; set; }
            [JsonPropertyName("s")] public string Sender { get; set; }
            [JsonPropertyName("n")] public string Name { get; set; }
            [JsonPropertyName("a")] public bool Accepted { get; set; }
            [JsonPropertyName("d")] public string Detail { get; set; }
        }

        /// <summary>
        /// Copies every message field and leaves Target, Accepted and Detail at their defaults, as
        /// the messenger-message kind requires. A null message gives a null payload, which
        /// TryEncode rejects.
        /// </summary>
        internal static Payload FromMessage(MessengerMessage value)
        {
            return value == null ? null : new Payload
            {
                Id = value.Id, Channel = value.Channel, Conversation = value.ConversationId,
                Sender = value.SenderId, Name = value.SenderName, Text = value.Text
            };
        }
    }

    /// <summary>
    /// Builds and checks notice frames. Each frame is Prefix followed by the JSON of a Frame, with
    /// at most 1024 UTF-8 bytes in total, prefix included.
    /// </summary>
    internal static class NoticeProtocol
    {
        internal const string Prefix = "\u001EOpenACAI.Notice:";
        internal const int MaxMessageBytes = 256;
        internal const int MaxCommandBytes = 256;
        internal const int MaxReplyBytes = 512;
        private const int MaxFrameBytes = 1024;
        private const int MaxClaimNameLength = 32;
        private const int MaxClaimVersionLength = 64;
        private const int MaxClaimCount = 4096;
        private const int HelloVersion = 2;
        private static readonly System.Text.UTF8Encoding Utf8
            = new System.Text.UTF8Encoding(false, true);
        /// <summary>
        /// Relaxed escaping keeps the encoded size close to the raw text. Unlike MessengerWire's
        /// options, unknown members are not refused here.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            MaxDepth = 4
        };

        /// <summary>
        /// One shape serves every frame kind. Unused fields are written with their default values,
        /// except the messenger and hello fields, which are left out when they are zero or null.
        /// </summary>
        internal sealed class Frame
        {
            /// <summary>
            /// Marked JsonIgnore, so this serializer never writes or reads it.
            /// </summary>
            [JsonIgnore] internal MessengerWire.Payload MessengerPayload { get; set; }
            public int Version { get; set; }
            public string Kind { get; set; }
            public string Token { get; set; }
            public string Message { get; set; }
            public int ReceiptVersion { get; set; }
            public Guid? NoticeId { get; set; }
            public string Outcome { get; set; }
            public int CommandVersion { get; set; }
            public long CommandSequence { get; set; }
            public int CommandReplyVersion { get; set; }
            public bool ReplyTruncated { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
            public int MessengerVersion { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
            public long MessengerSequence { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string Loader { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string LoaderVersion { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public int? NativeMods { get; set; }
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public int? LegacyMods { get; set; }
        }

        /// <summary>
        /// Same character rules as MessengerWire.ValidText without allowEmpty: non-blank, no
        /// control characters, angle brackets or line separators, and at most 256 UTF-8 bytes. An
        /// unpaired surrogate fails inside the encoder.
        /// </summary>
        internal static bool IsMessageValid(string message)
        {
            if (message == null
                || message.Length > MaxMessageBytes
                || string.IsNullOrWhiteSpace(message))
            {
                return false;
            }
            foreach (char character in message)
            {
                if (char.IsControl(character)
                    || character == '<' || character == '>'
                    || character == '\u2028' || character == '\u2029')
                {
                    return false;
                }
            }
            try { return Utf8.GetByteCount(message) <= MaxMessageBytes; }
            catch (EncoderFallbackException) { return false; }
        }

        /// <summary>
        /// The character rules come from Commands.IsCommandTextValid; this method adds the 256-byte
        /// UTF-8 cap, with the char-length test as an early reject.
        /// </summary>
        internal static bool IsCommandValid(string message)
        {
            if (message == null
                || message.Length > MaxCommandBytes
                || !Commands.IsCommandTextValid(message))
            {
                return false;
            }
            try { return Utf8.GetByteCount(message) <= MaxCommandBytes; }
            catch (EncoderFallbackException) { return false; }
        }

        private static bool IsReplyValid(string message)
        {
            if (message == null) return true;
            if (message.Length > MaxReplyBytes) return false;
            try { return Utf8.GetByteCount(message) <= MaxReplyBytes; }
            catch (EncoderFallbackException) { return false; }
        }

        /// <summary>
        /// A null or empty reply becomes null with truncated false; any other reply is cut to at
        /// most 512 UTF-8 bytes.
        /// </summary>
        internal static string LimitCommandReply(string reply, out bool truncated)
        {
            truncated = false;
            if (string.IsNullOrEmpty(reply)) return null;
            return LimitReply(reply, MaxReplyBytes, out _, out truncated);
        }

        /// <summary>
        /// Walks the string one code point at a time and adds its UTF-8 size: 1, 2 or 3 bytes for a
        /// single char, 4 for a surrogate pair. It stops before the first code point that would go
        /// over the budget, or at the first unpaired surrogate, so a pair is never split. Example
        /// with budget 6: "aé€" costs 1+2+3=6, and a following 4-byte emoji would make 10, so the
        /// result is "aé€", byteCount 6, truncated true.
        /// </summary>
        private static string LimitReply(string reply, int byteBudget, out int byteCount, out bool truncated)
        {
            byteCount = 0;
            int i = 0;
            while (i < reply.Length)
            {
                char character = reply[i];
                int consumed = 1;
                int byteLength;
                if (char.IsHighSurrogate(character))
                {
                    if (i + 1 >= reply.Length
                        || !char.IsLowSurrogate(reply[i + 1])) break;
                    consumed = 2;
                    byteLength = 4;
                }
                else if (char.IsLowSurrogate(character))
                {
                    break;
                }
                else
                {
                    byteLength = character <= 0x7F ? 1 : character <= 0x7FF ? 2 : 3;
                }

                if (byteCount + byteLength > byteBudget) break;
                byteCount += byteLength;
                i += consumed;
            }
            // truncated is also true when the walk stopped at a malformed surrogate, even with
            // budget left over.
            truncated = i != reply.Length;
            return truncated ? reply.Substring(0, i) : reply;
        }

        /// <summary>
        /// Writes frame version 1. Only command-result frames have their message trimmed here, to
        /// 512 bytes, and replyBytes carries the trimmed size into Serialize for a second trim.
        /// Other kinds pass the message through untouched and depend on Serialize's size check.
        /// </summary>
        internal static string Encode(
            string kind,
            byte[] token,
            string message = null,
            int receiptVersion = 0,
            Guid? noticeId = null,
            string outcome = null,
            int commandVersion = 0,
            long commandSequence = 0,
            int commandReplyVersion = 0,
            int messengerVersion = 0,
            long messengerSequence = 0)
        {
            int replyBytes = 0;
            bool truncated = false;
            if (kind == "command-result")
            {
                message = string.IsNullOrEmpty(message)
                    ? null
                    : LimitReply(message, MaxReplyBytes, out replyBytes, out truncated);
            }
            var frame = new Frame
            {
                Version = 1,
                Kind = kind,
                Token = Convert.ToBase64String(token),
                Message = message,
                ReceiptVersion = receiptVersion,
                NoticeId = noticeId,
                Outcome = outcome,
                CommandVersion = commandVersion,
                CommandSequence = commandSequence,
                CommandReplyVersion = commandReplyVersion,
                MessengerVersion = messengerVersion,
                MessengerSequence = messengerSequence,
                ReplyTruncated = truncated
            };
            return Serialize(frame, replyBytes);
        }

        /// <summary>
        /// Invalid claims throw ArgumentException before any frame is built. Null claims are
        /// allowed and are left out of the JSON. The frame uses version 2 and announces version 1
        /// of receipts, commands, command replies and the messenger.
        /// </summary>
        internal static string EncodeHello(
            byte[] token,
            string loader,
            string loaderVersion,
            int? nativeMods,
            int? legacyMods)
        {
            if (!IsClaimName(loader) || !IsClaimVersion(loaderVersion)
                || !IsClaimCount(nativeMods) || !IsClaimCount(legacyMods))
            {
                throw new ArgumentException("The client claims are not valid notice handshake values.");
            }
            var frame = new Frame
            {
                Version = HelloVersion,
                Kind = "hello",
                Token = Convert.ToBase64String(token),
                ReceiptVersion = 1,
                CommandVersion = 1,
                CommandReplyVersion = 1,
                MessengerVersion = 1,
                Loader = loader, LoaderVersion = loaderVersion,
                NativeMods = nativeMods, LegacyMods = legacyMods
            };
            return Serialize(frame, 0);
        }

        /// <summary>
        /// Example: a command-result frame with a 512-byte reply that serializes to 1100 bytes is
        /// 76 over, so the reply is cut to a 436-byte budget, ReplyTruncated is set and the frame
        /// is serialized again. Any frame of any kind still above 1024 bytes throws.
        /// </summary>
        private static string Serialize(Frame frame, int replyBytes)
        {
            string json = JsonSerializer.Serialize(frame, JsonOptions);
            string encoded = Prefix + json;
            int bytes = Utf8.GetByteCount(encoded);
            if (frame.Kind == "command-result" && frame.Message != null)
            {
                int excessBytes = bytes - MaxFrameBytes;
                if (excessBytes > 0)
                {
                    frame.Message = LimitReply(frame.Message,
                        Math.Max(0, replyBytes - excessBytes), out _, out _);
                    frame.ReplyTruncated = true;
                    json = JsonSerializer.Serialize(frame, JsonOptions);
                    encoded = Prefix + json;
                    bytes = Utf8.GetByteCount(encoded);
                }
            }
            if (bytes > MaxFrameBytes)
            {
                throw new ArgumentException("The notice protocol frame exceeds its encoded byte limit.");
            }
            return encoded;
        }

        /// <summary>
        /// Null means the claim is absent. Otherwise the name has 1 to 32 characters, each a
        /// lowercase ASCII letter, digit, underscore, hyphen or dot.
        /// </summary>
        private static bool IsClaimName(string value)
        {
            if (value == null) return true;
            if (value.Length == 0 || value.Length > MaxClaimNameLength) return false;
            foreach (char character in value)
            {
                bool valid = (character >= 'a' && character <= 'z')
                    || (character >= '0' && character <= '9')
                    || character == '_' || character == '-' || character == '.';
                if (!valid) return false;
            }
            return true;
        }

        /// <summary>
        /// Null means the claim is absent. Otherwise the version has 1 to 64 printable ASCII
        /// characters, with no angle brackets and no leading or trailing space.
        /// </summary>
        private static bool IsClaimVersion(string value)
        {
            if (value == null) return true;
            if (value.Length == 0 || value.Length > MaxClaimVersionLength
                || value[0] == ' ' || value[value.Length - 1] == ' ') return false;
            foreach (char character in value)
            {
                if (character < '\u0020' || character > '\u007E'
                    || character == '<' || character == '>') return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts null or a count from 0 to 4096 inclusive.
        /// </summary>
        private static bool IsClaimCount(int? value)
        {
            return !value.HasValue
                || value.GetValueOrDefault() >= 0
                && value.GetValueOrDefault() <= MaxClaimCount;
        }

        /// <summary>
        /// Null on either side gives false. FixedTimeEquals returns false for arrays of different
        /// lengths and otherwise compares every byte, so the time taken does not depend on where
        /// the arrays first differ.
        /// </summary>
        internal static bool Matches(byte[] expected, byte[] received)
        {
            return expected != null && received != null
                && CryptographicOperations.FixedTimeEquals(expected, received);
        }
    }

    /// <summary>
    /// Tracks one notice sent to a peer. State is an immutable snapshot that is replaced as the
    /// delivery moves on.
    /// </summary>
    public sealed class NoticeDelivery
    {
        private NoticeDeliveryState _state;

        internal NoticeDelivery(NoticePeer peer)
        {
            Id = Guid.NewGuid();
            Peer = peer;
            CreatedAt = DateTimeOffset.UtcNow;
            // A deadline on the monotonic millisecond tick counter, 150000 ms (150 s) after
            // creation, so changes to the wall clock do not move it.
            ExpiresAt = Environment.TickCount64 + 150000;
            _state = new NoticeDeliveryState(NoticeDeliveryStatus.Sending);
        }

        public Guid Id { get; }
        public NoticePeer Peer { get; }
        public DateTimeOffset CreatedAt { get; }
        public NoticeDeliveryState State { get { return Volatile.Read(ref _state); } }

        internal long ExpiresAt { get; }

        /// <summary>
        /// Updates are ignored once a terminal state is stored. Each update stores a new state
        /// object with a fresh ObservedAt instead of changing the old one.
        /// </summary>
        internal void Update(NoticeDeliveryStatus status)
        {
            if (!_state.IsTerminal)
            {
                Volatile.Write(ref _state, new NoticeDeliveryState(status));
            }
        }
    }

    /// <summary>
    /// Immutable; ObservedAt is the UTC time at which this snapshot was created.
    /// </summary>
    public sealed class NoticeDeliveryState
    {
        internal NoticeDeliveryState(NoticeDeliveryStatus status)
        {
            Status = status;
            ObservedAt = DateTimeOffset.UtcNow;
        }

        public NoticeDeliveryStatus Status { get; }
        public DateTimeOffset ObservedAt { get; }
        /// <summary>
        /// Every status after the client accepted the notice is final: shown, expired, evicted,
        /// failed to display, timed out, or the peer or channel gone.
        /// </summary>
        public bool IsTerminal
        {
            get { return Status is NoticeDeliveryStatus.ClientHudInvoked or NoticeDeliveryStatus.ClientExpired
                or NoticeDeliveryStatus.ClientQueueEvicted or NoticeDeliveryStatus.ClientDisplayFailed
                || Status is NoticeDeliveryStatus.TimedOut or NoticeDeliveryStatus.PeerUnavailable
                or NoticeDeliveryStatus.Unavailable; }
        }
    }

    /// <summary>
    /// Public entry point for client commands. Subscriptions to Completed are forwarded to the
    /// event on ServerNotices.
    /// </summary>
    public static class ClientCommands
    {
        public const int MaxCommandBytes = 256;
        public const int MaxReplyBytes = 512;
        public const int MaxPendingCommands = 16;
        public const int ResponseTimeoutSeconds = 30;

        public static event Action<ClientCommand> Completed
        {
            add { ServerNotices.ClientCommandCompleted += value; }
            remove { ServerNotices.ClientCommandCompleted -= value; }
        }
        /// <summary>
        /// True when either the host side or the client side reports command support;
        /// SupportsReplies applies the same rule to replies.
        /// </summary>
        public static bool IsSupported
        {
            get { return ServerNotices.HostCommandsSupported || ServerNotices.ClientSupportsCommands; }
        }
        public static bool SupportsReplies
        {
            get { return ServerNotices.HostCommandsSupported || ServerNotices.ClientSupportsCommandReplies; }
        }

        public static bool TryGetCurrentSession(out Guid sessionId)
        {
            return ServerNotices.TryGetCurrentCommandSession(out sessionId);
        }

        /// <summary>
        /// This overload passes no expected session id; the overload below passes one through to
        /// ServerNotices.
        /// </summary>
        public static ClientCommandSendResult Submit(string command, out ClientCommand request)
        {
            return ServerNotices.SubmitClientCommand(command, null, out request);
        }

        public static ClientCommandSendResult Submit(string command, Guid expectedSessionId, out ClientCommand request)
        {
            return ServerNotices.SubmitClientCommand(command, expectedSessionId, out request);
        }
    }

    /// <summary>
    /// One command, identified by its sequence number. Its deadline is 30000 ms on the monotonic
    /// tick counter, which matches ResponseTimeoutSeconds.
    /// </summary>
    public sealed class ClientCommand
    {
        private ClientCommandState _state;

        internal ClientCommand(long sequence)
        {
            Sequence = sequence;
            CreatedAt = DateTimeOffset.UtcNow;
            ExpiresAt = Environment.TickCount64 + 30000;
            _state = new ClientCommandState(ClientCommandProgress.Sending, null);
        }

        public long Sequence { get; }
        public DateTimeOffset CreatedAt { get; }
        public ClientCommandState State { get { return Volatile.Read(ref _state); } }
        internal long ExpiresAt { get; }

        /// <summary>
        /// The update that first stores a terminal state queues the completion event. Later calls
        /// return at the first check and change nothing.
        /// </summary>
        internal void Update(ClientCommandProgress progress, ClientCommandOutcome? outcome = null,
            string reply = null, bool replyTruncated = false)
        {
            if (_state.IsTerminal) return;
            var state = new ClientCommandState(progress, outcome, reply, replyTruncated);
            Volatile.Write(ref _state, state);
            if (state.IsTerminal) ServerNotices.EnqueueClientCommandCompletion(this);
        }
    }

    /// <summary>
    /// Immutable snapshot. The four-argument constructor adds the reply text and its truncation
    /// flag; the two-argument one leaves them null and false.
    /// </summary>
    public sealed class ClientCommandState
    {
        internal ClientCommandState(ClientCommandProgress progress, ClientCommandOutcome? outcome)
            : this(progress, outcome, null, false) { }
        internal ClientCommandState(ClientCommandProgress progress, ClientCommandOutcome? outcome,
            string reply, bool replyTruncated)
        {
            Progress = progress;
            Outcome = outcome;
            Reply = reply;
            ReplyTruncated = replyTruncated;
            ObservedAt = DateTimeOffset.UtcNow;
        }
        public ClientCommandProgress Progress { get; }
        public ClientCommandOutcome? Outcome { get; }
        public string Reply { get; }
        public bool ReplyTruncated { get; }
        public DateTimeOffset ObservedAt { get; }
        /// <summary>
        /// Every progress value is terminal except the enum's zero value, Queued and SendUncertain.
        /// </summary>
        public bool IsTerminal
        {
            get { return Progress != default && Progress != ClientCommandProgress.Queued
                && Progress != ClientCommandProgress.SendUncertain; }
        }
    }

    /// <summary>
    /// Display queue for notice text: up to 16 entries, each kept for at most 120 s and shown on
    /// the HUD one at a time, at least 6 s apart. Each entry's optional callback receives one
    /// outcome when the entry leaves the queue, unless Clear drops the entry first.
    /// </summary>
    internal static class NoticeDisplay
    {
        private const int QueueCapacity = 16;
        private const long MessageLifetimeMilliseconds = 120000;
        private const long DisplayIntervalMilliseconds = 6000;
        private static readonly Queue<(string Text, long ExpiresAt,
            Action<NoticeDisplayOutcome> Completion)> _messages
            = new Queue<(string, long, Action<NoticeDisplayOutcome>)>(QueueCapacity);
        private static long _nextDisplayTick;

        /// <summary>
        /// When the queue is full, the oldest entry is removed to make room, and its callback gets
        /// QueueEvicted after the new entry is queued.
        /// </summary>
        internal static void Enqueue(
            string message, Action<NoticeDisplayOutcome> completion = null)
        {
            Action<NoticeDisplayOutcome> evicted = null;
            if (_messages.Count == QueueCapacity)
            {
                evicted = _messages.Dequeue().Completion;
            }
            _messages.Enqueue((message, Environment.TickCount64 + MessageLifetimeMilliseconds, completion));
            Complete(evicted, NoticeDisplayOutcome.QueueEvicted);
        }

        /// <summary>
        /// Queued callbacks are thrown away without being called. The display delay is reset, so
        /// the next entry can show on the next Tick.
        /// </summary>
        internal static void Clear()
        {
            _messages.Clear();
            _nextDisplayTick = 0;
        }

        internal static void Tick()
        {
            if (_messages.Count == 0) return;
            long now = Environment.TickCount64;
            // Every entry gets the same lifetime, so expired entries always sit at the front of
            // the queue, and checking only the head finds all of them.
            while (_messages.Count > 0 && _messages.Peek().ExpiresAt <= now)
            {
                Complete(_messages.Dequeue().Completion, NoticeDisplayOutcome.Expired);
            }
            // Expired entries are removed even while the player is out of the world or the
            // interval has not yet passed; only the display itself waits.
            if (_messages.Count == 0 || now < _nextDisplayTick
                || !LocalPlayer.IsInWorld) return;
            var gui = HudGui._instance;
            // With no live HUD instance, Tick returns and the entry stays queued for a later call.
            if (gui == null || gui.WasCollected || !gui) return;
            // The entry is dequeued and the next display time set before the call, so an entry
            // whose display throws is not retried and the 6 s gap still applies.
            var item = _messages.Dequeue();
            _nextDisplayTick = now + DisplayIntervalMilliseconds;
            try
            {
                gui.DisplayGeneralMessage("[Server] " + item.Text, 6f, null);
            }
            catch
            {
                // The callback learns of the failure before the exception is rethrown to Tick's
                // caller.
                Complete(item.Completion, NoticeDisplayOutcome.Failed);
                throw;
            }
            Complete(item.Completion, NoticeDisplayOutcome.HudInvoked);
        }

        /// <summary>
        /// Callback exceptions are swallowed, so a faulty callback cannot break the queue or
        /// replace the outcome of a display.
        /// </summary>
        private static void Complete(
            Action<NoticeDisplayOutcome> completion, NoticeDisplayOutcome outcome)
        {
            try { completion?.Invoke(outcome); }
            catch
            {
            }
        }
    }
}
