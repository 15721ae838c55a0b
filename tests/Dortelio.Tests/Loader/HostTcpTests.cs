using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Dortelio.Diagnostics;
using Dortelio.Loader;

namespace Dortelio.Tests.Loader;

[Collection(ProcessCollection.Name)]
public sealed class HostTcpTests
{
    private const string Token = "test-token-0123456789";

    [Fact]
    public void TokenGuardsTheChannelAndRepliesReachTheAskingClient()
    {
        _ = LoaderGame.Root;
        int port = FreePort();
        // The host reads its port and token from the environment when it starts, so both are set
        // before Start.
        Environment.SetEnvironmentVariable("DORTELIO_HOST_PORT", port.ToString());
        Environment.SetEnvironmentVariable("DORTELIO_HOST_TOKEN", Token);
        ConsoleHub.StopCommands("Starting", "Test");
        ConsoleHub.SetRuntime("test", [], []);
        try
        {
            HostTcp.Start();
            // Start clears the token variable once it has read it.
            Assert.Null(Environment.GetEnvironmentVariable("DORTELIO_HOST_TOKEN"));
            // The listener can come up after Start returns, so wait until Port reports the chosen
            // one.
            Assert.True(SpinWait.SpinUntil(() => HostTcp.Port == port, 5000));

            // A wrong token gets an "unauthorized" auth reply, then the connection is closed.
            // ReadLine sees that as null.
            using (var intruder = new Client(port))
            {
                intruder.Send("wrong-token-0123456789");
                JsonNode refused = intruder.Read();
                Assert.Equal(("auth", false, "unauthorized"), ((string?)refused["command"], (bool?)refused["ok"], (string?)refused["code"]));
                Assert.Null(intruder.ReadLine());
            }

            using var client = new Client(port);
            client.Send(Token);
            JsonNode accepted = client.Read();
            Assert.Equal(("auth", true), ((string?)accepted["command"], (bool?)accepted["ok"]));
            // The "#r1" prefix is a request id, echoed back as "id" so a client can match replies
            // to requests.
            client.Send("#r1 mods --all");
            ConsoleSubmission? submission = null;
            // The console is not running yet, so the submission waits in the hub for TryTake and
            // the test answers it by hand.
            Assert.True(SpinWait.SpinUntil(() => ConsoleHub.TryTake(out submission), 5000));
            Assert.Equal(("mods", "--all", "r1", ConsoleOrigin.Peer), (submission!.Command, submission.Arguments, submission.RequestId, submission.Origin));
            HostCommands.Respond(submission, true, "2 mods", new { count = 2 });
            JsonNode reply = client.Read();
            Assert.Equal(("r1", "mods", true, 2), ((string?)reply["id"], (string?)reply["command"], (bool?)reply["ok"], (int?)reply["data"]?["count"]));

            // With the console running, a remote command is routed by the host command table and
            // its answer comes back on the asking channel.
            RuntimeConsole.Initialize();
            client.Send("#r2 requirements bogus");
            // Update must be pumped for the console to take the queued command. Available turns
            // true once reply bytes arrive.
            Assert.True(SpinWait.SpinUntil(() => { RuntimeConsole.Update(); return client.Available; }, 5000));
            JsonNode usage = client.Read();
            Assert.Equal(("r2", "requirements", false, "invalid-arguments"),
                ((string?)usage["id"], (string?)usage["command"], (bool?)usage["ok"], (string?)usage["code"]));
            client.Send("#r3 teleport home");
            Assert.True(SpinWait.SpinUntil(() => { RuntimeConsole.Update(); return client.Available; }, 5000));
            JsonNode unknown = client.Read();
            Assert.Equal(("r3", "unknown-command"), ((string?)unknown["id"], (string?)unknown["code"]));
        }
        finally
        {
            HostTcp.Stop();
            RuntimeConsole.Shutdown();
            ConsoleHub.StopCommands("Stopped", "Test");
            Environment.SetEnvironmentVariable("DORTELIO_HOST_PORT", null);
            Environment.SetEnvironmentVariable("DORTELIO_HOST_TOKEN", null);
        }
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port. The listener is stopped so the host can
        // bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private sealed class Client : IDisposable
    {
        private readonly TcpClient _socket = new();
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;

        internal Client(int port)
        {
            _socket.Connect(IPAddress.Loopback, port);
            // A missing reply fails the read after 5 s instead of hanging the test.
            _socket.ReceiveTimeout = 5000;
            var stream = _socket.GetStream();
            _reader = new StreamReader(stream);
            // The host reads newline-terminated lines. AutoFlush sends each line at once.
            _writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
        }

        internal void Send(string line) => _writer.WriteLine(line);

        internal string? ReadLine() => _reader.ReadLine();

        internal bool Available => _socket.Available > 0;

        internal JsonNode Read() => JsonNode.Parse(ReadLine() ?? throw new EndOfStreamException())!;

        public void Dispose() => _socket.Dispose();
    }
}
