/*
 * Queue turns the state graph into read-only dictionaries and lists on the caller's thread, then
 * starts Drain if no writer is running. Drain takes the newest pending request and serializes it
 * once. It writes the primary and the mirror through a temp file and replace, then records success
 * or failure counters under Sync. Flush waits for the writer and retries a failed request once.
 * TakeCompletion hands the counters to LoaderState and resets them.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Dortelio.Loader;

/// <summary>
/// Coalesced same-process JSON persistence for Loader state. Callers must pass
/// immutable anonymous objects/dictionaries/arrays/primitives; the captured
/// graph is not mutated after Queue and is serialized on one background worker.
/// </summary>
internal static class LoaderStatePersistence
{
    private static readonly object Sync = new();
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();
    /// <summary>
    /// A Queue while a request is pending replaces it, so only the newest state is written. _failed
    /// keeps the last failed request for Flush's retry and is cleared by any later success.
    /// </summary>
    private static WriteRequest? _pending;
    private static WriteRequest? _failed;
    private static Task _writer = Task.CompletedTask;
    /// <summary>
    /// True from StartWriterLocked until Drain finds nothing pending. Both fields change only under
    /// Sync.
    /// </summary>
    private static bool _running;
    private static long _completedWrites;
    private static long _failedWrites;
    private static string? _lastError;
    private static TimeSpan _writeDuration;

    internal static void Queue(object state, string primaryPath, string mirrorPath)
    {
        // Full paths make Drain's same-path check between primary and mirror compare normalized
        // forms.
        var request = new WriteRequest(Capture(state, 0), Path.GetFullPath(primaryPath), Path.GetFullPath(mirrorPath));
        lock (Sync)
        {
            _pending = request;
            StartWriterLocked();
        }
    }

    /// <summary>
    /// Checks again on each pass, because Queue may start a new writer while this one is awaited. A
    /// failed request is requeued once. If the retry fails as well, Flush returns and the failure
    /// stays in the counters.
    /// </summary>
    internal static void Flush()
    {
        bool retriedFailure = false;
        while (true)
        {
            Task writer;
            lock (Sync)
            {
                if (!_running)
                {
                    if (_failed == null || retriedFailure) break;
                    // Give a failed write one bounded retry before returning.
                    _pending = _failed;
                    retriedFailure = true;
                    StartWriterLocked();
                }
                writer = _writer;
            }
            writer.GetAwaiter().GetResult();
        }
    }

    internal static (long successes, long failures, string? error, TimeSpan duration) TakeCompletion()
    {
        lock (Sync)
        {
            var result = (_completedWrites, _failedWrites, _lastError, _writeDuration);
            _completedWrites = 0;
            _failedWrites = 0;
            _lastError = null;
            _writeDuration = TimeSpan.Zero;
            return result;
        }
    }

    /// <summary>
    /// Must be called while holding Sync. A writer that is already running picks up the new
    /// _pending on its next loop.
    /// </summary>
    private static void StartWriterLocked()
    {
        if (_running) return;
        _writer = Task.Run(Drain);
        _running = true;
    }

    private static void Drain()
    {
        while (true)
        {
            WriteRequest? request;
            lock (Sync)
            {
                request = _pending;
                _pending = null;
                if (request == null) { _running = false; return; }
            }

            var stopwatch = Stopwatch.StartNew();
            string? failure = null;
            try
            {
                // ??= keeps the bytes from the first attempt when a failed request is retried.
                var contents = request.Contents ??= JsonSerializer.SerializeToUtf8Bytes(request.State, JsonOptions);

                // Serialization happens once. If only the mirror is retried, the
                // primary remains pinned to the exact bytes from the first attempt.
                try
                {
                    // The written flags make a retry skip a path that already succeeded.
                    if (!request.PrimaryWritten)
                    {
                        WriteMirror(request.PrimaryPath, contents);
                        request.PrimaryWritten = true;
                    }
                }
                catch (Exception ex) { failure = request.PrimaryPath + ": " + ex.Message; }

                try
                {
                    if (!request.MirrorWritten)
                    {
                        // When the mirror path is the primary path, the primary
                        // write already holds these exact bytes.
                        if (!request.PrimaryWritten ||
                            !string.Equals(request.PrimaryPath, request.MirrorPath,
                                StringComparison.OrdinalIgnoreCase))
                            WriteMirror(request.MirrorPath, contents);
                        // Marked written only when no exception was thrown.
                        request.MirrorWritten = true;
                    }
                }
                catch (Exception ex) { failure = (failure == null ? "" : failure + "; ") + request.MirrorPath + ": " + ex.Message; }
            }
            catch (Exception ex) { failure = "Serialization: " + ex.Message; }

            lock (Sync)
            {
                _writeDuration += stopwatch.Elapsed;
                // Any success clears _failed, because a newer state has since been written over
                // the failed one.
                if (failure == null) { _completedWrites++; _failed = null; }
                else { _failedWrites++; _lastError = failure; _failed = request; }
            }
        }
    }

    private static void WriteMirror(string path, byte[] contents)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The random temp name in the same directory avoids clashing with concurrent writers, and
        // CreateNew refuses to overwrite an existing file.
        string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var file = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                file.Write(contents);
                // Flushing to disk before the replace means the published file is complete.
                file.Flush(true);
            }

            // A same-directory replace publishes the completed file (or the old
            // file) without exposing a partially-written state payload to readers.
            if (File.Exists(path)) File.Replace(tempPath, path, null);
            else File.Move(tempPath, path);
        }
        finally
        {
            // After a successful replace or move the temp file is gone, and File.Delete does
            // nothing for a missing file. After a failure it removes the leftover.
            try { File.Delete(tempPath); } catch (Exception) { /* cleanup must not mask the write result */ }
        }
    }

    private static JsonSerializerOptions CreateJsonOptions()
    {
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
            MaxDepth = 64
        };
        // The read-only options are shared by Capture, through GetTypeInfo, and by the background
        // serializer.
        options.MakeReadOnly();
        return options;
    }

    /// <summary>
    /// Depth starts at 0 at the root and grows by one for each nesting level. Going past 64 throws,
    /// and Write catches and logs the exception. Values whose type code is not Object (primitives,
    /// strings, enums), plus the listed immutable types, are kept as they are.
    /// </summary>
    private static object? Capture(object? value, int depth)
    {
        if (value == null) return null;
        if (depth > JsonOptions.MaxDepth)
            throw new InvalidOperationException("Loader state exceeds the JSON depth limit.");

        var type = value.GetType();
        if (Type.GetTypeCode(type) != TypeCode.Object || value is Guid or DateTimeOffset or TimeSpan or Uri or Version)
            return value;
        // Cloning detaches the element from its JsonDocument, which may be disposed before the
        // writer runs.
        if (value is JsonElement element) return element.Clone();

        var typeInfo = JsonOptions.GetTypeInfo(type);
        if (typeInfo.Kind == JsonTypeInfoKind.Dictionary && value is IDictionary dictionary)
        {
            var captured = new Dictionary<string, object?>(dictionary.Count, StringComparer.Ordinal);
            foreach (DictionaryEntry entry in dictionary)
            {
                if (entry.Key is not string key)
                    throw new InvalidOperationException("Loader state dictionary keys must be strings.");
                captured.Add(key, Capture(entry.Value, depth + 1));
            }
            return new ReadOnlyDictionary<string, object?>(captured);
        }

        if (typeInfo.Kind == JsonTypeInfoKind.Enumerable && value is IEnumerable enumerable)
        {
            var captured = new List<object?>();
            foreach (var item in enumerable) captured.Add(Capture(item, depth + 1));
            return captured.AsReadOnly();
        }

        if (typeInfo.Kind != JsonTypeInfoKind.Object)
            throw new InvalidOperationException("Unsupported loader state value: " + type.FullName);

        // Keys come from the serializer's property metadata, so they already carry the camelCase
        // policy and any JsonPropertyName.
        var capturedObject = new Dictionary<string, object?>(typeInfo.Properties.Count, StringComparer.Ordinal);
        foreach (var property in typeInfo.Properties)
        {
            // Properties without a getter, such as write-only ones, have no value to capture.
            if (property.Get == null) continue;
            var propertyValue = property.Get(value);
            // Honor serialization conditions such as JsonIgnore.
            if (property.ShouldSerialize == null || property.ShouldSerialize(value, propertyValue))
                capturedObject.Add(property.Name, Capture(propertyValue, depth + 1));
        }
        return new ReadOnlyDictionary<string, object?>(capturedObject);
    }

    /// <summary>
    /// Contents and the written flags change after creation, so a retried request resumes where it
    /// failed.
    /// </summary>
    private sealed record WriteRequest(object State, string PrimaryPath, string MirrorPath)
    {
        internal byte[]? Contents;
        internal bool PrimaryWritten;
        internal bool MirrorWritten;
    }
}
