using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Dortelio.Preloader;

/// <summary>
/// One Win32 console owned by the process: allocated on Attach, released on Dispose. The output
/// handle that was in place before the console is kept so callers can still write to it.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed partial class WindowsConsoleSession : IDisposable
{
	private const int StandardOutput = -11;
	private const uint GenericReadWrite = 0x80000000 | 0x40000000;
	private const uint ShareReadWrite = 0x1 | 0x2;
	private const uint OpenExisting = 3;
	private const uint CloseCommand = 0xF060;
	private IntPtr _originalHandle;
	private bool _allocated;

	internal SafeFileHandle ConsoleHandle { get; private set; } = null!;

	internal SafeFileHandle? OriginalOutput { get; private set; }

	internal void Attach()
	{
		Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		_originalHandle = GetStdHandle(StandardOutput);
		if (_originalHandle != IntPtr.Zero && _originalHandle != new IntPtr(-1))
			OriginalOutput = new SafeFileHandle(_originalHandle, false);
		_allocated = AllocConsole();
		ConsoleHandle = CreateFileW("CONOUT$", GenericReadWrite, ShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
		if (ConsoleHandle.IsInvalid)
			throw new IOException("Could not open the console output.", Marshal.GetLastPInvokeError());
		SetStdHandle(StandardOutput, ConsoleHandle.DangerousGetHandle());
	}

	internal Encoding SetOutputEncoding(uint codepage)
	{
		SetConsoleOutputCP(codepage);
		return Encoding.GetEncoding((int)codepage);
	}

	internal void SetForegroundColor(ConsoleColor color)
	{
		// The background bits (4-7) of the current attributes are kept.
		var background = GetConsoleScreenBufferInfo(ConsoleHandle, out var info) ? info.Attributes & 0xF0 : 0;
		SetConsoleTextAttribute(ConsoleHandle, (ushort)(background | (int)color));
	}

	internal static void PreventClose()
	{
		var window = GetConsoleWindow();
		if (window != IntPtr.Zero)
			DeleteMenu(GetSystemMenu(window, false), CloseCommand, 0);
	}

	internal static void SetTitle(string title) => SetConsoleTitleW(title);

	public void Dispose()
	{
		if (_originalHandle != IntPtr.Zero)
			SetStdHandle(StandardOutput, _originalHandle);
		ConsoleHandle?.Dispose();
		if (_allocated)
			FreeConsole();
		_allocated = false;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct ScreenBufferInfo
	{
		public int Size;
		public int Cursor;
		public ushort Attributes;
		public long Window;
		public int MaximumSize;
	}

	[LibraryImport("kernel32.dll", SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static partial bool AllocConsole();

	[LibraryImport("kernel32.dll", SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static partial bool FreeConsole();

	[LibraryImport("kernel32.dll")]
	private static partial IntPtr GetStdHandle(int handle);

	[LibraryImport("kernel32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static partial bool SetStdHandle(int handle, IntPtr value);

	[LibraryImport("kernel32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
	private static partial SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

	[LibraryImport("kernel32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static partial bool SetConsoleOutputCP(uint codepage);

	[LibraryImport("kernel32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static partial bool GetConsoleScreenBufferInfo(SafeFileHandle output, out ScreenBufferInfo info);

	[LibraryImport("kernel32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static partial bool SetConsoleTextAttribute(SafeFileHandle output, ushort attributes);

	[LibraryImport("kernel32.dll", StringMarshalling = StringMarshalling.Utf16)]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static partial bool SetConsoleTitleW(string title);

	[LibraryImport("kernel32.dll")]
	private static partial IntPtr GetConsoleWindow();

	[LibraryImport("user32.dll")]
	private static partial IntPtr GetSystemMenu(IntPtr window, [MarshalAs(UnmanagedType.Bool)] bool revert);

	[LibraryImport("user32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static partial bool DeleteMenu(IntPtr menu, uint position, uint flags);
}
