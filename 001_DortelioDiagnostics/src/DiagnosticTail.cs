/*
 * Tails a growing log file by polling. Each Poll reopens the file with sharing that lets the
 * writer keep it open, resumes at the saved byte offset, decodes UTF-8 across reads, and sends
 * each complete line to ConsoleHub. The first open, or a file that shrinks below the saved offset,
 * restarts reading from at most the last 256 KB and discards the partial first line. For
 * timestamped logs, lines are filtered by their leading timestamp against the process start.
 */
namespace Dortelio.Diagnostics;

using System.Buffers;
using System.Globalization;
using System.Text;

internal sealed class DiagnosticTail(string path, string source, string level, DateTimeOffset started, bool timestamped) {
    /// <summary>
    /// Keeps incomplete multibyte sequences between reads and between polls.
    /// </summary>
    readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
    readonly byte[] _bytes = new byte[16 * 1024];
    readonly char[] _chars = new char[Encoding.UTF8.GetMaxCharCount(16 * 1024)];
    readonly StringBuilder _line = new();
    long _position;
    bool _opened, _skipLine, _reportedFailure;
    internal void Poll() {
        try {
            // A missing file, or one not written since the process started, is skipped.
            var info = new FileInfo(path); if (!info.Exists || info.LastWriteTimeUtc < started.UtcDateTime) return;
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // For a 1 MB file, reading starts at 768 KB and the cut-off first line is skipped.
            if (!_opened || file.Length < _position) { _opened = true; _position = Math.Max(0, file.Length - 256 * 1024); _skipLine = _position != 0; _line.Clear(); _decoder.Reset(); }
            file.Position = _position;
            // At most 16 × 16 KB = 256 KB is read per poll, and the rest waits for the next poll.
            for (int pass = 0; pass < 16; pass++) {
                int read = file.Read(_bytes, 0, _bytes.Length); if (read == 0) break; _position += read;
                int count = _decoder.GetChars(_bytes, 0, read, _chars, 0, false);
                for (int i = 0; i < count; i++) {
                    char value = _chars[i];
                    // CR characters are dropped, and characters past MessageLimit are discarded
                    // until the next newline.
                    if (value == '\n') { if (!_skipLine) PublishLine(); _skipLine = false; _line.Clear(); }
                    else if (value != '\r' && !_skipLine && _line.Length < ConsoleHub.MessageLimit) _line.Append(value);
                }
            }
            // For untimestamped logs, a trailing partial line at end of file is published now. Any
            // text later appended to it arrives as a separate line.
            if (!timestamped && _line.Length != 0 && file.Position == file.Length) { PublishLine(); _line.Clear(); }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // Read failures are reported only once for each tail.
            if (!_reportedFailure) { _reportedFailure = true; ConsoleHub.Append("Warning", "Console", source + " capture could not read its log: " + ex.Message); }
        }
    }
    void PublishLine() {
        if (_line.Length == 0) return;
        string line = _line.ToString();
        if (timestamped) {
            int separator = line.IndexOf(' ');
            // The line must start with a timestamp followed by a space. Unparseable lines and
            // lines older than the process start are dropped.
            if (separator < 0 || !DateTimeOffset.TryParse(line.AsSpan(0, separator), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var timestamp) || timestamp < started) return;
        }
        ConsoleHub.Append(level, source, line);
    }
}
