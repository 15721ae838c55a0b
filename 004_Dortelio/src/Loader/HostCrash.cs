using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using UnityEngine;

namespace Dortelio.Loader;

/// <summary>
/// The host's crash report: an exception nothing caught writes Dortelio/Runtime/crash-*.json with
/// the exception, the last Unity errors and the mod load results, and emits a "crash" event.
/// </summary>
internal static class HostCrash
{
    /// <summary>The last Unity errors and exceptions kept for the report.</summary>
    private const int RecentLimit = 20;
    private const int TextLimit = 4096;
    private const int FlushMs = 500;

    private static readonly object Sync = new();
    private static readonly Queue<object> Recent = new();
    private static int _initialized;
    private static int _crashed;

    internal static bool Crashed => Volatile.Read(ref _crashed) != 0;

    internal static void Initialize()
    {
        if (Interlocked.Exchange(ref _initialized, 1) != 0) return;
        AppDomain.CurrentDomain.UnhandledException += (_, args) => Report(args.ExceptionObject as Exception, "unhandled-exception");
    }

    /// <summary>Keeps the Unity errors and exceptions that a later crash report shows.</summary>
    internal static void ObserveUnityLog(string message, string stackTrace, LogType type)
    {
        if (type is not (LogType.Error or LogType.Exception or LogType.Assert)) return;
        lock (Sync)
        {
            Recent.Enqueue(new { at = DateTimeOffset.UtcNow, type = type.ToString(), message = Bound(message), stackTrace = Bound(stackTrace) });
            while (Recent.Count > RecentLimit) Recent.Dequeue();
        }
    }

    /// <summary>Writes the report once; a second crash in the same process writes nothing.</summary>
    internal static string? Report(Exception? exception, string reason)
    {
        if (Interlocked.Exchange(ref _crashed, 1) != 0) return null;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        string path = LoaderPaths.CrashReportPath(now);
        try
        {
            object[] recent;
            lock (Sync) recent = Recent.ToArray();
            var report = new
            {
                at = now,
                reason,
                exception = exception?.GetType().FullName,
                message = Bound(exception?.Message),
                stackTrace = Bound(exception?.ToString()),
                uptimeSeconds = Math.Round((now - Host.StartedUtc).TotalSeconds, 1),
                unityErrors = recent,
                mods = HostMods.LoadResults.Select(load => new { load.Id, load.Name, load.Version, load.Loader, load.Status, load.Error }).ToArray(),
            };
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(report, HostOutput.Json));
        }
        catch (Exception ex)
        {
            path = "";
            try { RuntimeEntryPoint.LogSource?.LogWarning("The crash report was not written: " + ex.Message); }
            catch (Exception) { }
        }
        HostEvents.Emit("crash", new { reason, exception = exception?.GetType().FullName, message = Bound(exception?.Message), report = path });
        HostEvents.Flush(FlushMs);
        HostOutput.Flush(FlushMs);
        return path;
    }

    /// <summary>Ends the process with the exit code, without waiting for the game's own quit.</summary>
    internal static void Terminate(int exitCode) => Environment.Exit(exitCode);

    private static string? Bound(string? text) =>
        text is null || text.Length <= TextLimit ? text : text[..(TextLimit - 1)] + "…";
}
