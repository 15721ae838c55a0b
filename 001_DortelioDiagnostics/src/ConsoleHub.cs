/*
 * Holds the shared, bounded console state under one lock: a history of entries with increasing
 * ids, the phase and summary text, the registered commands and mods, and a FIFO of pending
 * submissions. Producers call Append. Readers page with Read(after, limit), passing the last id
 * they saw. Submissions are accepted only while the hub is ready, which runs from SetRuntime until
 * StopCommands. Another thread drains the queue with TryTake.
 */
namespace Dortelio.Diagnostics;

using System.Collections.Concurrent;

public static class ConsoleHub {
    /// <summary>
    /// MessageLimit also caps how long a line DiagnosticTail will buffer.
    /// </summary>
    public const int HistoryLimit = 4096, MessageLimit = 16 * 1024, ArgumentLimit = 1024;
    /// <summary>
    /// History is bounded by both entry count and characters, where message and source lengths are
    /// counted and level is not. Each snapshot carries at most 128K message characters.
    /// </summary>
    const int HistoryCharacterLimit = 4 * 1024 * 1024, SnapshotCharacterLimit = 128 * 1024;
    static readonly object Sync = new();
    static readonly Queue<ConsoleEntry> History = new();
    static readonly Queue<ConsoleSubmission> Pending = new();
    /// <summary>
    /// Random for each process start and included in every snapshot.
    /// </summary>
    static readonly string Session = Guid.NewGuid().ToString("N");
    /// <summary>
    /// _sequence is the last id assigned; _dropped counts entries evicted from history.
    /// </summary>
    static long _sequence, _dropped;
    static string _phase = "Starting", _summary = "Waiting for the Loader.";
    static int _characters;
    static ConsoleCommandInfo[] _commands = [];
    static string[] _mods = [];
    static bool _ready;
    public static void Append(string level, string source, string message) {
        string line = Bound(message, MessageLimit), origin = Bound(source, 128), kind = Bound(level, 16);
        lock (Sync) {
            // The pre-increment makes the first id 1.
            History.Enqueue(new(++_sequence, DateTimeOffset.Now, kind, origin, line)); _characters += line.Length + origin.Length;
            // Oldest entries are evicted until both limits hold. For example, appending the 4097th
            // entry removes entry 1 and raises _dropped by one.
            while (History.Count > HistoryLimit || _characters > HistoryCharacterLimit) { var removed = History.Dequeue(); _characters -= removed.Message.Length + removed.Source.Length; _dropped++; }
        }
    }
    public static ConsoleSnapshot Read(long after = 0, int limit = 256) {
        // A limit of 0 becomes 1; a limit of 1000 becomes 256.
        limit = Math.Clamp(limit, 1, 256);
        lock (Sync) {
            var entries = new List<ConsoleEntry>(limit); int characters = 0;
            // With after = 0, reading starts from the oldest entry still retained.
            foreach (var entry in History) if (entry.Id > after) {
                // Messages are at most 16K characters against a 128K budget, so whenever any entry
                // is newer than after, at least one is returned.
                if (entries.Count == limit || characters + entry.Message.Length > SnapshotCharacterLimit) break;
                entries.Add(entry); characters += entry.Message.Length;
            }
            // The oldest retained id, or _sequence + 1 when history is empty, lets a reader whose
            // cursor is below it see that entries were evicted. The arrays are cloned so callers
            // cannot change hub state.
            return new(Session, _phase, _summary, _ready, History.TryPeek(out var oldest) ? oldest.Id : _sequence + 1, _sequence, _dropped, entries.ToArray(), (ConsoleCommandInfo[])_commands.Clone(), (string[])_mods.Clone());
        }
    }
    public static void SetPhase(string phase, string summary) { lock (Sync) { _phase = Bound(phase, 80); _summary = Bound(summary, 512); } }
    public static void SetRuntime(string summary, IEnumerable<string> mods, IEnumerable<ConsoleCommandInfo> commands) {
        var safeMods = mods.Take(512).Select(value => Bound(value, 256)).ToArray();
        var safeCommands = commands.Take(512).Select(value => new ConsoleCommandInfo(Bound(value.Name, 256), Bound(value.Description, 512), value.Enabled, value.RequiresConfirmation, value.AcceptsArguments)).ToArray();
        // Setting ready here is what lets TrySubmit accept commands.
        lock (Sync) { _summary = Bound(summary, 512); _phase = "Running"; _mods = safeMods; _commands = safeCommands; _ready = true; }
    }
    public static bool TrySubmit(string command, bool confirmed, out string detail) => TrySubmit(command, "", confirmed, ConsoleOrigin.Other, out detail);
    internal static bool TrySubmit(string command, string? arguments, bool confirmed, ConsoleOrigin origin, out string detail) => TrySubmit(new(command, confirmed, arguments ?? "", origin), out detail, out _);
    internal static bool TrySubmit(ConsoleSubmission submission, out string detail, out string reason) {
        string command = submission.Command, args = submission.Arguments ?? "";
        // The command must be one token after trimming: not blank, at most 256 characters, and
        // free of CR, LF and NUL. "say hi" is rejected.
        if (string.IsNullOrWhiteSpace(command) || command.Length > 256 || HasLineBreak(command) || command.Trim().IndexOfAny([' ', '\t']) >= 0) { detail = "Enter one command name of at most 256 characters."; reason = "invalid-arguments"; return false; }
        if (args.Length > ArgumentLimit || HasLineBreak(args)) { detail = "Command arguments are limited to one line of " + ArgumentLimit + " characters."; reason = "invalid-arguments"; return false; }
        lock (Sync) {
            if (!_ready) { detail = "Commands are unavailable until the Loader is ready."; reason = "not-ready"; return false; }
            // Save and stop from the server console get a queue limit of 64; every other command
            // gets 32.
            int limit = submission.Origin == ConsoleOrigin.ServerConsole && command.Trim() is "save" or "stop" ? 64 : 32;
            if (Pending.Count >= limit) { detail = "The command queue is full. Wait for the existing results."; reason = "busy"; return false; }
            // Command and arguments are stored trimmed.
            Pending.Enqueue(submission with { Command = command.Trim(), Arguments = args.Trim() });
        }
        detail = "Queued for the game thread; execution has not yet been confirmed."; reason = ""; return true;
    }
    internal static bool TrySubmitLine(string line, bool confirmed, ConsoleOrigin origin, out string detail) => TrySubmitLine(line, confirmed, origin, null, false, 0, out detail, out _);
    internal static bool TrySubmitLine(string line, bool confirmed, ConsoleOrigin origin, string? requestId, bool json, int replyChannel, out string detail, out string reason) {
        // A null line is treated as an empty string, which the command check then rejects.
        string trimmed = line?.Trim() ?? "";
        int space = trimmed.IndexOfAny([' ', '\t']);
        // The line splits at the first space or tab. "give  sword 3" becomes command "give" and
        // arguments " sword 3", which TrySubmit trims to "sword 3".
        return TrySubmit(new(space < 0 ? trimmed : trimmed[..space], confirmed, space < 0 ? "" : trimmed[(space + 1)..], origin) { RequestId = requestId, Json = json, ReplyChannel = replyChannel }, out detail, out reason);
    }
    static bool HasLineBreak(string value) => value.IndexOfAny(['\r', '\n', '\0']) >= 0;
    public static bool TryTake(out ConsoleSubmission submission) { lock (Sync) return Pending.TryDequeue(out submission); }
    /// <summary>
    /// Queued commands are discarded and counted in a warning. Clearing ready makes later
    /// submissions report not-ready.
    /// </summary>
    public static void StopCommands(string phase, string detail) { int dropped; lock (Sync) { _ready = false; _phase = Bound(phase, 80); _summary = Bound(detail, 512); dropped = Pending.Count; Pending.Clear(); } if (dropped != 0) Append("Warning", "Commands", dropped + " queued commands were not executed before shutdown."); }
    /// <summary>
    /// Keeps limit - 1 characters plus an ellipsis, so Bound("abcdef", 4) gives "abc…". Null or
    /// empty input gives "".
    /// </summary>
    internal static string Bound(string value, int limit) => string.IsNullOrEmpty(value) ? "" : value.Length <= limit ? value : value[..(limit - 1)] + "…";
}
