using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace Dortelio.Loader;

/// <summary>
/// Per-callback timings of the capture session: the part that mods' callbacks pass through. The
/// session itself (Initialize, Tick, counters, output) is in PerformanceCapture.cs.
/// </summary>
internal static partial class PerformanceCapture
{
    private static readonly Dictionary<string, CallbackTiming> CallbackTimings =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Caches built names so the string is composed once per category and method.
    /// </summary>
    private static readonly Dictionary<(string Category, MethodInfo Method), string> CallbackNames = [];
    private const int MaxCallbackNames = 256;
    private static volatile bool _active;
    private static int _captureThread;
    private static int _callbackNamesOmitted;
    private static long _callbackInterval;
    private static double Milliseconds(long ticks) => ticks * (1000.0 / Stopwatch.Frequency);

    internal static CaptureTimingScope MeasureCallback(string name)
    {
        // Calls from other threads are ignored, because CallbackTimings is not synchronized.
        if (!_active || Environment.CurrentManagedThreadId != _captureThread) return default;
        // MaxCallbackNames also caps the name length at 256 characters.
        if (string.IsNullOrEmpty(name) || name.Length > MaxCallbackNames) return default;
        if (!CallbackTimings.TryGetValue(name, out CallbackTiming? timing))
        {
            // At most 256 distinct names are tracked per session. Later new names are only counted
            // as omitted, and that count resets each window.
            if (CallbackTimings.Count >= MaxCallbackNames) { _callbackNamesOmitted++; return default; }
            timing = new CallbackTiming(name);
            CallbackTimings.Add(name, timing);
        }
        return new CaptureTimingScope(timing, _callbackInterval);
    }
    internal static CaptureTimingScope MeasureCallback(Delegate? callback, string category)
    {
        if (!_active || Environment.CurrentManagedThreadId != _captureThread
            || callback == null) return default;
        (string Category, MethodInfo Method) key = (category, callback.Method);
        if (!CallbackNames.TryGetValue(key, out string? name))
        {
            if (CallbackNames.Count >= MaxCallbackNames) { _callbackNamesOmitted++; return default; }
            name = category + "." + key.Method.Module.Assembly.GetName().Name + "." +
                   key.Method.DeclaringType?.FullName + "." + key.Method.Name;
            // Truncation keeps generated names within the length check above. Names that collide
            // after truncation share one timing.
            if (name.Length > MaxCallbackNames) name = name[..MaxCallbackNames];
            CallbackNames.Add(key, name);
        }
        return MeasureCallback(name);
    }
    internal static void EndCallback(CallbackTiming timing, long interval, long started,
        long allocated)
    {
        if (!_active || Environment.CurrentManagedThreadId != _captureThread) return;
        // Clamped at zero so a negative allocation difference is never reported.
        timing.Record(interval, Milliseconds(Stopwatch.GetTimestamp() - started),
            Math.Max(0, GC.GetAllocatedBytesForCurrentThread() - allocated));
    }

    internal sealed class CallbackTiming(string name)
    {
        /// <summary>
        /// -1 never matches an interval number, so the first Record always starts a fresh interval.
        /// </summary>
        internal long Interval { get; private set; } = -1;
        private int _count;
        private int _intervalCount;
        private double _totalMs;
        private double _maxMs;
        private double _intervalMs;
        private double _intervalMaxMs;
        private long _allocated;
        private long _intervalAllocated;
        internal bool HasWindowSamples => _count != 0;
        internal void Record(long interval, double ms, long allocated)
        {
            _count++;
            _totalMs += ms;
            _maxMs = Math.Max(_maxMs, ms);
            _allocated += allocated;
            if (Interval != interval)
            {
                Interval = interval;
                _intervalCount = 0;
                _intervalMs = _intervalMaxMs = 0;
                _intervalAllocated = 0;
            }
            _intervalCount++;
            _intervalMs += ms;
            _intervalMaxMs = Math.Max(_intervalMaxMs, ms);
            _intervalAllocated += allocated;
        }
        internal object TakeInterval() =>
            new { name, calls = _intervalCount, totalMilliseconds = _intervalMs,
                maxMilliseconds = _intervalMaxMs, allocatedBytes = _intervalAllocated };
        internal object TakeWindow()
        {
            object result = new { name, calls = _count, totalMilliseconds = _totalMs,
                maxMilliseconds = _maxMs, allocatedBytes = _allocated };
            _count = 0;
            _totalMs = _maxMs = 0;
            _allocated = 0;
            return result;
        }
    }
}
