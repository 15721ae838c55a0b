using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Dortelio.Diagnostics;

namespace Dortelio.Loader;

/// <summary>
/// The host's JSON lines: replies go to the TCP client that asked, or, for local requests, to the
/// process's standard output through one writer thread; events are copied to every attached client.
/// </summary>
internal static class HostOutput
{
    private static readonly BlockingCollection<string> Pending = new(new ConcurrentQueue<string>(), 4096);
    private static readonly object Sync = new();
    private static Thread? _writer;
    private static int _writing;

    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Lines queued for standard output and not yet written.</summary>
    internal static int PendingCount => Pending.Count + Volatile.Read(ref _writing);

    internal static void Initialize()
    {
        lock (Sync)
        {
            if (_writer is not null) return;
            _writer = new Thread(WriteLoop) { IsBackground = true, Name = "Dortelio host output" };
            _writer.Start();
        }
    }

    /// <summary>Waits until queued lines are written, or the timeout expires.</summary>
    internal static bool Flush(int timeoutMs)
    {
        long deadline = Environment.TickCount64 + Math.Max(0, timeoutMs);
        while (PendingCount > 0)
        {
            if (Environment.TickCount64 >= deadline) return false;
            Thread.Sleep(10);
        }
        return true;
    }

    /// <summary>Copies a line to every authenticated TCP client.</summary>
    internal static void Broadcast(string line) => HostTcp.Broadcast(line);

    /// <summary>
    /// One reply line: {"id", "command", "ok"} followed by the fields of data. Channel is the TCP
    /// client id; zero or less writes to standard output.
    /// </summary>
    internal static void Reply(string? id, int channel, string command, bool ok, object? data)
    {
        var node = new JsonObject { ["id"] = id, ["command"] = command ?? "", ["ok"] = ok };
        if (data is not null)
            foreach (var pair in ToObject(data))
                if (pair.Key is not "id" and not "command" and not "ok") node[pair.Key] = pair.Value?.DeepClone();
        string line = node.ToJsonString(Json);
        if (channel > 0) HostTcp.Send(channel, line);
        else if (!Pending.TryAdd(line)) ConsoleHub.Append("Warning", "Host", "Host output is behind; a reply was dropped.");
    }

    /// <summary>The value's public properties as JSON members; a value that is not an object gives none.</summary>
    internal static JsonObject ToObject(object? fields)
    {
        if (fields is null) return new JsonObject();
        return JsonSerializer.SerializeToNode(fields, Json) as JsonObject ?? new JsonObject();
    }

    /// <summary>UTC in the round-trip format, for example 2024-01-02T03:04:05.0000000Z.</summary>
    internal static string Utc(DateTimeOffset value) => value.UtcDateTime.ToString("O");

    /// <summary>Writes a temporary file beside the target, then moves it over the target.</summary>
    internal static void WriteFileAtomic(string path, byte[] bytes)
    {
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static void WriteLoop()
    {
        foreach (string line in Pending.GetConsumingEnumerable())
        {
            Interlocked.Increment(ref _writing);
            try { Console.Out.WriteLine(line); Console.Out.Flush(); }
            catch (IOException) { }
            finally { Interlocked.Decrement(ref _writing); }
        }
    }
}
