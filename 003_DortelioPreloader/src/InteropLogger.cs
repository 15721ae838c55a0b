/*
 * Adapts Microsoft.Extensions.Logging calls to a BepInEx ManualLogSource. It maps levels and
 * appends any exception text to the formatted message. Scopes are accepted and ignored, and any
 * exception thrown while formatting or logging is swallowed.
 */
using BepInEx.Logging;
using Microsoft.Extensions.Logging;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace Dortelio.Preloader;

internal sealed class InteropLogger : ILogger
{
	private readonly ManualLogSource _source;

	internal InteropLogger(ManualLogSource source)
	{
		_source = source;
	}

	public IDisposable BeginScope<TState>(TState state)
	{
		return EmptyScope.Instance;
	}

	public bool IsEnabled(LogLevel logLevel)
	{
		// Enabled only when the mapped level is one BepInEx listeners listen for; LogLevel.None
		// maps to None and is never enabled.
		return (ConvertLevel(logLevel) & Logger.ListenedLogLevels) != 0;
	}

	public void Log<TState>(
		LogLevel logLevel,
		EventId eventId,
		TState state,
		Exception exception,
		Func<TState, Exception, string> formatter)
	{
		try
		{
			if (!IsEnabled(logLevel))
				return;
			var message = formatter(state, exception);
			// An empty message becomes just the exception text; otherwise the exception follows
			// the message on a new line.
			if (exception is not null)
				message = string.IsNullOrEmpty(message)
					? exception.ToString()
					: message + Environment.NewLine + exception;
			_source.Log(ConvertLevel(logLevel), message);
		}
		catch
		{
		}
	}

	private static BepInEx.Logging.LogLevel ConvertLevel(LogLevel level)
	{
		return level switch
		{
			LogLevel.Trace or LogLevel.Debug => BepInEx.Logging.LogLevel.Debug,
			LogLevel.Information => BepInEx.Logging.LogLevel.Info,
			LogLevel.Warning => BepInEx.Logging.LogLevel.Warning,
			LogLevel.Error => BepInEx.Logging.LogLevel.Error,
			LogLevel.Critical => BepInEx.Logging.LogLevel.Fatal,
			_ => BepInEx.Logging.LogLevel.None
		};
	}

	private sealed class EmptyScope : IDisposable
	{
		internal static readonly EmptyScope Instance = new();

		public void Dispose()
		{
		}
	}
}
