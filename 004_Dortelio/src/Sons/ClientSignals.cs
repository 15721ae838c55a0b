/*
 * Keeps per-session evidence about a client's side-channel traffic: hello frames, SDK packets,
 * malformed or unexpected notices, tunnel chat, and unknown, rate-limited or replayed commands.
 * Each session gets one mutable Record in a ConditionalWeakTable, so entries never keep a session
 * alive. Every recorder goes through Change, which bumps the record's Revision, so comparing
 * ReadRevision values shows whether anything was observed in between. Recorders that take a
 * connection first resolve it to a session and drop the event if none resolves. Capture copies the
 * counters and the capped lists into immutable snapshot objects, together with the enrollment and
 * admission snapshots the caller passes in.
 */
using System.Runtime.CompilerServices;
using System.Text;
using SonsSdk.Networking;
using static SonsSdk.Networking.Packets;

namespace Dortelio.Sons;

internal static class ClientSignals
{
    /// <summary>
    /// Caps the unknown command names, unregistered SDK hashes and tunnel prefixes at 8 distinct
    /// entries each; later distinct values still raise their counters but are not listed.
    /// </summary>
    private const int MaxNames = 8;
    /// <summary>
    /// Caps the registered SDK event hashes kept for description at 16 distinct values.
    /// </summary>
    private const int MaxSdkEvents = 16;
    /// <summary>
    /// Only this many message characters reach a tunnel prefix; since an escaped character becomes
    /// six output characters, a prefix can be up to 144 characters long.
    /// </summary>
    private const int MaxPrefixLength = 24;
    /// <summary>
    /// Registered event Ids that are empty or longer than this fall back to the hex form in
    /// DescribeSdkEvent.
    /// </summary>
    private const int MaxEventIdLength = 64;

    private static readonly ConditionalWeakTable<ServerSession, Record> Records = new();

    /// <summary>
    /// Change increments Revision before anything is stored, so every recorded session reads at
    /// least 1 here and 0 means nothing has been recorded for it.
    /// </summary>
    internal static long ReadRevision(ServerSession session)
        => Records.TryGetValue(session, out var record) ? record.Revision : 0;

    /// <summary>
    /// Only the first hello is kept as the claim. Later hellos raise HelloCount and are compared
    /// against it, so a second hello with a different LoaderVersion sets HelloClaimsChanged while
    /// Hello keeps the first values. The flag is never cleared.
    /// </summary>
    internal static void RecordHello(ServerSession session, NoticeProtocol.Frame frame)
    {
        var record = Change(session);
        // ReceivedAt is the time of recording, not a time carried in the frame.
        var claim = new ClientHelloClaim(
            DateTimeOffset.UtcNow,
            frame.ReceiptVersion,
            frame.CommandVersion,
            frame.CommandReplyVersion,
            frame.MessengerVersion,
            frame.Loader,
            frame.LoaderVersion,
            frame.NativeMods,
            frame.LegacyMods);
        record.HelloCount++;
        if (record.Hello == null)
            record.Hello = claim;
        else if (!record.Hello.SameClaims(claim))
            record.HelloClaimsChanged = true;
    }

    /// <summary>
    /// The packet counters rise for every packet, but each hash list only gains a new distinct
    /// value while below its cap; for example, the 17th distinct registered hash is counted but not
    /// stored.
    /// </summary>
    internal static void RecordSdkPacket(BoltConnection source, int eventHash, bool registered)
    {
        if (!TryChange(source, out var record))
            return;
        if (registered)
        {
            record.SdkPackets++;
            if (record.SdkEventHashes.Count < MaxSdkEvents && !record.SdkEventHashes.Contains(eventHash))
                record.SdkEventHashes.Add(eventHash);
        }
        else
        {
            record.UnregisteredSdkPackets++;
            if (record.UnregisteredSdkHashes.Count < MaxNames && !record.UnregisteredSdkHashes.Contains(eventHash))
                record.UnregisteredSdkHashes.Add(eventHash);
        }
    }

    /// <summary>
    /// MarkUnexpected stamps FirstUnexpectedAt only on the first unexpected event of any kind, so
    /// later events leave the earliest time in place.
    /// </summary>
    internal static void RecordMalformedNotice(BoltConnection source)
    {
        if (!TryChange(source, out var record))
            return;
        record.MalformedNotices++;
        record.MarkUnexpected();
    }

    internal static void RecordUnexpectedNotice(BoltConnection source)
    {
        if (!TryChange(source, out var record))
            return;
        record.UnexpectedNotices++;
        record.MarkUnexpected();
    }

    internal static void RecordTunnelChat(BoltConnection source, string message)
    {
        if (!TryChange(source, out var record))
            return;
        record.TunnelChats++;
        // Deduplication compares escaped prefixes, so two messages that share their first 24
        // characters produce a single entry.
        var prefix = Printable(message);
        if (record.TunnelPrefixes.Count < MaxNames && !record.TunnelPrefixes.Contains(prefix))
            record.TunnelPrefixes.Add(prefix);
    }

    /// <summary>
    /// A null name is counted but never listed. Names are deduplicated without regard to case, and
    /// the list keeps the casing seen first.
    /// </summary>
    internal static void RecordUnknownCommand(ServerSession session, string? name)
    {
        var record = Change(session);
        record.UnknownCommands++;
        if (name != null
            && record.UnknownCommandNames.Count < MaxNames
            && !record.UnknownCommandNames.Contains(name, StringComparer.OrdinalIgnoreCase))
            record.UnknownCommandNames.Add(name);
    }

    /// <summary>
    /// Unlike notices and replays, a rate-limited command does not set FirstUnexpectedAt.
    /// </summary>
    internal static void RecordRateLimitedCommand(ServerSession session)
        => Change(session).RateLimitedCommands++;

    internal static void RecordReplayedCommand(ServerSession session)
    {
        var record = Change(session);
        record.ReplayedCommands++;
        record.MarkUnexpected();
    }

    /// <summary>
    /// Reads without creating or changing a record. An unseen session is described by a fresh empty
    /// Record, which gives revision 0, no hello and empty lists. Copying the lists into new arrays
    /// means that later recording does not alter the returned snapshot.
    /// </summary>
    internal static ClientSignalsSnapshot Capture(ServerSession session,
        EnrollmentSnapshot enrollment, ModAdmissionSnapshot admission)
    {
        Records.TryGetValue(session, out var record);
        record ??= new Record();
        // SDK hashes are turned into names at capture time, so the names reflect the registrations
        // present then.
        var traffic = new ClientTrafficSignals(
            record.SdkPackets,
            Array.AsReadOnly(record.SdkEventHashes.Select(DescribeSdkEvent).ToArray()),
            record.UnregisteredSdkPackets,
            Array.AsReadOnly(record.UnregisteredSdkHashes.ToArray()),
            record.MalformedNotices,
            record.UnexpectedNotices,
            record.UnknownCommands,
            Array.AsReadOnly(record.UnknownCommandNames.ToArray()),
            record.RateLimitedCommands,
            record.ReplayedCommands,
            record.TunnelChats,
            Array.AsReadOnly(record.TunnelPrefixes.ToArray()),
            record.FirstUnexpectedAt);
        return new ClientSignalsSnapshot(session, record.Revision, record.Hello, record.HelloCount,
            record.HelloClaimsChanged, enrollment, admission, traffic);
    }

    /// <summary>
    /// GetOrCreateValue makes the record on first use. The revision rises even when the caller's
    /// change adds nothing to a list.
    /// </summary>
    private static Record Change(ServerSession session)
    {
        var record = Records.GetOrCreateValue(session);
        record.Revision++;
        return record;
    }

    /// <summary>
    /// When no session is resolved, record stays null and the caller returns without recording
    /// anything.
    /// </summary>
    private static bool TryChange(BoltConnection? source, out Record? record)
    {
        var session = ServerSessions.ResolveObserved(source);
        record = session == null ? null : Change(session);
        return record != null;
    }

    /// <summary>
    /// Uses the event's Id from the registration table when it is 1 to 64 characters long;
    /// otherwise, or if the lookup throws, it falls back to eight uppercase hex digits, so hash 255
    /// gives "#000000FF" and hash -1 gives "#FFFFFFFF".
    /// </summary>
    private static string DescribeSdkEvent(int hash)
    {
        try
        {
            if (RegisteredEvents.TryGetValue(hash, out var registration)
                && registration.ReadFunc?.Target is NetEvent evt
                && evt.Id is { Length: > 0 and <= MaxEventIdLength } id)
                return id;
        }
        catch (Exception) { }
        return "#" + hash.ToString("X8");
    }

    private static string Printable(string message)
    {
        var output = new StringBuilder(40);
        for (var index = 0; index < message.Length && index < MaxPrefixLength; index++)
        {
            var value = message[index];
            if (value is >= ' ' and <= '~' and not '<' and not '>')
                output.Append(value);
            else
                output.Append("\\u").Append(((int)value).ToString("X4"));
        }
        return output.ToString();
    }

    /// <summary>
    /// Mutable state for one session; it is only read and written inside ClientSignals.
    /// </summary>
    private sealed class Record
    {
        internal long Revision;
        internal ClientHelloClaim? Hello;
        internal int HelloCount;
        internal bool HelloClaimsChanged;
        internal int SdkPackets;
        internal readonly List<int> SdkEventHashes = new();
        internal int UnregisteredSdkPackets;
        internal readonly List<int> UnregisteredSdkHashes = new();
        internal int MalformedNotices;
        internal int UnexpectedNotices;
        internal int UnknownCommands;
        internal readonly List<string> UnknownCommandNames = new();
        internal int RateLimitedCommands;
        internal int ReplayedCommands;
        internal int TunnelChats;
        internal readonly List<string> TunnelPrefixes = new();
        /// <summary>
        /// Set only by malformed notices, unexpected notices and replayed commands.
        /// </summary>
        internal DateTimeOffset? FirstUnexpectedAt;

        internal void MarkUnexpected() => FirstUnexpectedAt ??= DateTimeOffset.UtcNow;
    }
}

/// <summary>
/// An immutable copy of side-channel evidence observed on one exact Bolt connection.
/// </summary>
public sealed class ClientSignalsSnapshot
{
    /// <summary>
    /// ObservedAt is stamped when the snapshot is built, not when the events happened.
    /// </summary>
    internal ClientSignalsSnapshot(ServerSession session, long revision, ClientHelloClaim? hello,
        int helloCount, bool helloClaimsChanged, EnrollmentSnapshot enrollment,
        ModAdmissionSnapshot admission, ClientTrafficSignals traffic)
    {
        Session = session;
        Revision = revision;
        Hello = hello;
        HelloCount = helloCount;
        HelloClaimsChanged = helloClaimsChanged;
        Enrollment = enrollment;
        Admission = admission;
        Traffic = traffic;
        ObservedAt = DateTimeOffset.UtcNow;
    }

    public ServerSession Session { get; }
    /// <summary>
    /// Equal to ReadRevision at the moment of capture; a higher value from ReadRevision later means
    /// new events have been recorded since.
    /// </summary>
    public long Revision { get; }
    /// <summary>The first hello claims accepted on this connection.</summary>
    public ClientHelloClaim? Hello { get; }
    /// <summary>
    /// Counts every hello, including the one kept as Hello.
    /// </summary>
    public int HelloCount { get; }
    /// <summary>A later hello contradicted the accepted claims.</summary>
    public bool HelloClaimsChanged { get; }
    public EnrollmentSnapshot Enrollment { get; }
    public ModAdmissionSnapshot Admission { get; }
    public ClientTrafficSignals Traffic { get; }
    public DateTimeOffset ObservedAt { get; }
}

/// <summary>
/// Facts copied from the client's hello frame.
/// </summary>
public sealed class ClientHelloClaim
{
    internal ClientHelloClaim(DateTimeOffset receivedAt, int receiptVersion, int commandVersion,
        int commandReplyVersion, int messengerVersion, string? loaderName, string? loaderVersion,
        int? nativeModCount, int? legacyModCount)
    {
        ReceivedAt = receivedAt;
        ReceiptVersion = receiptVersion;
        CommandVersion = commandVersion;
        CommandReplyVersion = commandReplyVersion;
        MessengerVersion = messengerVersion;
        LoaderName = loaderName;
        LoaderVersion = loaderVersion;
        NativeModCount = nativeModCount;
        LegacyModCount = legacyModCount;
    }

    public DateTimeOffset ReceivedAt { get; }
    public int ReceiptVersion { get; }
    public int CommandVersion { get; }
    public int CommandReplyVersion { get; }
    public int MessengerVersion { get; }
    public string? LoaderName { get; }
    public string? LoaderVersion { get; }
    public int? NativeModCount { get; }
    public int? LegacyModCount { get; }

    /// <summary>
    /// Compares every claim except ReceivedAt; strings use ordinal equality and nullable counts
    /// match only when both are null or both hold the same value.
    /// </summary>
    internal bool SameClaims(ClientHelloClaim other)
        => ReceiptVersion == other.ReceiptVersion
            && CommandVersion == other.CommandVersion
            && CommandReplyVersion == other.CommandReplyVersion
            && MessengerVersion == other.MessengerVersion
            && LoaderName == other.LoaderName
            && LoaderVersion == other.LoaderVersion
            && NativeModCount == other.NativeModCount
            && LegacyModCount == other.LegacyModCount;
}

/// <summary>
/// Bounded counters and prefixes for unexpected client traffic.
/// </summary>
public sealed class ClientTrafficSignals
{
    internal ClientTrafficSignals(int sdkPackets, IReadOnlyList<string> sdkEvents,
        int unregisteredSdkPackets, IReadOnlyList<int> unregisteredSdkEventHashes,
        int malformedNoticeFrames, int unexpectedNoticeFrames, int unknownCommands,
        IReadOnlyList<string> unknownCommandNames, int rateLimitedCommands, int replayedCommands,
        int tunnelChatMessages, IReadOnlyList<string> tunnelChatPrefixes,
        DateTimeOffset? firstUnexpectedAt)
    {
        SdkPackets = sdkPackets;
        SdkEvents = sdkEvents;
        UnregisteredSdkPackets = unregisteredSdkPackets;
        UnregisteredSdkEventHashes = unregisteredSdkEventHashes;
        MalformedNoticeFrames = malformedNoticeFrames;
        UnexpectedNoticeFrames = unexpectedNoticeFrames;
        UnknownCommands = unknownCommands;
        UnknownCommandNames = unknownCommandNames;
        RateLimitedCommands = rateLimitedCommands;
        ReplayedCommands = replayedCommands;
        TunnelChatMessages = tunnelChatMessages;
        TunnelChatPrefixes = tunnelChatPrefixes;
        FirstUnexpectedAt = firstUnexpectedAt;
    }

    public int SdkPackets { get; }
    /// <summary>
    /// Each entry is either the registered event Id or the "#" hex fallback from DescribeSdkEvent.
    /// </summary>
    public IReadOnlyList<string> SdkEvents { get; }
    public int UnregisteredSdkPackets { get; }
    /// <summary>
    /// Raw hashes, in first-seen order, with no description applied.
    /// </summary>
    public IReadOnlyList<int> UnregisteredSdkEventHashes { get; }
    public int MalformedNoticeFrames { get; }
    public int UnexpectedNoticeFrames { get; }
    public int UnknownCommands { get; }
    public IReadOnlyList<string> UnknownCommandNames { get; }
    public int RateLimitedCommands { get; }
    public int ReplayedCommands { get; }
    public int TunnelChatMessages { get; }
    public IReadOnlyList<string> TunnelChatPrefixes { get; }
    public DateTimeOffset? FirstUnexpectedAt { get; }
}
