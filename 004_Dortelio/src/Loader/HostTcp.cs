using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Dortelio.Loader;

// Optional line requests from localhost. The authenticated connection is the
// client identity.
internal static class HostTcp
{
    private const string PortVariable = "DORTELIO_HOST_PORT";
    private const string TokenVariable = "DORTELIO_HOST_TOKEN";
    /// <summary>
    /// Counted in UTF-16 characters of the variable, not in bytes.
    /// </summary>
    private const int MinTokenLength = 16;
    private const int MaxClients = 2;
    /// <summary>
    /// Counted in raw received bytes before UTF-8 decoding.
    /// </summary>
    private const int MaxLineBytes = 2048;
    /// <summary>
    /// Per-client queue capacity; a full queue closes that client rather than blocking the caller.
    /// </summary>
    private const int SendLimit = 1024;
    private const int AuthTimeoutMs = 10000;
    private const int SendTimeoutMs = 10000;
    private const int StopDrainMs = 1000;
    /// <summary>
    /// Throws on malformed bytes and writes no BOM; Handle relies on that exception to refuse
    /// non-UTF-8 lines.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private static readonly object Sync = new();
    private static readonly List<Client> Clients = new();
    private static TcpListener _listener;
    private static Thread _acceptor;
    /// <summary>
    /// Only the SHA-256 digest of the token is kept after Start.
    /// </summary>
    private static byte[] _tokenHash;
    private static int _port;
    /// <summary>
    /// Incremented before use, so ids start at 1 and a channel of 0 or less never matches a client.
    /// </summary>
    private static int _nextId;
    private static volatile bool _stopped;

    /// <summary>
    /// Zero means not listening, so this is null until Accept has bound the socket and again after
    /// Stop.
    /// </summary>
    internal static int? Port => Volatile.Read(ref _port) is var port && port != 0 ? port : null;
    internal static int ClientCount { get { lock (Sync) return Clients.Count(client => client.Authenticated); } }
    /// <summary>
    /// Includes unauthenticated clients, whose queues may hold an auth reply.
    /// </summary>
    internal static int PendingCount { get { lock (Sync) return Clients.Sum(client => client.Queued); } }

    internal static void Start()
    {
        // Stop never clears _acceptor, so Start takes effect at most once per process.
        if (!Host.IsServer || _acceptor != null) return;
        var rawPort = Environment.GetEnvironmentVariable(PortVariable);
        var token = Environment.GetEnvironmentVariable(TokenVariable);
        var hasPort = !string.IsNullOrWhiteSpace(rawPort);
        var hasToken = !string.IsNullOrEmpty(token);
        if (!hasPort && !hasToken) return;
        // Only one variable set is treated as a configuration mistake; neither set keeps the
        // feature silently off.
        if (!hasPort || !hasToken) { Info($"Host TCP is off: set both {PortVariable} and {TokenVariable} to enable it."); return; }
        // Trim removes outer whitespace, and NumberStyles.None rejects signs and separators, so "
        // 8080 " passes and "+8080" does not.
        if (!int.TryParse(rawPort.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port < 1 || port > 65535) { Warn($"Host TCP is off: {PortVariable} must be a port from 1 to 65535."); return; }
        if (token.Length < MinTokenLength) { Warn($"Host TCP is off: {TokenVariable} must be at least {MinTokenLength} characters."); return; }
        _tokenHash = SHA256.HashData(Encoding.UTF8.GetBytes(token));
        // Clears the token from the process environment once its hash is stored.
        Environment.SetEnvironmentVariable(TokenVariable, null);
        _stopped = false; _acceptor = new Thread(() => Accept(port)) { IsBackground = true, Name = "Dortelio host TCP" }; _acceptor.Start();
    }

    // A local shutdown gets a short final-write chance, then every socket is
    // closed.
    internal static void Stop()
    {
        // Setting _stopped first stops the acceptor loop and Admit from taking new clients.
        _stopped = true; TcpListener listener; Client[] clients;
        // Takes a snapshot under the lock; the clients are closed afterwards because Close calls
        // Remove, which locks Sync again.
        lock (Sync) { listener = _listener; _listener = null; clients = Clients.ToArray(); }
        try { listener?.Stop(); } catch (SocketException) { } // already stopped
        // Finishing every client before waiting lets all writers drain at the same time.
        foreach (var client in clients) client.Finish("server stopping");
        // The deadline is shared across clients: if the first writer takes 700 ms, the next gets
        // at most 300 ms.
        var deadline = Environment.TickCount64 + StopDrainMs;
        foreach (var client in clients)
        {
            client.WaitSent((int)Math.Max(0, deadline - Environment.TickCount64));
            client.Close("server stopping");
        }
        Volatile.Write(ref _port, 0);
    }

    internal static void Send(int channel, string line)
    {
        if (channel <= 0 || string.IsNullOrEmpty(line)) return;
        // If the client closes after the lookup, its Send swallows the completed-queue exception
        // and the line is dropped.
        Client client; lock (Sync) client = Clients.FirstOrDefault(item => item.Id == channel); client?.Send(line);
    }
    internal static void Broadcast(string line)
    {
        // Unauthenticated clients are skipped, so nothing but the auth reply reaches a peer before
        // its token is accepted.
        if (string.IsNullOrEmpty(line)) return; Client[] clients; lock (Sync) { if (Clients.Count == 0) return; clients = Clients.Where(item => item.Authenticated).ToArray(); }
        foreach (var client in clients) client.Send(line);
    }

    private static void Accept(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        try { listener.Start(); } catch (SocketException error) { Warn($"Host TCP could not listen on 127.0.0.1:{port}: {error.Message}"); return; }
        // If Stop ran while the listener was starting, it is stopped here; otherwise it is
        // published so Stop can stop it and unblock AcceptTcpClient.
        lock (Sync) { if (_stopped) { listener.Stop(); return; } _listener = listener; }
        Volatile.Write(ref _port, port); Info($"Host TCP listening on 127.0.0.1:{port}.");
        // Stopping the listener makes AcceptTcpClient throw, and the catches below turn that into
        // a loop exit.
        while (!_stopped)
        {
            TcpClient socket;
            try { socket = listener.AcceptTcpClient(); }
            catch (ObjectDisposedException) { break; }
            catch (InvalidOperationException) { break; }
            catch (SocketException) when (_stopped) { break; }
            catch (SocketException) { Thread.Sleep(100); continue; }
            // A failing admission disposes only that socket, and accepting continues.
            try { Admit(socket); } catch (Exception error) { Warn($"Host TCP client failed: {error.Message}"); try { socket.Dispose(); } catch (Exception) { } }
        }
    }

    private static void Admit(TcpClient socket)
    {
        Client client = null; Client unauthenticated = null;
        lock (Sync)
        {
            // With two authenticated clients, unauthenticated stays null, the count stays at 2,
            // and the new socket is disposed below.
            if (!_stopped && Clients.Count >= MaxClients)
            {
                unauthenticated = Clients.FirstOrDefault(item => !item.Authenticated);
                // Evicting a pending client means two idle, unauthenticated connections cannot
                // lock out a peer that has the token.
                if (unauthenticated != null) Clients.Remove(unauthenticated); // never fill every seat before auth
            }
            if (!_stopped && Clients.Count < MaxClients) { client = new Client(Interlocked.Increment(ref _nextId), socket); Clients.Add(client); }
        }
        // The evicted client is closed after the lock is released; its Remove is then a no-op.
        unauthenticated?.Close("replaced");
        if (client == null) { try { socket.Dispose(); } catch (Exception) { } return; }
        Info($"Host TCP client {client.Id} connected.");
        // Rethrowing lets Accept log the failure and dispose the socket.
        try { client.Start(); } catch (Exception) { client.Close("error"); throw; }
    }

    private static void Remove(Client client) { lock (Sync) Clients.Remove(client); }

    // Hash both sides so the comparison touches a fixed amount of data.
    private static bool TokenMatches(string candidate)
    {
        var expected = _tokenHash;
        // The hash is null when Start never accepted a configuration, so every candidate fails.
        if (expected == null || candidate == null) return false;
        return CryptographicOperations.FixedTimeEquals(SHA256.HashData(Encoding.UTF8.GetBytes(candidate)), expected);
    }

    // The first visible word for failures that are not real id-bearing
    // requests, without introducing a competing line parser.
    private static string FirstWord(string line)
    {
        // For "#7 confirm kick bob", index skips "#7" and then "confirm", so the result is "kick";
        // blank input gives "".
        var words = (line ?? "").Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        int index = 0; if (index < words.Length && words[index].StartsWith('#')) index++;
        if (index < words.Length && string.Equals(words[index], "confirm", StringComparison.OrdinalIgnoreCase)) index++;
        return index < words.Length ? words[index] : "";
    }

    private static void Info(string message) => RuntimeEntryPoint.LogSource?.LogInfo(message);
    private static void Warn(string message) => RuntimeEntryPoint.LogSource?.LogWarning(message);

    // One socket, one writer and at most 1024 queued lines. The token is
    // required as the first line within 10 seconds.
    private sealed class Client
    {
        /// <summary>
        /// The state leaves Pending only through CompareExchange, so either the token check or the
        /// timeout wins, never both.
        /// </summary>
        private const int Pending = 0, Accepted = 1, Rejected = 2;
        private readonly TcpClient _socket;
        private readonly NetworkStream _stream;
        /// <summary>
        /// Bounded to SendLimit; TryAdd without a timeout returns false when full instead of
        /// blocking.
        /// </summary>
        private readonly BlockingCollection<string> _outgoing = new(new ConcurrentQueue<string>(), SendLimit);
        private Timer _authTimer;
        private Thread _writer;
        private int _auth = Pending, _closed;
        /// <summary>
        /// A non-null value stops the reader loop and becomes the writer's close reason.
        /// </summary>
        private volatile string _finishReason;

        internal Client(int id, TcpClient socket)
        {
            // The send timeout makes a peer that stops reading fail _stream.Write in the writer,
            // which then closes the client.
            Id = id; _socket = socket; socket.SendTimeout = SendTimeoutMs; socket.NoDelay = true; _stream = socket.GetStream();
        }
        internal int Id { get; }
        internal bool Authenticated => Volatile.Read(ref _auth) == Accepted;
        internal int Queued => _outgoing.Count;

        internal void Start()
        {
            // Fires once after the timeout; if the token was already accepted, Reject's
            // CompareExchange fails and nothing happens.
            _authTimer = new Timer(_ => { try { Reject("authentication timed out", "Send the host token as the first line within 10 seconds."); } catch (Exception) { Close("error"); } }, null, AuthTimeoutMs, Timeout.Infinite);
            // The writer is stored so WaitSent can join it; the reader thread is not kept.
            _writer = new Thread(Write) { IsBackground = true, Name = "Dortelio host TCP send " + Id }; _writer.Start();
            new Thread(Read) { IsBackground = true, Name = "Dortelio host TCP receive " + Id }.Start();
        }

        // Lets lines already queued finish briefly after the listener stops.
        internal void WaitSent(int timeoutMs) { var writer = _writer; if (writer != null && writer != Thread.CurrentThread) writer.Join(Math.Max(0, timeoutMs)); }

        internal void Send(string line)
        {
            // TryAdd returns false only when the queue is full, which closes the client; after
            // CompleteAdding it throws and the line is dropped.
            try { if (_outgoing.TryAdd(line)) return; }
            catch (InvalidOperationException) { return; }
            Close("send queue full");
        }
        internal void Close(string reason)
        {
            // Only the first caller proceeds, so the writer, reader, timer and Stop may all call
            // Close.
            if (Interlocked.Exchange(ref _closed, 1) != 0) return;
            _authTimer?.Dispose(); try { _outgoing.CompleteAdding(); } catch (ObjectDisposedException) { }
            try { _socket.Dispose(); } catch (Exception) { }
            Remove(this); Info($"Host TCP client {Id} disconnected ({reason}).");
        }
        // Stop reading, still write queued lines first.
        internal void Finish(string reason) { _finishReason = reason; try { _outgoing.CompleteAdding(); } catch (ObjectDisposedException) { } }

        private void Reject(string reason, string detail)
        {
            if (Interlocked.CompareExchange(ref _auth, Rejected, Pending) != Pending) return;
            // The reply is queued before Finish completes the queue, so the writer still sends it
            // before shutting down.
            HostOutput.Reply(null, Id, "auth", false, new { code = "unauthorized", error = detail }); Finish(reason);
        }

        private void Write()
        {
            var reason = "connection closed";
            try
            {
                // Blocks until a line arrives, and after CompleteAdding still yields what remains
                // before ending.
                foreach (var line in _outgoing.GetConsumingEnumerable())
                {
                    var bytes = Encoding.UTF8.GetBytes(line.EndsWith('\n') ? line : line + "\n"); _stream.Write(bytes, 0, bytes.Length);
                }
                // Stop() waits for this writer, so the final queued lines are
                // sent before the complete stream is disposed.
                reason = _finishReason ?? reason;
                // Half-closes the send side so the peer reads end-of-stream after the final lines;
                // Close then disposes the socket.
                try { _socket.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { } // already closed
            }
            catch (Exception error) when (error is IOException or ObjectDisposedException or SocketException or InvalidOperationException) { reason = "send failed"; }
            catch (Exception) { reason = "error"; }
            // Runs on every path; Close ignores repeat calls.
            Close(reason);
        }

        private void Read()
        {
            // The extra byte lets a 2048-byte line ending in CRLF fit (2049 bytes stored, 2048
            // after the '\r' is dropped), while 2049 bytes without '\r' fail the length check.
            var chunk = new byte[4096]; var raw = new byte[MaxLineBytes + 1]; int count = 0;
            try
            {
                while (_finishReason == null)
                {
                    // A read of zero bytes means the peer closed its side.
                    var read = _stream.Read(chunk, 0, chunk.Length); if (read <= 0) break;
                    // The loop also stops mid-chunk once Finish is set, so bytes after a rejection
                    // are never handled.
                    for (int i = 0; i < read && _finishReason == null; i++)
                    {
                        if (chunk[i] != '\n') { if (count == raw.Length) { HostOutput.Reply(null, Id, "", false, new { code = "too-large", error = "Lines are limited to " + MaxLineBytes + " bytes." }); Finish("line too long"); break; } raw[count++] = chunk[i]; continue; }
                        var length = count > 0 && raw[count - 1] == '\r' ? count - 1 : count; count = 0;
                        if (length > MaxLineBytes) { HostOutput.Reply(null, Id, "", false, new { code = "too-large", error = "Lines are limited to " + MaxLineBytes + " bytes." }); Finish("line too long"); break; }
                        Handle(raw, length);
                    }
                }
            }
            catch (Exception error) when (error is IOException or ObjectDisposedException or SocketException or InvalidOperationException) { }
            catch (Exception) { Close("error"); return; }
            // After Finish, the writer closes once it has drained; otherwise the peer ended the
            // stream or reading failed, and the client is closed here.
            if (_finishReason == null) Close("connection closed");
        }

        private void Handle(byte[] bytes, int count)
        {
            string line;
            try { line = Utf8.GetString(bytes, 0, count); }
            catch (DecoderFallbackException) { if (!Authenticated) Reject("authentication failed", "The host token was not accepted."); else HostOutput.Reply(null, Id, "", false, new { code = "invalid-arguments", error = "Lines must be UTF-8." }); return; }
            if (!Authenticated)
            {
                // Only one attempt is allowed: a wrong first line rejects and finishes the client.
                if (!TokenMatches(line)) { Reject("authentication failed", "The host token was not accepted."); return; }
                if (Interlocked.CompareExchange(ref _auth, Accepted, Pending) != Pending) return; // timeout won first
                _authTimer?.Dispose(); HostOutput.Reply(null, Id, "auth", true, new { version = 1 });
                Info($"Host TCP client {Id} authenticated.");
                return;
            }
            // Blank or whitespace-only lines get no reply.
            if (line.Trim().Length == 0) return;
            // The request id the parser found is echoed even on a syntax failure, and FirstWord
            // names the command in the reply.
            if (!HostLine.TryParse(line, out var id, out var confirmed, out var validId, out var syntaxError)) { HostOutput.Reply(validId, Id, FirstWord(line), false, new { code = syntaxError, error = Describe(syntaxError) }); return; }
            // The client Id is passed along, the same number Send accepts as a channel.
            if (!Dortelio.Diagnostics.ConsoleHub.TrySubmitLine(id, confirmed, Dortelio.Diagnostics.ConsoleOrigin.Peer, validId, true, Id, out var output, out var failureCode)) HostOutput.Reply(validId, Id, FirstWord(id), false, new { code = failureCode, error = output });
        }

        /// <summary>
        /// Any code other than the two listed gets the missing-command text.
        /// </summary>
        private static string Describe(string error) => error switch
        {
            "invalid-id" => "A request id is 1 to 64 letters, digits, '.', '_', ':' or '-'.",
            "too-large" => "Lines are limited to " + MaxLineBytes + " characters.",
            _ => "A command is required."
        };
    }
}
