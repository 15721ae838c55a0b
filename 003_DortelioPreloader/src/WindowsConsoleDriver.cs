using System.Runtime.Versioning;
using System.Text;
using BepInEx;
using Microsoft.Win32.SafeHandles;
using Dortelio.Diagnostics;

namespace Dortelio.Preloader;

/// <summary>
/// BepInEx-compatible display driver for Dortelio's Windows diagnostics console.
/// It deliberately has no log-writing behavior; PreloaderLogging remains the log edge.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsConsoleDriver : IConsoleDriver
{
	private static readonly UTF8Encoding Utf8 = new(false);
	private readonly object _gate = new();
	private WindowsConsoleSession? _session;
	private TextWriter? _initialOutput;
	private TextWriter? _ownedStandardOutput;
	private TextWriter? _ownedConsoleOutput;
	private bool _useManagedEncoder;
	// Written by the Desktop client-connection thread, read by BepInEx's preloader thread.
	private bool _desktopActive;
	internal bool DesktopActive => Volatile.Read(ref _desktopActive);

	public TextWriter StandardOut { get; private set; } = null!;

	public TextWriter? ConsoleOut { get; private set; }

	public bool ConsoleActive { get; private set; }

	public bool ConsoleIsExternal => true;

	public void Initialize(bool alreadyActive, bool useManagedEncoder)
	{
		lock (_gate)
		{
			// A non-null _initialOutput also serves as the initialized flag, so a second
			// Initialize throws.
			if (_initialOutput is not null)
				throw new InvalidOperationException("The console driver is already initialized.");
			// BepInEx may temporarily enable an inherited native console "to work around a race
			// condition" before asking us to restore the normal no-console state.
			_initialOutput = Console.Out;
			_useManagedEncoder = useManagedEncoder;
			StandardOut = _initialOutput;
			if (alreadyActive)
			{
				// Preserve a native inherited console with standard .NET writers, but do not expose
				// it publicly while BepInEx is intentionally creating and discarding its own console.
				ConsoleOut = _initialOutput;
				// StandardOut gets a new synchronized writer over the process's standard output,
				// while ConsoleOut keeps the initial writer.
				_ownedStandardOutput = TextWriter.Synchronized(new StreamWriter(Console.OpenStandardOutput()));
				StandardOut = _ownedStandardOutput;
			}
			ConsoleActive = alreadyActive;
		}
	}

	public void CreateConsole(uint codepage)
	{
		lock (_gate)
		{
			if (ConsoleActive)
				return;
			if (_initialOutput is null)
				throw new InvalidOperationException("The console driver has not been initialized.");
			// A session left from an earlier attempt is released before a new console is built.
			if (_session is not null)
				ReleaseConsole();

			if (ConsoleLogging.DesktopRequested)
			{
				string? desktopError;
				try
				{
					// Starting the host may immediately start its game process. Remain consistent
					// with BepInEx if the public CreateConsole/DetachConsole contract is reentered.
					ConsoleHost.Start(Paths.GameRootPath);
					// On success, both properties share one writer, and ReleaseConsole disposes it
					// only once.
					if (ConsoleHost.TryOpenDesktop(out desktopError))
					{
						_ownedConsoleOutput = new ConsoleLogging.OutputWriter();
						_ownedStandardOutput = _ownedConsoleOutput;
						ConsoleOut = _ownedConsoleOutput;
						StandardOut = _ownedStandardOutput;
						Volatile.Write(ref _desktopActive, true);
						ConsoleActive = true;
						return;
					}
				}
				catch (Exception error)
				{
					desktopError = error.ToString();
				}
				// Any desktop failure falls through to a Windows console session instead of
				// failing CreateConsole.
				ConsoleLogging.Append("Warning", "Console",
					"Could not open the desktop console; using the Windows console. " + desktopError);
			}

			_session = new WindowsConsoleSession();
			try
			{
				_session.Attach();
				// With the managed encoder, output is always UTF-8 and the requested codepage is
				// ignored.
				var encoding = _useManagedEncoder ? Utf8 : _session.SetOutputEncoding(codepage);
				var selected = ConsoleManager.ConfigConsoleOutRedirectType.Value switch
				{
					ConsoleManager.ConsoleOutRedirectType.ConsoleOut => _session.ConsoleHandle,
					ConsoleManager.ConsoleOutRedirectType.StandardOut => _session.OriginalOutput,
					_ => _session.OriginalOutput ?? _session.ConsoleHandle,
				};
				_ownedConsoleOutput = CreateWriter(_session.ConsoleHandle, encoding);
				// The console writer is reused only when the console handle is selected and its
				// encoding is already UTF-8. Otherwise the selected handle gets its own UTF-8
				// writer, and when there is no handle at all, output goes to TextWriter.Null.
				_ownedStandardOutput = selected is null ? TextWriter.Null
					: ReferenceEquals(selected, _session.ConsoleHandle) && encoding.CodePage == Utf8.CodePage
						? _ownedConsoleOutput
						: CreateWriter(selected, Utf8);
				StandardOut = _ownedStandardOutput;
				ConsoleOut = _ownedConsoleOutput;
				ConsoleActive = true;
			}
			catch (Exception error)
			{
				try { ReleaseConsole(); }
				catch (Exception cleanupError) { throw new AggregateException(error, cleanupError); }
				throw;
			}
		}
	}

	public void DetachConsole()
	{
		lock (_gate)
			ReleaseConsole();
	}

	public void PreventClose()
	{
		lock (_gate)
		{
			if (ConsoleActive && !_desktopActive) // invalid for the borderless viewer
				WindowsConsoleSession.PreventClose();
		}
	}

	public void SetConsoleColor(ConsoleColor color)
	{
		// The valid range is 0 to 15, and it is validated before the lock is taken, whatever the
		// console state.
		if (color is < ConsoleColor.Black or > ConsoleColor.White)
			throw new ArgumentOutOfRangeException(nameof(color));
		lock (_gate)
		{
			if (!ConsoleActive || _desktopActive)
				return;
			if (_session is not null)
				_session.SetForegroundColor(color);
			else
				Console.ForegroundColor = color;
		}
	}

	public void SetConsoleTitle(string title)
	{
		lock (_gate)
		{
			if (ConsoleActive && !_desktopActive)
				WindowsConsoleSession.SetTitle(title);
		}
	}

	private static TextWriter CreateWriter(SafeFileHandle handle, Encoding encoding)
		=> TextWriter.Synchronized(new StreamWriter(new WindowsConsoleOutputStream(handle, encoding), encoding)
		{
			AutoFlush = true,
		});

	private void ReleaseConsole()
	{
		// Public state is reset before anything is disposed, so callers see an inactive console
		// even if disposal throws.
		Volatile.Write(ref _desktopActive, false);
		ConsoleActive = false;
		StandardOut = _initialOutput!;
		ConsoleOut = null;
		// A Desktop failover can legitimately leave both fields pointing to one writer.
		List<Exception> errors = [];
		if (_ownedConsoleOutput is not null && ReferenceEquals(_ownedConsoleOutput, _ownedStandardOutput))
			_ownedStandardOutput = null;
		DisposeWriter(ref _ownedConsoleOutput, errors);
		DisposeWriter(ref _ownedStandardOutput, errors);
		try
		{
			_session?.Dispose();
			_session = null;
		}
		catch (Exception error) { errors.Add(error); }
		// A single failure is rethrown with its original stack. Several failures are wrapped
		// together.
		if (errors.Count == 1)
			System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(errors[0]).Throw();
		if (errors.Count > 1)
			throw new AggregateException("Could not fully release console output.", errors);
	}

	private static void DisposeWriter(ref TextWriter? writer, List<Exception> errors)
	{
		var disposing = writer;
		// The field is cleared before Dispose, so a writer that throws is never disposed a second
		// time.
		writer = null;
		try { disposing?.Dispose(); }
		catch (Exception error) { errors.Add(error); }
	}
}
