using Dortelio.Diagnostics;

namespace Dortelio.Tests;

/// <summary>
/// ConsoleHub is static for the whole process, so these tests share the collection and read ids
/// relative to what earlier tests left behind.
/// </summary>
[Collection(ProcessCollection.Name)]
public class ConsoleHubTests
{
    [Fact]
    public void AppendedEntriesAreReadBackAfterTheirId()
    {
        ConsoleHub.Append("Info", "Test", "first");
        // The count is large so the entry just appended is the last one returned.
        var first = ConsoleHub.Read(0, 4096);
        var last = first.Entries[^1];
        ConsoleHub.Append("Warning", "Test", "second");
        // Read returns only entries after the given id, never that id itself.
        var next = ConsoleHub.Read(last.Id, 10);
        Assert.Contains(next.Entries, e => e.Message == "second" && e.Level == "Warning");
        Assert.DoesNotContain(next.Entries, e => e.Id <= last.Id);
    }

    [Fact]
    public void ReadReturnsAtMost256AndTheHistoryDropsTheOldestPastItsLimit()
    {
        // Reading from long.MaxValue returns no entries but still reports LastId, the mark for
        // what follows.
        long before = ConsoleHub.Read(long.MaxValue, 1).LastId;
        for (int i = 0; i < ConsoleHub.HistoryLimit + 10; i++) ConsoleHub.Append("Debug", "Flood", "line " + i);
        // Even a request for 100000 entries is capped at 256.
        var snapshot = ConsoleHub.Read(0, 100000);
        Assert.Equal(256, snapshot.Entries.Length);
        Assert.Equal(before + ConsoleHub.HistoryLimit + 10, snapshot.LastId);
        // The history keeps exactly HistoryLimit entries, so the oldest kept id is LastId -
        // HistoryLimit + 1. For example, LastId 1000 with a limit of 200 gives 801.
        Assert.Equal(snapshot.LastId - ConsoleHub.HistoryLimit + 1, snapshot.FirstId);
        Assert.Equal(snapshot.FirstId, snapshot.Entries[0].Id);
        // The check is "at least 10" because earlier tests may already have filled part of the
        // history.
        Assert.True(snapshot.Dropped >= 10);
    }

    [Fact]
    public void LongMessagesAreCutWithAnEllipsis()
    {
        long before = ConsoleHub.Read(long.MaxValue, 1).LastId;
        ConsoleHub.Append("Info", "Test", new string('x', ConsoleHub.MessageLimit + 5));
        var entry = Assert.Single(ConsoleHub.Read(before, 1).Entries);
        // The ellipsis counts toward MessageLimit, so the cut text plus "…" is exactly the limit
        // long.
        Assert.Equal(ConsoleHub.MessageLimit, entry.Message.Length);
        Assert.EndsWith("x…", entry.Message);
    }

    [Fact]
    public void PhaseAndRuntimeAreReported()
    {
        ConsoleHub.SetPhase("Preloading", "Patching assemblies.");
        var snapshot = ConsoleHub.Read(long.MaxValue, 1);
        Assert.Equal(("Preloading", "Patching assemblies."), (snapshot.Phase, snapshot.Summary));
        // SetRuntime marks the hub ready and moves the phase to Running, replacing the phase set
        // above.
        ConsoleHub.SetRuntime("3 mods", ["Mod A"], [new ConsoleCommandInfo("save", "Saves the game.", true, true)]);
        snapshot = ConsoleHub.Read(long.MaxValue, 1);
        Assert.True(snapshot.Ready);
        Assert.Equal("Running", snapshot.Phase);
        Assert.Equal(["Mod A"], snapshot.Mods);
        Assert.Equal("save", Assert.Single(snapshot.Commands).Name);
    }

    [Fact]
    public void CommandsAreRefusedUntilTheLoaderIsReady()
    {
        // Stopping closes the queue: submits fail and nothing is left to take.
        ConsoleHub.StopCommands("Stopped", "Test");
        Assert.False(ConsoleHub.TrySubmit("save", false, out var detail));
        Assert.Contains("unavailable", detail);
        Assert.False(ConsoleHub.TryTake(out _));
    }

    [Fact]
    public void QueuedCommandsAreTrimmedAndTakenInOrder()
    {
        Ready();
        Assert.True(ConsoleHub.TrySubmit(" save ", false, out _));
        // Arguments are trimmed too. A submission without an origin is recorded as Other.
        Assert.True(ConsoleHub.TrySubmit("give", " sword 2 ", true, ConsoleOrigin.Host, out _));
        Assert.True(ConsoleHub.TryTake(out var first));
        Assert.Equal(("save", "", ConsoleOrigin.Other), (first.Command, first.Arguments, first.Origin));
        Assert.True(ConsoleHub.TryTake(out var second));
        Assert.Equal(("give", "sword 2", true, ConsoleOrigin.Host), (second.Command, second.Arguments, second.Confirmed, second.Origin));
        Assert.False(ConsoleHub.TryTake(out _));
    }

    [Theory]
    [InlineData("two words", "")]
    [InlineData("", "")]
    [InlineData("say", "line\nbreak")]
    public void InvalidCommandsAreRejected(string command, string arguments)
    {
        // The rejected inputs are a name containing a space, an empty name, and arguments holding
        // a line break.
        Ready();
        Assert.False(ConsoleHub.TrySubmit(new ConsoleSubmission(command, false, arguments), out _, out var reason));
        Assert.Equal("invalid-arguments", reason);
    }

    [Fact]
    public void ArgumentsAreLimited()
    {
        Ready();
        Assert.False(ConsoleHub.TrySubmit("say", new string('a', ConsoleHub.ArgumentLimit + 1), false, ConsoleOrigin.Other, out var detail));
        // The refusal names the limit, while exactly ArgumentLimit characters is still accepted.
        Assert.Contains(ConsoleHub.ArgumentLimit.ToString(), detail);
        Assert.True(ConsoleHub.TrySubmit("say", new string('a', ConsoleHub.ArgumentLimit), false, ConsoleOrigin.Other, out _));
    }

    [Fact]
    public void TheQueueHolds32CommandsAndServerSaveOrStopUpTo64()
    {
        Ready();
        // Ordinary submissions fill 32 slots. After that, even a server console "status" is
        // refused. Only save and stop from the server console may use 32 more slots, up to 64, and
        // " stop" counts after trimming.
        for (int i = 0; i < 32; i++) Assert.True(ConsoleHub.TrySubmit("status", false, out _));
        Assert.False(ConsoleHub.TrySubmit(new ConsoleSubmission("status", false), out _, out var reason));
        Assert.Equal("busy", reason);
        Assert.False(ConsoleHub.TrySubmit(new ConsoleSubmission("status", false, "", ConsoleOrigin.ServerConsole), out _, out _));
        for (int i = 32; i < 64; i++) Assert.True(ConsoleHub.TrySubmit(new ConsoleSubmission(i % 2 == 0 ? "save" : " stop", false, "", ConsoleOrigin.ServerConsole), out _, out _));
        Assert.False(ConsoleHub.TrySubmit(new ConsoleSubmission("save", false, "", ConsoleOrigin.ServerConsole), out _, out reason));
        Assert.Equal("busy", reason);
    }

    [Fact]
    public void StoppingDropsQueuedCommandsWithAWarning()
    {
        Ready();
        ConsoleHub.TrySubmit("save", false, out _);
        ConsoleHub.TrySubmit("stop", false, out _);
        long last = ConsoleHub.Read(long.MaxValue, 1).LastId;
        // Dropped commands are reported as a single warning entry carrying their count, here 2.
        ConsoleHub.StopCommands("Stopping", "The game is closing.");
        var snapshot = ConsoleHub.Read(last, 10);
        Assert.False(snapshot.Ready);
        Assert.Equal("Stopping", snapshot.Phase);
        Assert.Equal("2 queued commands were not executed before shutdown.", Assert.Single(snapshot.Entries).Message);
        Assert.False(ConsoleHub.TryTake(out _));
    }

    [Fact]
    public void ALineSplitsIntoCommandAndArgumentsAndKeepsItsReplyData()
    {
        Ready();
        // The line splits at the first run of whitespace. The request id, JSON flag and reply
        // channel 7 stay with the submission unchanged.
        Assert.True(ConsoleHub.TrySubmitLine("  give  sword 2 ", true, ConsoleOrigin.Peer, "req-1", true, 7, out _, out var reason));
        Assert.Equal("", reason);
        Assert.True(ConsoleHub.TryTake(out var submission));
        Assert.Equal(("give", "sword 2", true, ConsoleOrigin.Peer), (submission.Command, submission.Arguments, submission.Confirmed, submission.Origin));
        Assert.Equal(("req-1", true, 7), (submission.RequestId, submission.Json, submission.ReplyChannel));
    }

    [Fact]
    public void ABlankLineIsRejected()
    {
        Ready();
        Assert.False(ConsoleHub.TrySubmitLine(" \t ", false, ConsoleOrigin.DesktopConsole, out var detail));
        Assert.StartsWith("Enter one command name", detail);
    }

    /// <summary>Makes the hub accept commands with an empty queue.</summary>
    private static void Ready()
    {
        // Stopping first drops anything an earlier test left queued; SetRuntime then reopens the
        // queue.
        ConsoleHub.StopCommands("Test", "Reset");
        ConsoleHub.SetRuntime("Test", [], []);
    }
}
