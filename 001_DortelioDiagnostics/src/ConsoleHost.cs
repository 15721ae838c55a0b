/*
 * Runs a per-process named-pipe endpoint on Windows. A separate desktop console process uses it to
 * page through the shared ConsoleHub history and to queue commands. It also polls two log files
 * into that history. Start creates the first pipe instance, publishes its name to a JSON endpoint
 * file under the game's UserData folder, and then starts two serve loops and one log-tail loop,
 * all on one cancellation token. Stop cancels that token, removes the endpoint file if it still
 * names this pipe, and releases the desktop process handle. Once Stop has run, _stopped stays
 * true, so Start can never run again.
 */
namespace Dortelio.Diagnostics;

using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;

public static class ConsoleHost {
    public const string EndpointFileName = "console-endpoint.json";
    /// <summary>
    /// Guards every static field below across Start, TryOpenDesktop and Stop.
    /// </summary>
    static readonly object Sync = new();
    static CancellationTokenSource? _stop;
    static string? _gameRoot, _pipeName, _endpointPath;
    static Process? _desktop;
    static bool _stopped;
    public static void Start(string gameRoot) {
        if (!OperatingSystem.IsWindows()) return;
        lock (Sync) {
            // A second call while running, or any call after Stop, returns without effect.
            if (_stop is not null || _stopped) return;
            string root = Path.GetFullPath(gameRoot); if (!Directory.Exists(root)) throw new DirectoryNotFoundException(root);
            // The name has the "dortelio-console-" prefix that ConsoleWire.ExchangeAsync requires,
            // then the process id, then a 32-hex-digit GUID, so it stays well under that method's
            // 160-character cap.
            string name = "dortelio-console-" + Environment.ProcessId.ToString() + "-" + Guid.NewGuid().ToString("N");
            // The first instance exists before the name is published. If CreatePipe throws,
            // nothing is published and _stop stays null, so Start can be called again.
            var first = CreatePipe(name); _gameRoot = root; _pipeName = name; PublishEndpoint(root, name); _stop = new(); var token = _stop.Token;
            // Two loops share the name, which matches the pipe's instance cap of 2. The first loop
            // runs on the calling thread until its first await.
            _ = ServeAsync(name, first, token); _ = Task.Run(() => ServeAsync(name, null, token)); _ = Task.Run(() => TailDiagnosticsAsync(root, token));
        }
    }
    public static bool TryOpenDesktop(out string detail) {
        lock (Sync) {
            // Requires that Start succeeded and that Stop has not yet cancelled the token.
            if (_stop is null || _stop.IsCancellationRequested || _gameRoot is null || _pipeName is null) { detail = "The desktop console transport is unavailable."; return false; }
            try {
                // A console that is still running is reused rather than launched a second time,
                // and this counts as success.
                if (_desktop is { HasExited: false }) { detail = "The desktop console is already open."; return true; }
                string? loader = Path.GetDirectoryName(typeof(ConsoleHost).Assembly.Location);
                string executable = Path.Combine(loader!, "Dortelio.Console.exe");
                if (!File.Exists(executable)) { detail = "The desktop console executable is missing from the Loader runtime."; return false; }
                // ArgumentList passes "--pipe" and the pipe name as separate arguments, with
                // quoting handled per argument.
                var start = new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = loader, WindowStyle = ProcessWindowStyle.Normal }; start.ArgumentList.Add("--pipe"); start.ArgumentList.Add(_pipeName);
                // Points the child's .NET runtime lookup at the "dotnet" folder under the game
                // root and turns off multilevel lookup.
                string dotnet = Path.Combine(_gameRoot, "dotnet"); start.Environment["DOTNET_ROOT"] = dotnet; start.Environment["DOTNET_ROOT_X64"] = dotnet; start.Environment["DOTNET_MULTILEVEL_LOOKUP"] = "0";
                // Disposing the old handle does not end that process. Process.Start returns null
                // when no new process was started, and that case is reported as failure.
                _desktop?.Dispose(); _desktop = Process.Start(start); detail = _desktop is null ? "The desktop console did not start." : "Desktop console opened."; return _desktop is not null;
            } catch (Exception ex) { detail = "Could not open the desktop console: " + ex.Message; return false; }
        }
    }
    /// <summary>
    /// One-shot: a second call does nothing, and the desktop console process is left running.
    /// </summary>
    public static void Stop() { lock (Sync) { if (_stopped) return; _stopped = true; _stop?.Cancel(); RetractEndpoint(); _desktop?.Dispose(); _desktop = null; } }
    static void PublishEndpoint(string root, string name) {
        try {
            var endpoint = new ConsoleEndpoint(1, name, Environment.ProcessId, DateTimeOffset.UtcNow);
            string userData = ResolveUserData(root); Directory.CreateDirectory(userData);
            // Writing to a .tmp file and then moving it over the target keeps readers from seeing
            // half-written JSON. _endpointPath is set only on success, so a failed publish leaves
            // nothing for RetractEndpoint to delete.
            string path = Path.Combine(userData, EndpointFileName), temp = path + ".tmp"; File.WriteAllText(temp, JsonSerializer.Serialize(endpoint)); File.Move(temp, path, true); _endpointPath = path;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ConsoleHub.Append("Warning", "Console", "The console endpoint could not be published: " + ex.Message); }
    }
    static string ResolveUserData(string root) {
        string dortelio = Path.Combine(root, "Dortelio", "UserData");
        if (Directory.Exists(dortelio)) return dortelio;
        string legacy = Path.Combine(root, "OpenACAI", "UserData");
        // Uses the other UserData folder only when it exists. Otherwise the Dortelio folder is
        // created.
        return Directory.Exists(legacy) ? legacy : dortelio;
    }
    static void RetractEndpoint() {
        string? path = _endpointPath; _endpointPath = null;
        // The file is deleted only while it still contains this pipe's name, so an endpoint
        // rewritten by another process survives. I/O errors here are ignored.
        try { if (path is not null && _pipeName is not null && File.Exists(path) && File.ReadAllText(path).Contains(_pipeName, StringComparison.Ordinal)) File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Up to 2 instances, current user only, asynchronous I/O, with a 4 KB input buffer and a 64 KB
    /// output buffer.
    /// </summary>
    static NamedPipeServerStream CreatePipe(string name) => new(name, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous, 4096, 65536);
    /// <summary>
    /// Each connection carries exactly one request and one response. After that the instance is
    /// disposed and a fresh one waits for the next client.
    /// </summary>
    static async Task ServeAsync(string name, NamedPipeServerStream? first, CancellationToken token) {
        NamedPipeServerStream? next = first;
        try {
            while (!token.IsCancellationRequested) {
                // The pre-created instance is used only on the first pass. Clearing next hands
                // ownership to the using declaration.
                using var pipe = next ?? CreatePipe(name); next = null; await pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
                // A client that stalls mid-exchange is cut off after 5 seconds, which frees the
                // instance.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token); deadline.CancelAfter(TimeSpan.FromSeconds(5));
                try {
                    var request = await ConsoleWire.ReadAsync<ConsoleRequest>(pipe, ConsoleWire.MaximumRequestBytes, deadline.Token).ConfigureAwait(false);
                    ConsoleSnapshot snapshot;
                    // A negative cursor is treated as 0. Read itself clamps Limit to the range
                    // 1..256.
                    if (request.Operation == "read") snapshot = ConsoleHub.Read(Math.Max(0, request.After), request.Limit);
                    else if (request.Operation == "submit") {
                        bool accepted = ConsoleHub.TrySubmit(request.Command, request.Arguments, request.Confirmed, ConsoleOrigin.DesktopConsole, out string detail);
                        // Accepted means only that the command was queued. The snapshot taken
                        // afterwards may not yet show any result.
                        snapshot = ConsoleHub.Read(Math.Max(0, request.After), request.Limit) with { Accepted = accepted, Detail = detail };
                    }
                    else snapshot = ConsoleHub.Read(Math.Max(0, request.After), 1) with { Detail = "Unknown console operation." };
                    await ConsoleWire.WriteResponseAsync(pipe, snapshot, deadline.Token).ConfigureAwait(false);
                } catch (Exception ex) when (ex is IOException or InvalidDataException or OperationCanceledException or JsonException) { }
            }
        } catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex) { if (!token.IsCancellationRequested) ConsoleHub.Append("Error", "Console", "The desktop console endpoint stopped: " + ex.Message); }
        finally { next?.Dispose(); }
    }
    static async Task TailDiagnosticsAsync(string root, CancellationToken token) {
        // The process start time is the cutoff. Files not written since then, and timestamped
        // lines older than it, are ignored.
        DateTimeOffset started; using (var current = Process.GetCurrentProcess()) started = current.StartTime.ToUniversalTime();
        var bootstrap = new DiagnosticTail(Path.Combine(root, "solmerel-bootstrap.log"), "Bootstrap", "Debug", started, true);
        var native = new DiagnosticTail(Path.Combine(root, "BepInEx", "ErrorLog.log"), "Native stderr", "Error", started, false);
        // One task polls both logs every 500 ms until the token is cancelled.
        try { while (!token.IsCancellationRequested) { bootstrap.Poll(); native.Poll(); await Task.Delay(500, token).ConfigureAwait(false); } }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex) { ConsoleHub.Append("Warning", "Console", "Supplemental diagnostic capture stopped: " + ex.Message); }
    }
}
