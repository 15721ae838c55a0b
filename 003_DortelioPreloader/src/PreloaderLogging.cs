/*
 * Buffers BepInEx preloader log events in memory, then hands them to one of two outputs.
 * StartRuntimeLogging opens a disk listener and replays the buffer into it.
 * PrepareCompatibilityLogging instead copies the console-eligible events into BepInEx's
 * PreloaderConsoleListener.LogEvents and tears this listener down. A string mode moves from
 * "not-started" through "preloader" to "owned-runtime" or "compatibility", and one lock guards
 * every mode change and the buffer. Attach must run first, AttachRuntimeSources needs
 * "owned-runtime", and native attachment needs the managed sources already attached.
 * RuntimeLogSources registers Trace and HarmonyX sources unless compatible ones already exist, and
 * removes only its own registrations when disposed.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Preloader.Core.Logging;
using Dortelio.Diagnostics;

namespace Dortelio.Preloader;

/// <summary>
/// Loaded by BepInEx during preloading. Buffers preloader log events until runtime disk
/// initialization succeeds; unsupported legacy listeners preserve the ordinary BepInEx path.
/// </summary>
internal sealed class PreloaderLogging : ILogListener
{
	/// <summary>
	/// Debug is left out, so debug events are neither shown nor buffered unless a config entry is
	/// changed; this value is the default for both the console and the disk filter.
	/// </summary>
	private const LogLevel DefaultLevels = LogLevel.Error | LogLevel.Warning | LogLevel.Info | LogLevel.Message | LogLevel.Fatal;
	/// <summary>
	/// Each entry is bound when the instance is constructed, but its Value is read at each use, so
	/// filters and disk options reflect the setting at the moment of the call.
	/// </summary>
	private readonly ConfigEntry<LogLevel> _consoleLevels = ConfigFile.CoreConfig.Bind(
		"Logging.Console", "LogLevels", DefaultLevels,
		"Only displays the specified log levels in the console output.");
	private readonly ConfigEntry<bool> _diskEnabled = ConfigFile.CoreConfig.Bind(
		"Logging.Disk", "Enabled", true, "Enables writing log messages to disk.");
	private readonly ConfigEntry<LogLevel> _diskLevels = ConfigFile.CoreConfig.Bind(
		"Logging.Disk", "LogLevels", DefaultLevels,
		"Only displays the specified log levels in the disk log output.");
	private readonly ConfigEntry<bool> _appendLog = ConfigFile.CoreConfig.Bind(
		"Logging.Disk", "AppendLog", false, "Appends to the log file instead of overwriting, on game startup.");
	private readonly ConfigEntry<bool> _instantFlushing = ConfigFile.CoreConfig.Bind(
		"Logging.Disk", "InstantFlushing", false, "Flush each received log entry immediately. This costs performance but helps diagnose crashes.");
	private readonly ConfigEntry<int> _fileLimit = ConfigFile.CoreConfig.Bind(
		"Logging.Disk", "ConcurrentFileLimit", 5, "Maximum number of concurrently open game log files.");
	private readonly ConfigEntry<bool> _writeUnityLog = ConfigFile.CoreConfig.Bind(
		"Logging.Disk", "WriteUnityLog", false, "Include unity log messages in log file output.");
	private readonly ConfigEntry<bool> _writeUnityDiagnostics = ConfigFile.CoreConfig.Bind(
		"Logging.Disk", "WriteUnityDiagnostics", true,
		"Include Unity warning, error and fatal messages even when WriteUnityLog is false. Each "
		+ "identical message is written three times, the third noting that repeats are omitted; "
		+ "tracking restarts after 4096 distinct messages. Respects LogLevels and explicitly "
		+ "blacklisted sources.");
	/// <summary>
	/// Stays null when the BepInEx console is disabled or the desktop console is already active.
	/// </summary>
	private ConsoleListener? _console;
	private DiskLogListener? _disk;
	private readonly object _sync = new();
	/// <summary>
	/// Non-null from construction through "preloader" mode. It is nulled by the runtime transition
	/// or by Dispose. ReceivedAt keeps the arrival time so replayed lines carry their original
	/// timestamps.
	/// </summary>
	private List<(LogEventArgs Event, DateTimeOffset ReceivedAt)>? _buffer = [];
	private readonly RuntimeLogSources _runtimeSources = new();
	/// <summary>
	/// One of "not-started", "preloader", "owned-runtime" or "compatibility"; it is only read or
	/// changed under _sync, except the unlocked check in Abort.
	/// </summary>
	private string _mode = "not-started";
	/// <summary>
	/// Filled by DiskLogListener.TryCreate's out parameter; an empty string means no open error was
	/// reported.
	/// </summary>
	private string _diskOpenError = "";
	/// <summary>
	/// Counts events replayed to disk, or copied into the BepInEx console list in compatibility
	/// mode; reported by CreateState.
	/// </summary>
	private int _replayedCount;
	private bool _disposed;

	internal PreloaderLogging() { }

	/// <summary>
	/// The union lets an event pass when either output wants it. For example, console Error plus
	/// disk Warning|Error gives Warning|Error.
	/// </summary>
	public LogLevel LogLevelFilter => _consoleLevels.Value | _diskLevels.Value;

	internal object Attach()
	{
		// Set before the first registration, so the catch block knows Dispose has something to
		// undo.
		var attachedToLogger = false;
		try
		{
			lock (_sync)
			{
				ObjectDisposedException.ThrowIf(_disposed, this);
				// A second Attach throws, and a disposed instance throws ObjectDisposedException
				// before this check.
				if (_mode != "not-started")
					throw new InvalidOperationException("Preloader logging has already been attached.");
				_mode = "preloader";
				attachedToLogger = true;
				Logger.Listeners.Add(this);
				AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
				// When the desktop console is active, no ConsoleListener is added, and console
				// output is left to that path.
				if (ConsoleManager.ConsoleEnabled)
				{
					if (!ConsoleManager.ConsoleActive)
						ConsoleManager.CreateConsole();
					if (!ConsoleLogging.DesktopActive)
					{
						_console = new ConsoleListener(_consoleLevels);
						Logger.Listeners.Add(_console);
					}
				}
				return PreloaderLog.Log;
			}
		}
		catch
		{
			// Dispose removes whatever registration succeeded, and its own exception is discarded
			// so the rethrow carries the original failure.
			if (attachedToLogger)
			{
				try { Dispose(); }
				catch { /* avoid replacing the original attachment failure */ }
			}
			throw;
		}
	}

	public void LogEvent(object? sender, LogEventArgs eventArgs)
	{
		// Captured before waiting on the lock, so the timestamp reflects arrival rather than lock
		// acquisition.
		var receivedAt = DateTimeOffset.Now;
		DiskLogListener? disk = null;
		lock (_sync)
		{
			if (_disposed) return;
			// In preloader mode, events that pass the union filter are stored and nothing is
			// written.
			if (_mode == "preloader")
			{
				if ((eventArgs.Level & LogLevelFilter) != 0)
					_buffer!.Add((eventArgs, receivedAt));
				return;
			}
			// In any mode other than "owned-runtime", disk stays null and the event is dropped.
			// Dispatch happens after the lock is released, so disk writes do not hold _sync.
			disk = _mode == "owned-runtime" ? _disk : null;
		}
		if (disk is not null)
			LogEventDispatcher.DispatchDisk(sender, eventArgs, disk, receivedAt);
	}

	internal void StartRuntimeLogging() => StartRuntimeLogging(requireActiveBuffer: true);

	private void StartRuntimeLogging(bool requireActiveBuffer)
	{
		lock (_sync)
		{
			// Repeated calls after the transition, or calls after disposal, return without effect.
			if (_mode == "owned-runtime" || _disposed) return;
			if (_mode != "preloader")
			{
				// The process-exit path passes false, so a compatibility or never-attached
				// instance returns quietly instead of throwing.
				if (requireActiveBuffer)
					throw new InvalidOperationException("Owned runtime logging requires an active preloader buffer.");
				return;
			}
			// When disk logging is disabled or TryCreate fails, _disk stays null and the buffered
			// events below are discarded.
			if (_diskEnabled.Value)
				_disk = DiskLogListener.TryCreate(Paths.BepInExRootPath, _diskLevels.Value, _appendLog.Value,
					_instantFlushing.Value, _fileLimit.Value, _writeUnityLog.Value, _writeUnityDiagnostics.Value,
					out _diskOpenError);
			// The buffer is detached, the mode switched and the buffer replayed under the same
			// lock. Concurrent LogEvent calls therefore wait and reach the disk only after every
			// replayed entry.
			var buffered = _buffer!;
			_buffer = null;
			_mode = "owned-runtime";
			if (_disk is not null)
			{
				// The event's own Source stands in for the sender, which was not stored with the
				// buffered entry.
				foreach (var entry in buffered)
					LogEventDispatcher.DispatchDisk(entry.Event.Source, entry.Event, _disk, entry.ReceivedAt);
				_replayedCount = buffered.Count;
			}
		}
		// Runtime initialization is still inside the BepInEx preloader boundary here.
		if (!string.IsNullOrEmpty(_diskOpenError))
			PreloaderLog.Log.LogWarning("Could not open the runtime log: " + _diskOpenError);
	}

	internal void PrepareCompatibilityLogging()
	{
		lock (_sync)
		{
			// Repeated calls return; any other mode, or a disposed instance, throws below.
			if (_mode == "compatibility") return;
			if (_mode != "preloader" || _disposed)
				throw new InvalidOperationException("Compatibility logging requires an active preloader buffer.");
			// The shared BepInEx list is locked while it is appended to. Entries are filtered by
			// the console levels alone, not by the union used while buffering.
			lock (PreloaderConsoleListener.LogEvents)
			{
				foreach (var entry in _buffer!)
				{
					if ((entry.Event.Level & _consoleLevels.Value) != 0)
					{
						PreloaderConsoleListener.LogEvents.Add(entry.Event);
						_replayedCount++;
					}
				}
			}
			// The mode is set before Dispose, so a late OnProcessExit sees "compatibility" and
			// does not try to open a disk log.
			_mode = "compatibility";
		}
		// Release buffered output and native redirection before BepInEx writes its ordinary path.
		Dispose();
	}

	internal void AttachRuntimeSources()
	{
		lock (_sync)
		{
			if (_disposed) return;
			if (_mode != "owned-runtime")
				throw new InvalidOperationException("Runtime log sources require owned runtime logging.");
		}
		// Runs outside _sync; RuntimeLogSources takes its own lock and ignores calls after its
		// first attempt.
		_runtimeSources.Attach();
	}

	/// <summary>
	/// No mode check here. RuntimeLogSources throws unless its managed sources were attached first,
	/// and returns if it is disposed.
	/// </summary>
	internal void AttachNativeRuntimeLogging() => _runtimeSources.AttachNativeSource();

	internal void Abort(Exception error)
	{
		try
		{
			// Logged before the transition so the fatal entry lands in the buffer and is replayed
			// to disk. In "owned-runtime" mode it reaches the disk directly through LogEvent.
			PreloaderLog.Log.LogFatal(error);
			if (_mode == "preloader")
				StartRuntimeLogging();
		}
		finally
		{
			// In a finally block, so the failed phase is set and resources are released even if
			// logging or the disk transition throws.
			ConsoleLogging.SetPhase("failed", "Preloader startup failed. See the fatal log entry for details.");
			Dispose();
		}
	}

	/// <summary>
	/// Builds an anonymous diagnostic snapshot under _sync; BufferedEvents is 0 once the buffer has
	/// been released.
	/// </summary>
	internal object CreateState()
	{
		lock (_sync)
		{
			return new
			{
				Name = typeof(Diagnostics.ConsoleHub).Assembly.GetName().Name,
				Version = typeof(Diagnostics.ConsoleHub).Assembly.GetName().Version?.ToString(),
				Mode = _mode,
				Disposed = _disposed,
				EventReceiver = LogEventDispatcher.CreateState(),
				NativeConsole = ConsoleLogging.CreateState(),
				RuntimeSources = _runtimeSources.CreateState(),
				BufferedEvents = _buffer?.Count ?? 0,
				ReplayedEvents = _replayedCount,
				ConsoleAttached = _console is not null && !_disposed,
				ConsoleError = _console?.LastError ?? "",
				DiskEnabled = _diskEnabled.Value,
				DiskPath = _disk?.FilePath ?? "",
				DiskError = string.IsNullOrEmpty(_diskOpenError) ? (_disk?.LastError ?? "") : _diskOpenError,
			};
		}
	}

	public void Dispose()
	{
		lock (_sync)
		{
			// Flags are changed under the lock and teardown runs outside it; a second call returns
			// immediately.
			if (_disposed) return;
			_disposed = true;
			_buffer = null;
			// Unsubscribed so an explicit Dispose is not followed by a process-exit transition.
			AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
		}
		// Close every acquired release edge even when an earlier one reports an exception.
		Exception? failure = null;
		// Records only the first exception, so later teardown steps still run.
		void Protect(Action action)
		{
			try { action(); }
			catch (Exception error) { failure ??= error; }
		}
		// This listener is removed first so no new events arrive while the console, disk and
		// sources are torn down.
		Protect(() => Logger.Listeners.Remove(this));
		if (_console is not null)
		{
			Protect(() => Logger.Listeners.Remove(_console));
			Protect(_console.Dispose);
		}
		Protect(() => _disk?.Dispose());
		Protect(_runtimeSources.Dispose);
		// Rethrows the first failure with its original stack trace.
		if (failure is not null)
			System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
	}

	private void OnProcessExit(object? sender, EventArgs args)
	{
		// In "preloader" mode this gives buffered events one last chance to reach disk. In other
		// modes it returns without throwing, and disposal and console shutdown follow in nested
		// finally blocks.
		try { StartRuntimeLogging(requireActiveBuffer: false); }
		finally
		{
			try { Dispose(); }
			finally { ConsoleLogging.Shutdown(); }
		}
	}

	private sealed class ConsoleListener(ConfigEntry<LogLevel> levels) : ILogListener
	{
		private bool _disposed;
		/// <summary>
		/// Set after the first console write failure, after which every later event is ignored. A
		/// formatting failure only records _lastError and does not set this flag.
		/// </summary>
		private bool _failed;
		private string _lastError = "";
		private readonly object _sync = new();
		public LogLevel LogLevelFilter => levels.Value;

		internal string LastError
		{
			get { lock (_sync) return _lastError; }
		}

		public void LogEvent(object? sender, LogEventArgs eventArgs)
		{
			// BepInEx already blocks multiline messages that start with its own prefix. Dortelio
			// names itself in diagnostics, so a closing space keeps preloader continuations legible
			// without renaming the prefix.
			string line;
			// Checked before formatting, so no text work is done for a disposed or failed
			// listener.
			lock (_sync)
				if (_disposed || _failed) return;
			try
			{
				// For example, "a\n@dortelio x" becomes "a\n @dortelio x". A prefix at the very
				// start of the message is not changed.
				line = eventArgs.ToStringLine()
					.Replace("\n@dortelio ", "\n @dortelio ", StringComparison.Ordinal)
					.Replace("\r@dortelio ", "\r @dortelio ", StringComparison.Ordinal);
			}
			catch (Exception error)
			{
				// The message is read outside the lock because reading Message may run arbitrary
				// exception code.
				var description = DescribeError(error);
				lock (_sync)
					if (!_disposed && !_failed) _lastError = description;
				return;
			}
			lock (_sync)
			{
				// Checked again because Dispose or a failure may have happened between the two
				// lock sections.
				if (_disposed || _failed) return;
				try
				{
					try
					{
						// This direct call may be invoked on the preloader thread while ConsoleManager is
						// concurrently restoring its color under ConsoleManager's own lock.
						ConsoleManager.SetConsoleColor(eventArgs.Level.GetConsoleColor());
						ConsoleManager.ConsoleStream?.Write(line);
					}
					finally
					{
						// The gray foreground is restored even when the write throws; a throw from
						// either call marks the listener failed.
						ConsoleManager.SetConsoleColor(ConsoleColor.Gray);
					}
				}
				catch (Exception error)
				{
					_failed = true;
					_lastError = DescribeError(error);
				}
			}
		}

		private static string DescribeError(Exception error)
		{
			// Falls back to the type name when the Message getter itself throws.
			try { return error.Message; }
			catch { return error.GetType().FullName ?? "Console log error"; }
		}

		public void Dispose()
		{
			lock (_sync)
				_disposed = true;
		}
	}
}

/// <summary>
/// Directly owns BepInEx source collections instead of calling their singleton-logger methods.
/// Hooks are neither hidden nor replayed; compatible sources that are already present win.
/// </summary>
internal sealed class RuntimeLogSources : IDisposable
{
	private readonly object _sync = new();
	private TraceSource? _trace;
	private HarmonySource? _harmony;
	private IL2CPPLogSource? _native;
	private string _traceStatus = "not-attached";
	private string _harmonyStatus = "not-attached";
	private string _nativeStatus = "not-attached";
	private string _nativeError = "";
	/// <summary>
	/// Becomes true only after both the Trace and the HarmonyX decisions complete without error;
	/// AttachNativeSource requires it.
	/// </summary>
	private bool _attached;
	/// <summary>
	/// Allows one attempt only, so a failed Attach is not retried by later calls.
	/// </summary>
	private bool _attachAttempted;
	private bool _disposed;

	internal void Attach()
	{
		Exception? failure = null;
		lock (_sync)
		{
			if (_attachAttempted || _disposed) return;
			_attachAttempted = true;
			try
			{
				// .NET has a process-wide sink. Preserve a compatible external listener instead of
				// hiding Dortelio behind another owner or replacing that listener without ownership.
				if (TraceLogSource.IsListening)
					_traceStatus = "compatibility";
				else
				{
					// Registered both as a BepInEx source and as a process-wide .NET trace
					// listener, so trace output flows into BepInEx listeners.
					_trace = new TraceSource();
					Logger.Sources.Add(_trace);
					Trace.Listeners.Add(_trace);
					_traceStatus = "owned";
				}
				// An existing HarmonyLogSource is left in place, and the HarmonyX channel filter
				// is not touched.
				if (Logger.Sources.Any(source => source is HarmonyLogSource))
					_harmonyStatus = "compatibility";
				else
				{
					_harmony = new HarmonySource();
					Logger.Sources.Add(_harmony);
					_harmony.Attach();
					_harmonyStatus = "owned";
				}
				_attached = true;
			}
			catch (Exception error) { failure = error; }
		}
		// Dispose marks this instance disposed, so after a failed attach every later Attach and
		// AttachNativeSource call returns without effect.
		if (failure is not null)
		{
			// Remove whichever partial registration succeeded and return process-wide tracing to
			// its pre-Dortelio state before surfacing the runtime attachment failure.
			try { Dispose(); }
			catch { /* preserve the original attachment failure */ }
			System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
		}
	}

	internal void AttachNativeSource()
	{
		lock (_sync)
		{
			// One attempt only: after the first call the status is "owned" or "failed", and later
			// calls return.
			if (_disposed || _nativeStatus != "not-attached") return;
			if (!_attached)
				throw new InvalidOperationException("Managed runtime log sources must be attached first.");
			_native = IL2CPPLogSource.Instance;
			try
			{
				_native.Attach();
				_nativeStatus = "owned";
			}
			catch (Exception error)
			{
				// Failure is recorded rather than thrown; the warning is logged after the lock is
				// released.
				_nativeStatus = "failed";
				_nativeError = DescribeError(error);
			}
		}
		if (_nativeError.Length != 0)
			PreloaderLog.Log.LogWarning("Could not attach IL2CPP native logging: " + _nativeError);
	}

	/// <summary>
	/// Reads use Volatile instead of _sync, so the snapshot may mix fields from different moments.
	/// </summary>
	internal object CreateState() => new
	{
		Trace = Volatile.Read(ref _traceStatus),
		Harmony = Volatile.Read(ref _harmonyStatus),
		Native = Volatile.Read(ref _nativeStatus),
		NativeError = Volatile.Read(ref _nativeError),
		NativeEvents = IL2CPPLogSource.Instance.CreateState(),
		Disposed = Volatile.Read(ref _disposed),
	};

	public void Dispose()
	{
		lock (_sync)
		{
			if (_disposed) return;
			Volatile.Write(ref _disposed, true);
		}
		// HarmonyX's channel/message configuration is global. Detach the native attachment,
		// every owned managed listener and the process-wide trace sink even if a teardown
		// step fails; report the first failure after all boundaries have been attempted.
		Exception? failure = null;
		void Protect(Action action)
		{
			try { action(); }
			catch (Exception error) { failure ??= error; }
		}
		// The native attachment is released first, then each owned managed source is removed and
		// disposed.
		Protect(() => _native?.Dispose());
		if (_trace is not null)
		{
			Protect(() => Logger.Sources.Remove(_trace));
			// Disposing the listener also removes it from Trace.Listeners through its Dispose
			// override.
			Protect(_trace.Dispose);
		}
		if (_harmony is not null)
		{
			Protect(() => Logger.Sources.Remove(_harmony));
			Protect(_harmony.Dispose);
		}
		if (failure is not null)
			System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
	}

	private static string DescribeError(Exception error)
	{
		// Uses the type name, then a fixed text, when Message is null or its getter throws.
		try { return error.Message ?? error.GetType().FullName ?? "Native logging attachment failed."; }
		catch { return error.GetType().FullName ?? "Native logging attachment failed."; }
	}

	private sealed class TraceSource : TraceListener, ILogSource
	{
		private bool _disposed;
		public string SourceName => "Trace";
		public event EventHandler<LogEventArgs>? LogEvent;
		public override void Write(string? message) => Emit(LogLevel.Info, message!);
		public override void WriteLine(string? message) => Emit(LogLevel.Info, message!);

		public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id,
			string? format, params object?[]? args)
		{
			// Copied once so the same filter object is used for both the null check and
			// ShouldTrace.
			var filter = Filter;
			if (Volatile.Read(ref _disposed) || (filter is not null &&
				!filter.ShouldTrace(eventCache, source, eventType, id, format, args, null, null)))
				return;
			// With no args the format string is used as is; otherwise it is expanded, so a format
			// with args but no placeholders passes through unchanged.
			EmitTraceEvent(eventType, args is null ? format : string.Format(format!, args));
		}

		public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string? message)
		{
			var filter = Filter;
			if (Volatile.Read(ref _disposed) || (filter is not null &&
				!filter.ShouldTrace(eventCache, source, eventType, id, message, null, null, null)))
				return;
			EmitTraceEvent(eventType, message);
		}

		private void EmitTraceEvent(TraceEventType eventType, string? message)
		{
			// Critical maps to Fatal and the three named types to their levels. Verbose, Start,
			// Stop and every other type map to Debug.
			var level = eventType switch
			{
				TraceEventType.Critical => LogLevel.Fatal,
				TraceEventType.Error => LogLevel.Error,
				TraceEventType.Warning => LogLevel.Warning,
				TraceEventType.Information => LogLevel.Info,
				_ => LogLevel.Debug,
			};
			// The message is trimmed, and a null message becomes an empty string.
			Emit(level, message?.Trim() ?? "");
		}

		private void Emit(LogLevel level, string message)
		{
			if (!Volatile.Read(ref _disposed))
				LogEvent?.Invoke(this, new LogEventArgs(message, level, this));
		}

		protected override void Dispose(bool disposing)
		{
			// Removal from Trace.Listeners happens once; base disposal still runs on every call.
			if (disposing && !Volatile.Read(ref _disposed))
			{
				Volatile.Write(ref _disposed, true);
				Trace.Listeners.Remove(this);
			}
			base.Dispose(disposing);
		}
	}

	private sealed class HarmonySource : ILogSource, IDisposable
	{
		// Capture and publish the active app's channel selection exactly once.
		private readonly HarmonyLib.Tools.Logger.LogChannel _channels = ConfigFile.CoreConfig.Bind(
			"Harmony.Logger", "LogChannels",
			HarmonyLib.Tools.Logger.LogChannel.Warn | HarmonyLib.Tools.Logger.LogChannel.Error,
			"Specifies which Harmony log channels to listen to.\n" +
			"NOTE: IL channel dumps the whole patch methods, use only when needed!").Value;
		private HarmonyLib.Tools.Logger.LogChannel _previousChannels;
		private bool _attached;
		private bool _disposed;

		internal HarmonySource() { }
		public string SourceName => "HarmonyX";
		public event EventHandler<LogEventArgs>? LogEvent;

		internal void Attach()
		{
			// The previous global filter is saved so Dispose can restore it.
			_previousChannels = HarmonyLib.Tools.Logger.ChannelFilter;
			HarmonyLib.Tools.Logger.ChannelFilter = _channels;
			HarmonyLib.Tools.Logger.MessageReceived += OnMessage;
			_attached = true;
		}

		private void OnMessage(object? sender, HarmonyLib.Tools.Logger.LogEventArgs args)
		{
			if (Volatile.Read(ref _disposed)) return;
			// Channels with no mapping, including combined flag values, become None and are
			// dropped. For example, IL maps to Debug, so IL dumps pass only where Debug is
			// enabled.
			var level = args.LogChannel switch
			{
				HarmonyLib.Tools.Logger.LogChannel.Info => LogLevel.Info,
				HarmonyLib.Tools.Logger.LogChannel.Warn => LogLevel.Warning,
				HarmonyLib.Tools.Logger.LogChannel.Error => LogLevel.Error,
				HarmonyLib.Tools.Logger.LogChannel.IL => LogLevel.Debug,
				_ => LogLevel.None,
			};
			if (level != LogLevel.None)
				LogEvent?.Invoke(this, new LogEventArgs(args.Message, level, this));
		}

		public void Dispose()
		{
			// Marked disposed before unsubscribing, so a message already in flight returns early.
			Volatile.Write(ref _disposed, true);
			if (!_attached) return;
			HarmonyLib.Tools.Logger.MessageReceived -= OnMessage;
			// Preserve another source's deliberate configuration change.
			if (HarmonyLib.Tools.Logger.ChannelFilter == _channels)
				HarmonyLib.Tools.Logger.ChannelFilter = _previousChannels;
			// Cleared so a second Dispose does not unsubscribe or restore the filter again.
			_attached = false;
		}
	}
}
