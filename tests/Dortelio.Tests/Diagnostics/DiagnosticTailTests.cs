using Dortelio.Diagnostics;

namespace Dortelio.Tests;

[Collection(ProcessCollection.Name)]
public class DiagnosticTailTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("dortelio-tail-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public void TheBootstrapTailPublishesLinesWrittenSinceTheStart()
    {
        // The bootstrap writes "<ISO-8601> message" lines to solmerel-bootstrap.log.
        string path = Path.Combine(_directory, "solmerel-bootstrap.log");
        // A little in the past, so a coarse file time still counts as written since the start.
        var started = DateTimeOffset.UtcNow.AddSeconds(-5);
        // The file has three lines: one stamped before the start, one after it, and one with no
        // stamp. Only the second may be published.
        File.WriteAllText(path, started.AddMinutes(-1).ToString("O") + " before the start\n" + started.AddSeconds(1).ToString("O") + " entered\nno timestamp\n");
        var tail = new DiagnosticTail(path, "Bootstrap", "Debug", started, true);
        long last = ConsoleHub.Read(long.MaxValue, 1).LastId;
        tail.Poll();
        // Text without its newline is held back until the line is completed.
        File.AppendAllText(path, started.AddSeconds(2).ToString("O") + " partial");
        tail.Poll();
        // A single entry shows that the early line, the unstamped line and the unfinished line
        // were all withheld.
        var entry = Assert.Single(ConsoleHub.Read(last, 10).Entries);
        Assert.Equal(("Debug", "Bootstrap"), (entry.Level, entry.Source));
        Assert.EndsWith(" entered", entry.Message);
        File.AppendAllText(path, " line\n");
        // The held text and the appended rest come out as one line.
        tail.Poll();
        Assert.EndsWith(" partial line", ConsoleHub.Read(entry.Id, 10).Entries.Single().Message);
    }

    [Fact]
    public void AnUntimestampedTailFlushesItsLastPartialLine()
    {
        string path = Path.Combine(_directory, "ErrorLog.log");
        File.WriteAllText(path, "first\r\nsecond");
        // Without timestamps, every line is published, "\r\n" endings are stripped, and the last
        // line is flushed even without a newline.
        var tail = new DiagnosticTail(path, "Native stderr", "Error", DateTimeOffset.UtcNow.AddMinutes(-1), false);
        long last = ConsoleHub.Read(long.MaxValue, 1).LastId;
        tail.Poll();
        Assert.Equal(["first", "second"], ConsoleHub.Read(last, 10).Entries.Select(e => e.Message));
    }

    [Fact]
    public void AFileNotWrittenSinceTheStartIsSkipped()
    {
        string path = Path.Combine(_directory, "ErrorLog.log");
        File.WriteAllText(path, "old\n");
        // Backdating the write time to before the start makes the tail skip the file's content.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-1));
        var tail = new DiagnosticTail(path, "Native stderr", "Error", DateTimeOffset.UtcNow.AddMinutes(-1), false);
        long last = ConsoleHub.Read(long.MaxValue, 1).LastId;
        tail.Poll();
        Assert.Empty(ConsoleHub.Read(last, 10).Entries);
    }
}
