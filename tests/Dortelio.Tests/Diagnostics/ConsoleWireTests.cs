using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Dortelio.Diagnostics;

namespace Dortelio.Tests;

public class ConsoleWireTests
{
    [Fact]
    public async Task ARequestFrameGetsTheSnapshotFrameBack()
    {
        string name = PipeName();
        var entry = new ConsoleEntry(5, DateTimeOffset.UnixEpoch, "Info", "Loader", "ready");
        var reply = new ConsoleSnapshot("s1", "Running", "ok", true, 1, 5, 0, [entry], [], ["Mod"], true, "done");
        ConsoleRequest? received = null;
        var server = Serve(name, async pipe =>
        {
            // A frame is a 4-byte little-endian length followed by that many bytes of UTF-8 JSON.
            byte[] body = await ReadFrame(pipe);
            received = JsonSerializer.Deserialize<ConsoleRequest>(body);
            await WriteFrame(pipe, JsonSerializer.SerializeToUtf8Bytes(reply));
        });
        var snapshot = await ConsoleWire.ExchangeAsync(name, new ConsoleRequest("submit", 4, 10, "save", true, "now"), CancellationToken.None);
        await server;
        // Records compare by value, so this checks that every request field crossed the pipe
        // intact.
        Assert.Equal(new ConsoleRequest("submit", 4, 10, "save", true, "now"), received);
        Assert.Equal(("s1", "Running", true, "done", "Mod"), (snapshot.SessionId, snapshot.Phase, snapshot.Accepted, snapshot.Detail, snapshot.Mods[0]));
        Assert.Equal(entry, Assert.Single(snapshot.Entries));
    }

    [Theory]
    [InlineData("other-pipe")]
    [InlineData("dortelio-console-a/b")]
    [InlineData("dortelio-console-a:b")]
    [InlineData("")]
    public async Task OnlyLocalConsolePipeNamesAreAccepted(string name)
    {
        await Assert.ThrowsAsync<ArgumentException>(() => ConsoleWire.ExchangeAsync(name, new ConsoleRequest("read"), CancellationToken.None));
    }

    [Fact]
    public async Task ANameLongerThan160IsRejected()
    {
        // The 17-character prefix plus 144 gives 161, one past the 160 limit.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            ConsoleWire.ExchangeAsync("dortelio-console-" + new string('a', 144), new ConsoleRequest("read"), CancellationToken.None));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(-1)]
    [InlineData(8 * 1024 * 1024 + 1)]
    public async Task AResponseLengthOutsideItsLimitIsRejected(int length)
    {
        string name = PipeName();
        var server = Serve(name, async pipe =>
        {
            await ReadFrame(pipe);
            var header = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(header, length);
            await pipe.WriteAsync(header);
            await pipe.FlushAsync();
        });
        await Assert.ThrowsAsync<InvalidDataException>(() => ConsoleWire.ExchangeAsync(name, new ConsoleRequest("read"), CancellationToken.None));
        await server;
    }

    [Fact]
    public async Task ANullResponseIsRejected()
    {
        string name = PipeName();
        var server = Serve(name, async pipe =>
        {
            await ReadFrame(pipe);
            // The literal JSON null yields no snapshot and must be refused rather than returned.
            await WriteFrame(pipe, Encoding.UTF8.GetBytes("null"));
        });
        await Assert.ThrowsAsync<InvalidDataException>(() => ConsoleWire.ExchangeAsync(name, new ConsoleRequest("read"), CancellationToken.None));
        await server;
    }

    [Fact]
    public async Task AnOversizedRequestSendsNothing()
    {
        string name = PipeName();
        int available = -1;
        var server = Serve(name, async pipe =>
        {
            var buffer = new byte[4];
            available = await pipe.ReadAsync(buffer);
        });
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            ConsoleWire.ExchangeAsync(name, new ConsoleRequest("submit", Arguments: new string('a', 17 * 1024)), CancellationToken.None));
        await server;
        Assert.Equal(0, available);
    }

    [Fact]
    public async Task AMissingServerTimesOut()
    {
        // Nothing listens on this fresh name, so only the token ends the connect wait.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ConsoleWire.ExchangeAsync(PipeName(), new ConsoleRequest("read"), cancel.Token));
    }

    [Fact]
    public void TheHostServesOnlyOnWindows()
    {
        // On Windows the host really serves, so this check runs only on other systems.
        if (OperatingSystem.IsWindows()) return;
        string root = Directory.CreateTempSubdirectory("dortelio-host-").FullName;
        try
        {
            ConsoleHost.Start(root);
            Assert.False(ConsoleHost.TryOpenDesktop(out var detail));
            Assert.Equal("The desktop console transport is unavailable.", detail);
            // Elsewhere the host must create nothing under the root.
            Assert.False(Directory.Exists(Path.Combine(root, "Dortelio")));
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>
    /// The random suffix keeps concurrent tests off each other's pipes. The prefix is the one
    /// ExchangeAsync accepts.
    /// </summary>
    private static string PipeName() => "dortelio-console-test-" + Guid.NewGuid().ToString("N")[..12];

    private static async Task Serve(string name, Func<NamedPipeServerStream, Task> exchange)
    {
        // The server is asynchronous so that WaitForConnectionAsync honours the timeout token.
        await using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The timeout bounds the wait, so a client that never connects fails the test instead of
        // hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await pipe.WaitForConnectionAsync(timeout.Token);
        await exchange(pipe);
    }

    private static async Task<byte[]> ReadFrame(Stream pipe)
    {
        var header = new byte[4];
        await pipe.ReadExactlyAsync(header);
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
        await pipe.ReadExactlyAsync(body);
        return body;
    }

    private static async Task WriteFrame(Stream pipe, byte[] body)
    {
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
        await pipe.WriteAsync(header);
        await pipe.WriteAsync(body);
        await pipe.FlushAsync();
    }
}
