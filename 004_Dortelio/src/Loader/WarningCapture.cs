using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Dortelio.Loader;

/// <summary>
/// Turns the Unity log's warnings, errors and exceptions into loader warnings: each distinct first
/// line once, at most 32 of them, until Stop. The callback gets them on the thread that logged.
/// </summary>
internal static class WarningCapture
{
    private const int Limit = 32;
    private const int LineLimit = 512;

    private static readonly object Sync = new();
    private static readonly HashSet<string> Seen = new(StringComparer.Ordinal);
    private static Action<string>? _warn;
    private static int _mainThread;
    private static long _suppressed;

    /// <summary>Warnings past the limit, or repeats, that were not passed on.</summary>
    internal static long Suppressed => Interlocked.Read(ref _suppressed);

    internal static void Initialize(Action<string> warn)
    {
        lock (Sync)
        {
            _warn = warn;
        }
    }

    internal static void MarkMainThread() => Volatile.Write(ref _mainThread, Environment.CurrentManagedThreadId);

    internal static void Record(string message, string stackTrace, LogType type)
    {
        if (type == LogType.Log || string.IsNullOrWhiteSpace(message)) return;
        string line = message.Trim();
        int end = line.IndexOfAny(['\r', '\n']);
        if (end >= 0) line = line[..end];
        if (line.Length > LineLimit) line = line[..(LineLimit - 1)] + "…";
        Action<string>? warn;
        lock (Sync)
        {
            warn = _warn;
            if (warn is null || Seen.Count >= Limit || !Seen.Add(type + ":" + line))
            {
                Interlocked.Increment(ref _suppressed);
                return;
            }
        }
        int main = Volatile.Read(ref _mainThread);
        string thread = main != 0 && main != Environment.CurrentManagedThreadId ? " (off the main thread)" : "";
        warn("Unity " + type.ToString().ToLowerInvariant() + thread + ": " + line);
    }

    /// <summary>Nothing is passed on after this; the reason is for the caller's trace.</summary>
    internal static void Stop(string reason)
    {
        lock (Sync) _warn = null;
    }
}
