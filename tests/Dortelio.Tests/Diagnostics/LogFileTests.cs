using System.Globalization;
using Dortelio.Diagnostics.Desktop;

namespace Dortelio.Tests;

public class LogFileTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("dortelio-logfile-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    /// <summary>The preloader's disk log: "[yyyy-MM-ddTHH:mm:ss.fffzzz] " then the record text.</summary>
    private static string Stamp(DateTimeOffset time) => "[" + time.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture) + "] ";

    private string Write(string text)
    {
        string path = Path.Combine(_directory, "LogOutput.log");
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void TheDiskLogIsReadAsEntries()
    {
        // The +02:00 offset and the milliseconds must both survive parsing.
        var time = new DateTimeOffset(2025, 3, 4, 5, 6, 7, 890, TimeSpan.FromHours(2));
        // The three records are a session line with no level, a warning followed by its
        // continuation lines, and an info record. Padding inside the tag is trimmed, and trailing
        // blank lines are dropped from the message.
        string path = Write(Stamp(time) + "[Session] Process 42 started disk logging (fresh).\n"
            + Stamp(time) + "[Warning:     Loader] Mod failed\n   at Mod.Load()\n\n"
            + Stamp(time.AddSeconds(1)) + "[Info   :   BepInEx] Chainloader ready\n");
        var entries = LogFile.Read(path, CancellationToken.None);
        // Ids number the records in file order starting at 1.
        Assert.Equal([1L, 2, 3], entries.Select(e => e.Id));
        // A "[Session]" tag with no level reads as level Info and source Session.
        Assert.Equal(("Info", "Session", "Process 42 started disk logging (fresh)."), (entries[0].Level, entries[0].Source, entries[0].Message));
        Assert.Equal(("Warning", "Loader", "Mod failed\n   at Mod.Load()"), (entries[1].Level, entries[1].Source, entries[1].Message));
        Assert.Equal(time, entries[1].Timestamp);
        Assert.Equal(("Info", "BepInEx", time.AddSeconds(1)), (entries[2].Level, entries[2].Source, entries[2].Timestamp));
    }

    [Fact]
    public void LinesWithoutATimestampBeforeTheFirstRecordStandAlone()
    {
        // Lines before the first stamped record each stand alone with DateTimeOffset.MinValue. The
        // blank line is dropped, and a bracket that is not a time stays as text. A record with no
        // tag reads as Info from "Log".
        string path = Write("tail of an older record\n\n[not a time] text\n" + Stamp(DateTimeOffset.Now) + "plain record\n");
        var entries = LogFile.Read(path, CancellationToken.None);
        Assert.Equal(["tail of an older record", "[not a time] text", "plain record"], entries.Select(e => e.Message));
        Assert.All(entries[..2], e => Assert.Equal(DateTimeOffset.MinValue, e.Timestamp));
        Assert.Equal(("Info", "Log"), (entries[2].Level, entries[2].Source));
    }

    [Fact]
    public void AnExportedViewIsReadBack()
    {
        var time = DateTimeOffset.Now;
        // The exported form uses round-trip "O" times and puts the message on the following lines.
        // CRLF becomes "\n" and the trailing break is dropped.
        string path = Write("[" + time.ToString("O", CultureInfo.InvariantCulture) + "] [Error: Loader]\r\nfirst line\r\nsecond line\r\n");
        var entry = Assert.Single(LogFile.Read(path, CancellationToken.None));
        Assert.Equal(("Error", "Loader", "first line\nsecond line", time), (entry.Level, entry.Source, entry.Message, entry.Timestamp));
    }

    [Fact]
    public void OnlyTheNewest4096AreKeptWithTheirFileIds()
    {
        // The file has 4100 records, 4 past the 4096 cap.
        string path = Write(string.Concat(Enumerable.Range(1, 4100).Select(i => Stamp(DateTimeOffset.Now) + "[Debug:Test] line " + i + "\n")));
        var entries = LogFile.Read(path, CancellationToken.None);
        Assert.Equal(4096, entries.Length);
        // The oldest four are dropped, but ids keep their file positions, so the first kept id is
        // 5, not 1.
        Assert.Equal((5L, "line 5"), (entries[0].Id, entries[0].Message));
        Assert.Equal((4100L, "line 4100"), (entries[^1].Id, entries[^1].Message));
    }

    [Fact]
    public void AFileStillOpenForWritingCanBeRead()
    {
        string path = Path.Combine(_directory, "LogOutput.log");
        // The writer shares the file only for reading, so Read must open it allowing an active
        // writer.
        using var writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read)) { AutoFlush = true };
        writer.WriteLine(Stamp(DateTimeOffset.Now) + "[Message:Game] live");
        Assert.Equal("live", Assert.Single(LogFile.Read(path, CancellationToken.None)).Message);
    }

    [Fact]
    public void FailuresAreIoOrCancellation()
    {
        Assert.Throws<FileNotFoundException>(() => LogFile.Read(Path.Combine(_directory, "missing.log"), CancellationToken.None));
        // A directory path fails with UnauthorizedAccessException, not a file-not-found error.
        Assert.Throws<UnauthorizedAccessException>(() => LogFile.Read(_directory, CancellationToken.None));
        string path = Write(Stamp(DateTimeOffset.Now) + "line\n");
        // An already-cancelled token throws even when the file is readable.
        Assert.Throws<OperationCanceledException>(() => LogFile.Read(path, new CancellationToken(true)));
    }
}
