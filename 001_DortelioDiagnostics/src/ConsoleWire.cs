/*
 * Frames messages as a 4-byte little-endian length followed by UTF-8 JSON. ExchangeAsync is the
 * client side: it connects, sends one request and reads one snapshot under a single 5-second
 * budget. ConsoleHost's serve loop uses ReadAsync and WriteResponseAsync for the server side.
 * Requests are capped at 16 KB and responses at 8 MB.
 */
namespace Dortelio.Diagnostics;

using System.Buffers;
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;

public static class ConsoleWire {
    const int MaximumResponseBytes = 8 * 1024 * 1024;
    internal const int MaximumRequestBytes = 16 * 1024;
    public static async Task<ConsoleSnapshot> ExchangeAsync(string pipeName, ConsoleRequest request, CancellationToken token) {
        // Only names with the ConsoleHost prefix, at most 160 characters, and with no slash,
        // backslash or colon are accepted.
        if (string.IsNullOrWhiteSpace(pipeName) || pipeName.Length > 160 || !pipeName.StartsWith("dortelio-console-", StringComparison.Ordinal) || pipeName.IndexOfAny(['\\', '/', ':']) >= 0) throw new ArgumentException("Invalid local console pipe name.", nameof(pipeName));
        // This one timeout covers connecting, writing and reading.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromSeconds(5));
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(timeout.Token).ConfigureAwait(false);
        await WriteAsync(pipe, request, MaximumRequestBytes, timeout.Token).ConfigureAwait(false);
        return await ReadAsync<ConsoleSnapshot>(pipe, MaximumResponseBytes, timeout.Token).ConfigureAwait(false);
    }
    internal static async Task<T> ReadAsync<T>(Stream stream, int maximumBytes, CancellationToken token) {
        var header = new byte[4]; await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // The length is checked before allocating. A header of FF FF FF FF reads as -1 and is
        // rejected.
        if (length <= 0 || length > maximumBytes) throw new InvalidDataException("Console message exceeds its size limit.");
        var data = new byte[length]; await stream.ReadExactlyAsync(data, token).ConfigureAwait(false);
        // A JSON body of null deserializes to null and is rejected as an empty message.
        return JsonSerializer.Deserialize<T>(data) ?? throw new InvalidDataException("Console message is empty.");
    }
    internal static async Task WriteAsync<T>(Stream stream, T value, int maximumBytes, CancellationToken token) {
        var data = JsonSerializer.SerializeToUtf8Bytes(value);
        // The size is checked before any byte is written, so an oversize value leaves the stream
        // untouched.
        if (data.Length > maximumBytes) throw new InvalidDataException("Console response exceeds its size limit.");
        var header = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(header, data.Length);
        // Header and body are written separately and then flushed together.
        await stream.WriteAsync(header, token).ConfigureAwait(false); await stream.WriteAsync(data, token).ConfigureAwait(false); await stream.FlushAsync(token).ConfigureAwait(false);
    }
    internal static Task WriteResponseAsync(Stream stream, ConsoleSnapshot snapshot, CancellationToken token) => WriteAsync(stream, snapshot, MaximumResponseBytes, token);
}
