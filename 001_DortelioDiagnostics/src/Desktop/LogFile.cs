using System.Globalization;
using System.Text;

namespace Dortelio.Diagnostics.Desktop;

/// <summary>
/// Reads a disk log for the offline view. Each record starts with "[timestamp] " as the preloader's disk log writes it,
/// usually followed by "[Level:Source] "; lines without a timestamp continue the record above them. Entry ids run from
/// 1 over the whole file and only the newest 4096 entries are returned.
/// </summary>
internal static class LogFile
{
    private const int Limit = 4096;
    private static readonly string[] TimestampFormats = ["yyyy-MM-dd'T'HH:mm:ss.fffzzz", "O"];

    /// <summary>
    /// Failures surface as IOException, UnauthorizedAccessException or OperationCanceledException.
    /// </summary>
    internal static ConsoleEntry[] Read(string path, CancellationToken token)
    {
        var entries = new Queue<ConsoleEntry>(Limit);
        var message = new StringBuilder();
        long id = 0;
        DateTimeOffset timestamp = DateTimeOffset.MinValue;
        string level = "", source = "";
        bool open = false;
        // The writer keeps the file open for writing, so reading must share write access.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete),
            new UTF8Encoding(false), true);
        while (reader.ReadLine() is { } line)
        {
            token.ThrowIfCancellationRequested();
            if (TryParseStart(line, out var time, out var kind, out var origin, out var text))
            {
                Flush();
                (timestamp, level, source, open) = (time, kind, origin, true);
                message.Append(text);
            }
            // A line before the first timestamped record is an entry of its own.
            else if (open) message.Append(message.Length == 0 ? "" : "\n").Append(line);
            else if (line.Length != 0)
            {
                (timestamp, level, source, open) = (DateTimeOffset.MinValue, "Info", "Log", true);
                message.Append(line);
                Flush();
            }
        }
        Flush();
        return entries.ToArray();

        void Flush()
        {
            if (!open) return;
            entries.Enqueue(new ConsoleEntry(++id, timestamp, level, source, message.ToString().TrimEnd('\r', '\n')));
            if (entries.Count > Limit) entries.Dequeue();
            message.Clear();
            open = false;
        }
    }

    /// <summary>
    /// "[2024-05-01T10:00:00.000+02:00] [Warning:  Loader] text" gives the time, "Warning", "Loader" and "text". A
    /// bracket without a colon, as in "[Session] text", is the source at level Info.
    /// </summary>
    private static bool TryParseStart(string line, out DateTimeOffset timestamp, out string level, out string source, out string text)
    {
        timestamp = DateTimeOffset.MinValue;
        level = "Info";
        source = "Log";
        text = "";
        int close = line.IndexOf(']');
        if (!line.StartsWith('[') || close < 0 || !DateTimeOffset.TryParseExact(line.AsSpan(1, close - 1), TimestampFormats,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp)) return false;
        text = line[(close + 1)..].TrimStart(' ');
        int end = text.IndexOf(']');
        if (!text.StartsWith('[') || end < 0) return true;
        string header = text[1..end];
        int colon = header.IndexOf(':');
        if (colon >= 0) level = header[..colon].Trim();
        source = header[(colon + 1)..].Trim();
        text = text[(end + 1)..].TrimStart(' ');
        return true;
    }
}
