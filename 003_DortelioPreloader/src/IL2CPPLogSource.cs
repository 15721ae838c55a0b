/*
 * Receives messages from the IL2CPP runtime's native log callback and forwards each to one of two
 * endpoints. Attach adds the singleton to BepInEx's Logger.Sources as the default endpoint, unless
 * a compatibility endpoint is already set. RegisterCompatibility installs an Action<string>
 * endpoint, which takes precedence and removes the default registration. Both then call
 * EnsureCapture, which registers the native callback at most once; if registration fails, it
 * records the message, disposes the source and rethrows. After Dispose, callbacks are ignored.
 */
using System.Runtime.InteropServices;
using BepInEx.Logging;
using Il2CppInterop.Runtime;

namespace Dortelio.Preloader;

internal sealed class IL2CPPLogSource : ILogSource
{
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate void NativeLogCallback(IntPtr message);

	internal static readonly IL2CPPLogSource Instance = new();

	/// <summary>
	/// Kept in a field so the delegate stays reachable for as long as native code holds the
	/// function pointer made from it.
	/// </summary>
	private readonly NativeLogCallback _callback;
	private readonly object _sync = new();
	private Action<string> _compatibilityEndpoint;
	private bool _defaultRegistered;
	private bool _attempted;
	private bool _registered;
	private bool _disposed;
	private string _lastError = "";

	/// <summary>
	/// Per-thread guard: a native message raised on the same thread while one is being forwarded is
	/// dropped instead of re-entered.
	/// </summary>
	[ThreadStatic] private static bool _dispatching;

	private IL2CPPLogSource()
	{
		_callback = OnMessage;
	}

	public string SourceName => "IL2CPP";

	public event EventHandler<LogEventArgs> LogEvent;

	internal void Attach()
	{
		lock (_sync)
		{
			ObjectDisposedException.ThrowIf(_disposed, this);
			if (_compatibilityEndpoint is null && !_defaultRegistered)
			{
				Logger.Sources.Add(this);
				Volatile.Write(ref _defaultRegistered, true);
			}
		}

		EnsureCapture();
	}

	internal static void RegisterCompatibility(Action<string> endpoint)
	{
		ArgumentNullException.ThrowIfNull(endpoint);
		var source = Instance;
		lock (source._sync)
		{
			ObjectDisposedException.ThrowIf(source._disposed, source);
			Interlocked.Exchange(ref source._compatibilityEndpoint, endpoint);
			if (source._defaultRegistered)
			{
				Volatile.Write(ref source._defaultRegistered, false);
				Logger.Sources.Remove(source);
			}
		}

		source.EnsureCapture();
	}

	private void EnsureCapture()
	{
		lock (_sync)
		{
			// _attempted is set before the native call, so a failed registration is never retried,
			// and the lock is released before calling out.
			if (_attempted || _disposed)
				return;
			_attempted = true;
		}

		try
		{
			IL2CPP.il2cpp_register_log_callback(Marshal.GetFunctionPointerForDelegate(_callback));
			Volatile.Write(ref _registered, true);
		}
		catch (Exception exception)
		{
			RecordError(exception);
			try
			{
				Dispose();
			}
			catch
			{
			}

			throw;
		}
	}

	private void OnMessage(IntPtr message)
	{
		if (Volatile.Read(in _disposed) || _dispatching || message == IntPtr.Zero)
			return;

		_dispatching = true;
		try
		{
			// Decoded as ANSI and trimmed; a null result becomes an empty string.
			var text = Marshal.PtrToStringAnsi(message)?.Trim() ?? "";
			var compatibilityEndpoint = Volatile.Read(ref _compatibilityEndpoint);
			if (compatibilityEndpoint is not null)
				compatibilityEndpoint(text);
			else if (Volatile.Read(ref _defaultRegistered))
				LogEvent?.Invoke(this, new LogEventArgs(text, LogLevel.Message, this));
		}
		catch (Exception exception)
		{
			RecordError(exception);
		}
		finally
		{
			_dispatching = false;
		}
	}

	/// <summary>
	/// Keeps only the latest message, and falls back to a fixed text if reading the message throws.
	/// </summary>
	private void RecordError(Exception error)
	{
		try
		{
			Volatile.Write(ref _lastError, error.Message);
		}
		catch
		{
			Volatile.Write(ref _lastError, "Native log callback failed.");
		}
	}

	internal object CreateState()
	{
		return new
		{
			registered = Volatile.Read(ref _registered),
			compatibility = Volatile.Read(ref _compatibilityEndpoint) is not null,
			defaultRegistered = Volatile.Read(ref _registered) && !Volatile.Read(ref _disposed),
			delivery = "process",
			lastError = Volatile.Read(ref _lastError)
		};
	}

	public void Dispose()
	{
		lock (_sync)
		{
			if (_disposed)
				return;
			Volatile.Write(ref _disposed, true);
			Volatile.Write(ref _defaultRegistered, false);
			Interlocked.Exchange(ref _compatibilityEndpoint, null);
			LogEvent = null;
			Logger.Sources.Remove(this);
		}
	}
}
