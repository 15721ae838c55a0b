/*
 * Writes BepInEx log events to a file under a given directory. TryCreate tries numbered file names
 * up to fileLimit, moving on only when a Windows sharing error blocks one. It can copy a nonempty
 * existing log aside before truncating it, and it writes a session header line. LogEvent filters
 * each event by level, by BepInEx's blacklisted sources and by the Unity diagnostic rules, then
 * writes a timestamped line under _sync. A write or flush error calls Fail, which records the
 * error in LastError and disposes the listener, so later events are dropped silently.
 */
using System.Globalization;
using System.Text;
using BepInEx.Logging;

namespace Dortelio.Preloader;

internal sealed class DiskLogListener : ILogListener, IDisposable
	{
		/// <summary>
		/// ISO 8601 local time with milliseconds and offset; it always yields 23 date-time
		/// characters plus a 6-character offset such as +02:00, 29 in all, which is the size of the
		/// stackalloc buffer in LogEvent.
		/// </summary>
		private const string TimestampFormat = "yyyy-MM-dd'T'HH:mm:ss.fffzzz";
		/// <summary>
		/// Each distinct Unity diagnostic text is written at most this many times; the last
		/// admitted copy carries the repeated-notice suffix.
		/// </summary>
		private const int UnityDiagnosticRepeats = 3;
		/// <summary>
		/// When a new diagnostic key arrives with this many keys tracked, the whole map is cleared
		/// and every count restarts from zero.
		/// </summary>
		private const int MaxTrackedUnityDiagnostics = 4096;
		private readonly object _sync = new();
		private readonly bool _instantFlushing;
		private readonly bool _writeUnityLog;
		private readonly bool _writeUnityDiagnostics;
		/// <summary>
		/// Keyed by ordinal hash plus length rather than by the text itself; texts that agree on
		/// both share one count. It is only read or changed under _sync.
		/// </summary>
		private readonly Dictionary<(int Hash, int Length), int> _unityDiagnosticCounts = new();
		private FileStream? _stream;
		private StreamWriter? _writer;
		private Timer? _flushTimer;
		private string? _lastError;
		private bool _failed;
		private bool _disposed;

		private DiskLogListener(
			string filePath,
			LogLevel levels,
			bool instantFlushing,
			bool writeUnityLog,
			bool writeUnityDiagnostics)
		{
			FilePath = filePath;
			LogLevelFilter = levels;
			_instantFlushing = instantFlushing;
			_writeUnityLog = writeUnityLog;
			_writeUnityDiagnostics = writeUnityDiagnostics;
		}

		internal string FilePath { get; }

		internal string? LastError
		{
			get
			{
				lock (_sync)
					return _lastError;
			}
		}

		public LogLevel LogLevelFilter { get; }

		internal static DiskLogListener? TryCreate(
			string directory,
			LogLevel levels,
			bool append,
			bool instantFlushing,
			int fileLimit,
			bool writeUnityLog,
			bool writeUnityDiagnostics,
			out string? error)
		{
			error = null;
			DiskLogListener? listener = null;
			try
			{
				// A fileLimit of zero or less still allows one attempt; with 3 the names tried are
				// LogOutput.log, LogOutput.1.log and LogOutput.2.log.
				var limit = Math.Max(1, fileLimit);
				for (var attempt = 0; attempt < limit; attempt++)
				{
					var fileName = attempt == 0 ? "LogOutput.log" : $"LogOutput.{attempt}.log";
					// Only the first name in fresh mode keeps its old contents as a retained copy;
					// later names in fresh mode are opened with FileMode.Create, which truncates
					// them without a copy.
					var truncateExisting = !append && attempt == 0;
					listener = new DiskLogListener(
						Path.Combine(directory, fileName),
						levels,
						instantFlushing,
						writeUnityLog,
						writeUnityDiagnostics);
					lock (listener._sync)
					{
						try
						{
							// The truncating case opens with OpenOrCreate and read access, so the
							// old contents can be read by RetainPreviousLog before SetLength(0)
							// empties the file.
							listener._stream = new FileStream(
								listener.FilePath,
								append ? FileMode.Append : truncateExisting ? FileMode.OpenOrCreate : FileMode.Create,
								truncateExisting ? FileAccess.ReadWrite : FileAccess.Write,
								FileShare.Read);
							if (truncateExisting)
							{
								if (listener._stream.Length != 0)
									listener.RetainPreviousLog();
								listener._stream.SetLength(0);
								listener._stream.Position = 0;
							}
						}
						catch (IOException exception) when (
							OperatingSystem.IsWindows() &&
							(exception.HResult & 0xFFFF) is 32 or 33 &&
							attempt < limit - 1)
						{
							// On the last attempt the filter fails, so the exception reaches the
							// outer catch instead of being retried. Dispose re-enters _sync here,
							// which Monitor allows on the same thread.
							listener.Dispose();
							continue;
						}
						// UTF-8 without a byte order mark.
						listener._writer = new StreamWriter(listener._stream, new UTF8Encoding(false));
						listener._writer.WriteLine(
							$"[{FormatTimestamp(DateTimeOffset.Now)}] [Session] " +
							$"Process {Environment.ProcessId} started disk logging ({(append ? "append" : "fresh")}).");

						// With instant flushing every line is flushed as it is written; otherwise
						// a timer flushes every 2 seconds, starting 2 seconds after creation.
						if (instantFlushing)
							listener._writer.Flush();
						else
							listener._flushTimer = new Timer(
								listener.Flush,
								null,
								TimeSpan.FromSeconds(2),
								TimeSpan.FromSeconds(2));
					}

					return listener;
				}
			}
			catch (Exception exception)
			{
				if (listener is null)
					error = exception.ToString();
				else
				{
					// Fail expects _sync to be held; it records the error in LastError and
					// disposes the listener so the open stream is released.
					lock (listener._sync)
						listener.Fail(exception);
					error = listener.LastError;
				}
			}

			return null;
		}

		/// <summary>
		/// Copies the current file contents, read from position 0, to a sibling temporary file,
		/// then moves that file over the .previous.log copy, replacing any older one; for
		/// LogOutput.log the copy is LogOutput.previous.log. Copy and move errors propagate to
		/// TryCreate and fail creation. The finally block deletes a leftover temporary file,
		/// recording rather than throwing any delete error.
		/// </summary>
		private void RetainPreviousLog()
		{
			var previousLogPath = Path.ChangeExtension(FilePath, "previous.log");
			var temporaryPath = previousLogPath + ".tmp";
			var retained = false;
			try
			{
				using (var output = new FileStream(
					temporaryPath,
					FileMode.Create,
					FileAccess.Write,
					FileShare.None))
				{
					retained = true;
					_stream!.CopyTo(output);
				}
				File.Move(temporaryPath, previousLogPath, true);
			}
			finally
			{
				if (retained)
				{
					try
					{
						File.Delete(temporaryPath);
					}
					catch (Exception exception)
					{
						RecordError(exception);
					}
				}
			}
		}

		public void LogEvent(object? sender, LogEventArgs eventArgs)
		{
			LogEvent(sender, eventArgs, DateTimeOffset.Now);
		}

		/// <summary>
		/// The event is formatted outside the lock, and the disposed and failed flags are checked
		/// again once the lock is retaken, because Dispose or Fail may run in between. A filtering
		/// or formatting error only sets LastError; it does not fail the listener.
		/// </summary>
		internal void LogEvent(object? sender, LogEventArgs eventArgs, DateTimeOffset timestamp)
		{
			lock (_sync)
			{
				if (_disposed || _failed)
					return;
			}

			string message;
			bool unityDiagnostic;
			try
			{
				if ((eventArgs.Level & LogLevelFilter) == LogLevel.None ||
				    BepInEx.Logging.DiskLogListener.BlacklistedSources.Contains(eventArgs.Source.SourceName))
					return;

				// Unity events count as diagnostics only when the full Unity log is not being
				// written. In that case only Warning, Error and Fatal events pass, and only if
				// diagnostics are enabled.
				unityDiagnostic = eventArgs.Source.SourceName == "Unity" && !_writeUnityLog;
				if (unityDiagnostic && (!_writeUnityDiagnostics || (eventArgs.Level & (LogLevel.Warning | LogLevel.Error | LogLevel.Fatal)) == LogLevel.None))
					return;
				message = eventArgs.ToString();
			}
			catch (Exception exception)
			{
				var error = DescribeError(exception);
				lock (_sync)
				{
					if (!_disposed && !_failed)
						_lastError = error;
				}
				return;
			}

			lock (_sync)
			{
				if (_disposed || _failed || unityDiagnostic && !AdmitUnityDiagnostic(ref message))
					return;
				try
				{
					Span<char> timestampText = stackalloc char[29];
					// The formatted result never exceeds the 29-character buffer, so TryFormat is
					// not checked for a short buffer.
					timestamp.TryFormat(timestampText, out var characterCount, TimestampFormat.AsSpan(), CultureInfo.InvariantCulture);
					_writer!.Write('[');
					_writer.Write(timestampText[..characterCount]);
					_writer.Write("] ");
					_writer.WriteLine(message);
					if (_instantFlushing)
						_writer.Flush();
				}
				catch (Exception exception)
				{
					Fail(exception);
				}
			}
		}

		/// <summary>
		/// Counts occurrences per key and may append a notice to the text. Trace for one text: the
		/// first call moves the count from 0 to 1 and admits it, and the third call moves it to 3
		/// and admits it with the suffix. The fourth call sees 3 and rejects it.
		/// </summary>
		private bool AdmitUnityDiagnostic(ref string text)
		{
			var key = (StringComparer.Ordinal.GetHashCode(text), text.Length);
			_unityDiagnosticCounts.TryGetValue(key, out var count);
			if (count >= UnityDiagnosticRepeats)
				return false;
			if (count == 0 && _unityDiagnosticCounts.Count >= MaxTrackedUnityDiagnostics)
				_unityDiagnosticCounts.Clear();
			_unityDiagnosticCounts[key] = ++count;
			if (count == UnityDiagnosticRepeats)
				text += " (Repeated; further identical Unity diagnostics are not written.)";
			return true;
		}

		private static string FormatTimestamp(DateTimeOffset timestamp)
		{
			return timestamp.ToString(TimestampFormat, CultureInfo.InvariantCulture);
		}

		private void Flush(object? state)
		{
			lock (_sync)
			{
				if (_disposed || _failed)
					return;
				try
				{
					_writer!.Flush();
				}
				catch (Exception exception)
				{
					Fail(exception);
				}
			}
		}

		/// <summary>
		/// Must be called with _sync held; after it runs, LogEvent and Flush return without doing
		/// anything.
		/// </summary>
		private void Fail(Exception exception)
		{
			RecordError(exception);
			_failed = true;
			Dispose();
		}

		/// <summary>
		/// Appends rather than replaces, so several close errors during one Dispose are all kept,
		/// one per line.
		/// </summary>
		private void RecordError(Exception exception)
		{
			var error = DescribeError(exception);
			_lastError = _lastError is null
				? error
				: _lastError + Environment.NewLine + error;
		}

		/// <summary>
		/// Falls back to the exception type name if ToString itself throws.
		/// </summary>
		private static string DescribeError(Exception exception)
		{
			try
			{
				return exception.ToString();
			}
			catch
			{
				return exception.GetType().FullName ?? "Log error";
			}
		}

		/// <summary>
		/// Idempotent and never throws; close errors are appended to LastError. When the listener
		/// has not failed, the writer is disposed before the stream so its buffered text is written
		/// out first. After a failure the stream is closed first.
		/// </summary>
		public void Dispose()
		{
			lock (_sync)
			{
				if (_disposed)
					return;
				_disposed = true;
				try
				{
					_flushTimer?.Dispose();
				}
				catch (Exception exception)
				{
					RecordError(exception);
				}

				_flushTimer = null;
				if (_failed)
				{
					try
					{
						_stream?.Dispose();
					}
					catch (Exception exception)
					{
						RecordError(exception);
					}
				}
				try
				{
					_writer?.Dispose();
				}
				catch (Exception exception)
				{
					RecordError(exception);
				}

				_writer = null;
				if (!_failed)
				{
					try
					{
						_stream?.Dispose();
					}
					catch (Exception exception)
					{
						RecordError(exception);
					}
				}

				_stream = null;
			}
		}
	}
