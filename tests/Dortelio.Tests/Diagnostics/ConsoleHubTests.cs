using Dortelio.Diagnostics;

namespace Dortelio.Tests;

[Collection(ProcessCollection.Name)]
public class ConsoleHubTests
{
    [Fact]
    public void AppendedEntriesAreReadBackAfterTheirId()
    {
        ConsoleHub.Append("Info", "Test", "first");
        var first = ConsoleHub.Read(0, 4096);
        var last = first.Entries[^1];
        ConsoleHub.Append("Warning", "Test", "second");
        var next = ConsoleHub.Read(last.Id, 10);
        Assert.Contains(next.Entries, e => e.Message == "second" && e.Level == "Warning");
        Assert.DoesNotContain(next.Entries, e => e.Id <= last.Id);
    }
}
