using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Dortelio.Preloader;

/// <summary>
/// Write-only stream over a console or redirected output handle. Bytes arrive already encoded in
/// Encoding by the writer above it and are written unchanged.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed partial class WindowsConsoleOutputStream(SafeFileHandle handle, Encoding encoding) : Stream
{
	internal Encoding Encoding { get; } = encoding;

	public override bool CanRead => false;
	public override bool CanSeek => false;
	public override bool CanWrite => true;
	public override long Length => throw new NotSupportedException();
	public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

	public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

	public override unsafe void Write(ReadOnlySpan<byte> buffer)
	{
		fixed (byte* data = buffer)
			// A closed or broken console is not an error for log output: the rest is dropped.
			WriteFile(handle, data, buffer.Length, out _, IntPtr.Zero);
	}

	public override void Flush() { }
	public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
	public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
	public override void SetLength(long value) => throw new NotSupportedException();

	[LibraryImport("kernel32.dll", SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static unsafe partial bool WriteFile(SafeFileHandle file, byte* buffer, int count, out int written, IntPtr overlapped);
}
