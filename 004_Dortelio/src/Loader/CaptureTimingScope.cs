/*
 * Times one callback: construction reads the thread's allocated-byte count and a stopwatch
 * timestamp, and Dispose passes both, with the interval, to PerformanceCapture.EndCallback, doing
 * nothing when no timing was supplied.
 */
using System;
using System.Diagnostics;

namespace Dortelio.Loader;

public readonly struct CaptureTimingScope : IDisposable
{
    private readonly PerformanceCapture.CallbackTiming? _timing;
    private readonly long _started;
    private readonly long _allocated;
    private readonly long _interval;

    internal CaptureTimingScope(PerformanceCapture.CallbackTiming? timing, long interval)
    {
        _timing = timing;
        _interval = interval;
        _allocated = GC.GetAllocatedBytesForCurrentThread();
        _started = Stopwatch.GetTimestamp();
    }

    public void Dispose()
    {
        if (_timing is not null) PerformanceCapture.EndCallback(_timing, _interval, _started, _allocated);
    }
}
