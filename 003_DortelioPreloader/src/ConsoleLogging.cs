/*
 * Forwards BepInEx log events, and text written through the nested OutputWriter, into
 * ConsoleHub.Append. A per-thread _capturing flag stops a forward from re-entering itself on the
 * same thread. Attach runs its body at most once. It registers the single listener, hooks
 * ProcessExit and starts ConsoleHost. Shutdown and Dispose undo this in reverse. Failures are
 * counted in static fields instead of thrown, and CreateState reports a snapshot of them.
 * DesktopRequested picks the console mode from the config entry, unless the running executable is
 * a console-subsystem image.
 */
namespace Dortelio.Preloader;

using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using Dortelio.Diagnostics;
using System.Reflection.PortableExecutable;

    // Forwards BepInEx log events and captured console output to the shared
    // console hub, and starts and stops the shared console host.
    internal sealed class ConsoleLogging : ILogListener, IDisposable {
        /// <summary>
        /// The one listener instance that Attach registers and that Dispose and Shutdown remove.
        /// </summary>
        private static readonly ConsoleLogging Instance = new();
        private static readonly ConfigEntry<string> ConsoleMode = ConfigFile.CoreConfig.Bind(
            "Logging.Console",
            "Mode",
            "Desktop",
            "Console window: Desktop opens the Dortelio dashboard; Native uses the Windows console. Console applications such as a dedicated server always use their own console. Enabled and --enable-console still control automatic opening. Shared log capture remains enabled.");
        /// <summary>
        /// Lazy, so the executable's header is read at most once, on the first read of
        /// DesktopRequested; a read failure is remembered as false.
        /// </summary>
        private static readonly Lazy<bool> ConsoleApplication = new(IsConsoleApplication);
        /// <summary>
        /// Per-thread reentrancy guard, set while forwarding, so output that ConsoleHub produces on
        /// the same thread is dropped rather than looping; other threads still forward.
        /// </summary>
        [ThreadStatic] private static bool _capturing;
        /// <summary>
        /// Either 0 or 1: Attach sets it with CompareExchange and Dispose clears it with Exchange,
        /// and LogEvent ignores events while it is 0.
        /// </summary>
        private static int _attached;
        private static long _failures;
        private static string _lastError = "";
        private static string _modeDetail = "";

        public LogLevel LogLevelFilter => LogLevel.All;
        internal static bool DesktopActive {
            // The property pattern matches only a WindowsConsoleDriver whose DesktopActive is
            // true, so a null or different driver yields false.
            get { return OperatingSystem.IsWindows() && BepInEx.ConsoleManager.Driver is WindowsConsoleDriver { DesktopActive: true }; }
        }
        internal static bool DesktopRequested {
            get {
                // A console-subsystem executable overrides the config entry entirely.
                if (ConsoleApplication.Value) {
                    Volatile.Write(ref _modeDetail, "The game is a console application; using its own console.");
                    return false;
                }
                // For example " desktop " matches Desktop after Trim. A null value compares
                // unequal to both names and falls to the invalid message.
                string value = ConsoleMode.Value?.Trim();
                if (string.Equals(value, "Desktop", StringComparison.OrdinalIgnoreCase)) {
                    Volatile.Write(ref _modeDetail, "Desktop requested.");
                    return true;
                }
                // Native and unrecognised values both return false; only the recorded detail
                // differs.
                Volatile.Write(ref _modeDetail, string.Equals(value, "Native", StringComparison.OrdinalIgnoreCase)
                    ? "Native requested."
                    : "Invalid Logging.Console.Mode; using Native. Expected Desktop or Native.");
                return false;
            }
        }

        internal static void Attach() {
            // Only the first caller continues. _attached stays 1 even if a step below throws, so a
            // later Attach does not retry.
            if (Interlocked.CompareExchange(ref _attached, 1, 0) != 0)
                return;
            try {
                // The listener is added first, so a throw from ConsoleHost.Start leaves it
                // registered but skips SetPhase.
                BepInEx.Logging.Logger.Listeners.Add(Instance);
                RegisterShutdown();
                ConsoleHost.Start(BepInEx.Paths.GameRootPath);
                SetPhase("preloader", "Preparing the game runtime.");
            } catch (Exception error) {
                RecordFailure("attach shared console", error);
            }
        }

        internal static void RegisterShutdown() {
            // Removing a handler that is not subscribed does nothing, so remove-then-add leaves
            // exactly one subscription however often this runs.
            AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
        }

        public void LogEvent(object sender, LogEventArgs eventArgs) {
            // Ignores events raised while this thread is already forwarding, and events that
            // arrive after Dispose has reset _attached.
            if (_capturing || Volatile.Read(ref _attached) == 0)
                return;
            try {
                _capturing = true;
                string source = eventArgs.Source?.SourceName ?? "Unknown";
                string message = eventArgs.Data?.ToString() ?? "";
                ConsoleHub.Append(eventArgs.Level.ToString(), source, message);
            } catch (Exception error) {
                RecordFailure("capture log event", error);
            } finally {
                _capturing = false;
            }
        }

        internal static void SetPhase(string phase, string summary) {
            try { ConsoleHub.SetPhase(phase, summary); }
            catch (Exception error) { RecordFailure("update console phase", error); }
        }

        internal static void Append(string level, string source, string message) {
            // Unlike LogEvent, this does not check _attached, so console output is forwarded
            // whenever this thread is not already forwarding.
            if (_capturing)
                return;
            try {
                _capturing = true;
                // Forward to ConsoleHub without invoking BepInEx listeners reentrantly.
                ConsoleHub.Append(level, source, message);
            } catch (Exception error) {
                RecordFailure("capture console output", error);
            } finally {
                _capturing = false;
            }
        }

        /// <summary>
        /// Every write overload ends in Write(string), which prepends any characters buffered by
        /// Write(char) and forwards a non-empty result as one "Info" message from "Console".
        /// </summary>
        internal sealed class OutputWriter : TextWriter {
            private const int MaxPendingChars = 1024;
            /// <summary>
            /// Per thread, so single characters written by different threads never mix within one
            /// pending line.
            /// </summary>
            [ThreadStatic] private static StringBuilder _pendingChars;
            public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;

            /// <summary>
            /// For example, writing 'o', 'k', '\n' buffers the first two characters, and the
            /// newline then calls Write(""), which forwards "ok\n" as one message.
            /// </summary>
            public override void Write(char value) {
                StringBuilder pending = _pendingChars ??= new();
                pending.Append(value);
                if (value == '\n' || pending.Length >= MaxPendingChars)
                    Write("");
            }
            public override void Write(char[] buffer, int index, int count) { Write(new string(buffer, index, count)); }
            public override void Write(ReadOnlySpan<char> buffer) { Write(buffer.ToString()); }

            public override void Write(string? value) {
                StringBuilder pending = _pendingChars;
                // The buffer is null on threads that never called Write(char), and the
                // null-conditional covers that.
                if (pending?.Length > 0) {
                    value = pending + value;
                    pending.Clear();
                }
                if (!string.IsNullOrEmpty(value))
                    ConsoleLogging.Append("Info", "Console", value);
            }
            /// <summary>
            /// The forwarded text keeps its line terminator. A null value forwards just NewLine.
            /// </summary>
            public override void WriteLine(string? value) { Write(value + NewLine); }
            public override void WriteLine(ReadOnlySpan<char> buffer) { WriteLine(buffer.ToString()); }
            public override void WriteLine(char value) { WriteLine(value.ToString()); }
            public override void WriteLine(char[]? buffer) { WriteLine(buffer == null ? "" : new string(buffer)); }
            public override void WriteLine(char[] buffer, int index, int count) { WriteLine(new string(buffer, index, count)); }
            public override void WriteLine() { Write(NewLine); }
            /// <summary>
            /// Flushing forwards any partial line still buffered on the calling thread.
            /// </summary>
            public override void Flush() { Write(""); }
        }

        /// <summary>
        /// Each field is read separately, so the snapshot need not be consistent across fields.
        /// </summary>
        internal static object CreateState() => new {
            attached = Volatile.Read(ref _attached) != 0,
            mode = ConsoleMode.Value,
            modeDetail = Volatile.Read(ref _modeDetail),
            desktopActive = DesktopActive,
            failures = Interlocked.Read(ref _failures),
            lastError = Volatile.Read(ref _lastError)
        };

        private static void OnProcessExit(object sender, EventArgs args) {
            Shutdown();
        }

        // Detach the log listener and stop the shared console host before the
        // process exits normally.
        internal static void Shutdown() {
            // Unsubscribing first stops ProcessExit from running Shutdown a second time after a
            // direct call.
            AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
            try { Instance.Dispose(); }
            finally {
                // Runs in finally, so the host is stopped even if Dispose throws.
                try { ConsoleHost.Stop(); }
                catch (Exception error) { RecordFailure("stop console host", error); }
            }
        }

        public void Dispose() {
            // Only the call that changes 1 to 0 removes the listener, so repeated Dispose calls
            // are harmless.
            if (Interlocked.Exchange(ref _attached, 0) == 0)
                return;
            try { BepInEx.Logging.Logger.Listeners.Remove(this); }
            catch (Exception error) { RecordFailure("detach shared console", error); }
        }

        private static bool IsConsoleApplication() {
            try {
                using FileStream stream = File.OpenRead(Environment.ProcessPath ?? "");
                using PEReader image = new(stream);
                // WindowsCui marks a console-subsystem executable. A null ProcessPath becomes "",
                // whose open throws ArgumentException, so the result is false.
                return image.PEHeaders.PEHeader?.Subsystem == Subsystem.WindowsCui;
            } catch (Exception error) when (error is IOException or UnauthorizedAccessException or BadImageFormatException or ArgumentException) {
                RecordFailure("read the process subsystem", error);
                return false;
            }
        }

        private static void RecordFailure(string operation, Exception error) {
            Interlocked.Increment(ref _failures);
            // Keeps only the latest failure, as operation name plus exception type, without the
            // message.
            Volatile.Write(ref _lastError, operation + ": " + error.GetType().FullName);
        }
    }
