/*
 * Replaces BepInEx's log event dispatcher with one that delivers each record to every listener in
 * turn. A listener whose LogLevelFilter getter or LogEvent throws is counted and passed over, and
 * the remaining listeners still receive the record. A listener reached again on the same thread
 * while it is still handling a record is skipped and counted. DispatchDisk runs one
 * DiskLogListener through the same checks with a timestamp chosen by the caller. CreateState
 * reports the counters and the type name of the last failure.
 */
using BepInEx.Logging;

namespace Dortelio.Preloader;

internal sealed class LogEventDispatcher : ILogEventDispatcher
{
	/// <summary>
	/// Per thread because re-entry is synchronous. Reference equality keeps listeners distinct even
	/// if they override Equals.
	/// </summary>
	[ThreadStatic] private static HashSet<ILogListener> _activeListeners;
	private static readonly LogEventDispatcher Instance = new();
	private static int _installed;
	private long _filterFailures;
	private long _deliveryFailures;
	private long _reentrantDeliveriesSkipped;
	private string _lastFailureType = "";

	internal static void Install()
	{
		Logger.SetLogEventDispatcher(Instance);
		Volatile.Write(ref _installed, 1);
	}

	public void Dispatch(object sender, LogEventArgs eventArgs, IReadOnlyList<ILogListener> listeners)
	{
		for (var index = 0; index < listeners.Count; index++)
			DispatchListener(sender, eventArgs, listeners[index], null);
	}

	internal static void DispatchDisk(
		object sender,
		LogEventArgs eventArgs,
		DiskLogListener listener,
		DateTimeOffset timestamp)
	{
		Instance.DispatchListener(sender, eventArgs, listener, timestamp);
	}

	private void DispatchListener(
		object sender,
		LogEventArgs eventArgs,
		ILogListener listener,
		DateTimeOffset? timestamp)
	{
		// Only the exact ConsoleLogListener type is skipped, and only while
		// ConsoleLogging.DesktopActive is true.
		if (listener.GetType() == typeof(ConsoleLogListener) && ConsoleLogging.DesktopActive)
			return;
		// Listener delivery is observational. This dispatcher deliberately does
		// not use BepInEx's recursive throw-on-reentry guard, because one
		// listener must not prevent other listeners from receiving a record.
		// The active set preserves the fault boundary: a listener may log to
		// another listener once, but it cannot re-enter itself synchronously.
		var activeListeners = _activeListeners ??= new HashSet<ILogListener>(ReferenceEqualityComparer.Instance);
		if (!activeListeners.Add(listener))
		{
			Interlocked.Increment(ref _reentrantDeliveriesSkipped);
			return;
		}

		try
		{
			LogLevel levelFilter;
			try
			{
				levelFilter = listener.LogLevelFilter;
			}
			catch (Exception exception)
			{
				Interlocked.Increment(ref _filterFailures);
				RecordFailure(exception);
				return;
			}

			if ((eventArgs.Level & levelFilter) == LogLevel.None)
				return;
			try
			{
				// The supplied timestamp is used only for disk listeners; every other listener
				// goes through the plain interface call.
				if (timestamp is { } sentTimestamp && listener is DiskLogListener disk)
					disk.LogEvent(sender, eventArgs, sentTimestamp);
				else
					listener.LogEvent(sender, eventArgs);
			}
			catch (Exception exception)
			{
				Interlocked.Increment(ref _deliveryFailures);
				RecordFailure(exception);
			}
		}
		finally
		{
			// Removed in finally so an early return or a failure does not leave the listener
			// marked active on this thread.
			activeListeners.Remove(listener);
		}
	}

	private void RecordFailure(Exception error)
	{
		Volatile.Write(ref _lastFailureType, error.GetType().FullName ?? error.GetType().Name);
	}

	internal static object CreateState()
	{
		return new
		{
			owner = "SolmeRel",
			installed = Volatile.Read(ref _installed) != 0,
			filterFailures = Interlocked.Read(ref Instance._filterFailures),
			deliveryFailures = Interlocked.Read(ref Instance._deliveryFailures),
			reentrantDeliveriesSkipped = Interlocked.Read(ref Instance._reentrantDeliveriesSkipped),
			lastFailureType = Volatile.Read(ref Instance._lastFailureType)
		};
	}
}
