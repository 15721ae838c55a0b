using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace Dortelio.Loader;

/// <summary>Durable operational stream available even when no client is attached.</summary>
internal static partial class HostEvents
{
    /// <summary>
    /// When full, the oldest queued event is dropped to make room, counted in Dropped, and warned
    /// about once.
    /// </summary>
    private const int QueueLimit = 4096;
    /// <summary>
    /// Measured in UTF-8 bytes. A larger event is replaced by one carrying only event, ts and
    /// truncated.
    /// </summary>
    private const int MaxLineBytes = 1024 * 1024;
    /// <summary>
    /// The file is moved aside before a write would take it past this size.
    /// </summary>
    private const long RotateBytes = 4 * 1024 * 1024;

    // UTF-8, no BOM.
    private static readonly UTF8Encoding Utf8 = new(false);
    private static readonly byte[] NewLine = [0x0A];
    private static readonly object Gate = new();
    private static readonly Queue<string> Lines = new();
    private static Thread? _writer;
    /// <summary>
    /// Lines taken off the queue but not yet written, so Flush keeps waiting while a batch is in
    /// flight.
    /// </summary>
    private static int _writing;
    private static bool _stopping;
    private static long _dropped;
    /// <summary>
    /// These flags are set once by Interlocked.Exchange and never cleared here, so each warning
    /// appears at most once per process.
    /// </summary>
    private static int _reportedDrop;
    private static int _reportedWriteFailure;
    private static int _reportedRotateFailure;
    private static FileStream? _file;
    private static long _length;

    /// <summary>Events that no longer fit the queue and were not written.</summary>
    internal static long Dropped => Interlocked.Read(ref _dropped);

    /// <summary>Queues one event and copies it to clients that are attached now.</summary>
    internal static void Emit(string type, object? fields = null)
    {
        if (!Host.Enabled || string.IsNullOrEmpty(type)) return;
        try
        {
            string line = Format(type, fields);
            Enqueue(line);
            HostOutput.Broadcast(line);
        }
        catch (Exception ex)
        {
            // Logging is guarded too, so a failing logger cannot escape Emit.
            try { RuntimeEntryPoint.LogSource?.LogWarning($"Host event '{type}' was not written: {ex.GetType().FullName}: {ex.Message}"); }
            catch (Exception) { }
        }
    }

    /// <summary>Waits until queued events reach the file, or the timeout expires.</summary>
    internal static bool Flush(int timeoutMs)
    {
        // A negative timeout counts as zero. TickCount64 is unaffected by wall-clock changes.
        long deadline = Environment.TickCount64 + Math.Max(0, timeoutMs);
        lock (Gate)
            while (Lines.Count > 0 || _writing > 0)
            {
                long remaining = deadline - Environment.TickCount64;
                // Without a running writer nothing drains the queue, so waiting longer cannot
                // help.
                if (_writer is null || remaining <= 0) return false;
                Monitor.Wait(Gate, (int)Math.Min(remaining, int.MaxValue));
            }

        return true;
    }

    private static string Format(string type, object? fields)
    {
        string timestamp = HostOutput.Utc(DateTimeOffset.UtcNow);
        var node = new JsonObject { ["event"] = type, ["ts"] = timestamp };
        if (fields is not null)
            foreach (var pair in HostOutput.ToObject(fields))
                if (pair.Key is not "event" and not "ts" and not "id" and not "ok"
                    and not "command") node[pair.Key] = pair.Value?.DeepClone();

        string text = node.ToJsonString(HostOutput.Json);
        if (Utf8.GetByteCount(text) <= MaxLineBytes) return text;

        return new JsonObject
        {
            ["event"] = type,
            ["ts"] = timestamp,
            ["truncated"] = true,
        }.ToJsonString(HostOutput.Json);
    }

    private static void Enqueue(string line)
    {
        lock (Gate)
        {
            if (Lines.Count >= QueueLimit)
            {
                Lines.Dequeue();
                Interlocked.Increment(ref _dropped);
                if (Interlocked.Exchange(ref _reportedDrop, 1) == 0)
                    RuntimeEntryPoint.LogSource?.LogWarning("The host event file is behind; the oldest events are being dropped.");
            }
            Lines.Enqueue(line);
            // Wakes both the writer and any Flush waiting on the same monitor.
            Monitor.PulseAll(Gate);
        }
    }

    private static void WriteLoop()
    {
        while (true)
        {
            string[] batch;
            lock (Gate)
            {
                while (Lines.Count == 0 && !_stopping) Monitor.Wait(Gate);
                // Reached only when stopping with an empty queue, so lines queued before Shutdown
                // are still written.
                if (Lines.Count == 0) break;
                // The whole queue is taken at once so file IO runs outside the lock.
                batch = Lines.ToArray();
                Lines.Clear();
                _writing = batch.Length;
            }

            Write(batch);

            lock (Gate)
            {
                _writing = 0;
                Monitor.PulseAll(Gate);
            }
        }

        CloseFile();
        lock (Gate)
        {
            // Clearing _writer and pulsing makes a pending Flush return false instead of waiting
            // out its timeout.
            _writer = null;
            Monitor.PulseAll(Gate);
        }
    }

    /// <summary>
    /// Any failure loses the rest of the batch. The file is closed so the next batch reopens it.
    /// </summary>
    private static void Write(string[] batch)
    {
        try
        {
            foreach (string line in batch)
            {
                byte[] encoded = Utf8.GetBytes(line);
                FileStream file = OpenFile();
                // An empty file is never rotated, so a single oversized line is still written.
                // Example: at 4,194,000 bytes a 400-byte line needs 4,194,401, which is over
                // 4,194,304, so the file rotates first.
                if (_length > 0 && _length + encoded.Length + 1 > RotateBytes) file = Rotate();
                file.Write(encoded, 0, encoded.Length);
                file.Write(NewLine, 0, NewLine.Length);
                // Plus one for the newline.
                _length += encoded.Length + 1;
            }
            _file?.Flush();
        }
        catch (Exception ex)
        {
            CloseFile();
            if (Interlocked.Exchange(ref _reportedWriteFailure, 1) == 0)
                try { RuntimeEntryPoint.LogSource?.LogWarning($"Writing {LoaderPaths.HostEventsPath} failed: {ex.GetType().FullName}: {ex.Message}"); }
                catch (Exception) { }
        }
    }

    /// <summary>
    /// Keeps one previous file and overwrites it. If the move fails, the current file is truncated
    /// instead and its events are lost.
    /// </summary>
    private static FileStream Rotate()
    {
        // Closed first, otherwise later writes would still go into the moved file.
        CloseFile();
        string path = LoaderPaths.HostEventsPath;
        try
        {
            File.Move(path, LoaderPaths.HostEventsPreviousPath, true);
            return OpenFile();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (Interlocked.Exchange(ref _reportedRotateFailure, 1) == 0)
                try { RuntimeEntryPoint.LogSource?.LogWarning($"Rotating {path} failed, so it was cleared: {ex.Message}"); }
                catch (Exception) { }
        }

        _file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
        _length = 0;
        return _file;
    }

    private static FileStream OpenFile()
    {
        if (_file is not null) return _file;
        string path = LoaderPaths.HostEventsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // This sharing lets other processes read, append to, rename or delete the file while it is
        // open.
        _file = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
        // Starts from the existing size, so content from earlier runs counts toward rotation.
        _length = _file.Length;
        return _file;
    }

    private static void CloseFile()
    {
        FileStream? open = _file;
        // Cleared before disposing, so a failing Dispose never leaves the broken stream cached.
        _file = null;
        _length = 0;
        try { open?.Dispose(); }
        catch (Exception) { }
    }
}
