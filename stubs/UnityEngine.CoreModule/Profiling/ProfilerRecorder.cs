// Stand-in for UnityEngine.CoreModule (Unity.Profiling.ProfilerRecorder): records a counter's samples (those the host feeds).
using Unity.Profiling.LowLevel.Unsafe;

namespace Unity.Profiling;

public partial struct ProfilerRecorder : IDisposable
{
    private ProfilerRecorderHandle _handle;
    private int _capacity;
    private ProfilerRecorderOptions _options;
    private int _read;
    private bool _running;

    public ProfilerRecorder(ProfilerRecorderHandle statHandle, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
    {
        _handle = statHandle;
        _capacity = Math.Max(1, capacity);
        _options = options;
        _read = statHandle.Data?.Samples.Count ?? 0;
        _running = (options & ProfilerRecorderOptions.StartImmediately) != 0;
    }

    public ulong handle => _handle.handle;

    public bool Valid => _handle.Valid;

    public bool IsRunning => _running;

    public int Capacity => _capacity;

    public int Count
    {
        get
        {
            var data = _handle.Data;
            if (data == null) return 0;
            lock (data.Samples) return Math.Min(_capacity, data.Samples.Count - _read);
        }
    }

    /// <summary>True when more samples arrived than the capacity holds since the last reset.</summary>
    public bool WrappedAround
    {
        get
        {
            var data = _handle.Data;
            if (data == null) return false;
            lock (data.Samples) return data.Samples.Count - _read > _capacity;
        }
    }

    public long LastValue
    {
        get
        {
            var data = _handle.Data;
            if (data == null) return 0;
            lock (data.Samples) return data.Samples.Count > _read ? data.Samples[^1] : 0;
        }
    }

    public long CurrentValue => LastValue;

    /// <summary>
    /// Start and Stop only set a flag here, and samples still reach the recorder when it is
    /// stopped; Unity records only while running.
    /// </summary>
    public void Start() => _running = true;

    public void Stop() => _running = false;

    public void Reset()
    {
        var data = _handle.Data;
        if (data == null) return;
        lock (data.Samples) _read = data.Samples.Count;
    }

    /// <summary>Copies the newest samples (up to destSize) and, when asked, forgets them.</summary>
    public unsafe int CopyTo(ProfilerRecorderSample* dest, int destSize, bool reset = false)
    {
        var data = _handle.Data;
        if (data == null || dest == null) return 0;
        lock (data.Samples)
        {
            var available = data.Samples.Count - _read;
            var take = Math.Min(Math.Min(available, _capacity), destSize);
            var start = data.Samples.Count - take;
            for (var i = 0; i < take; i++) dest[i] = new ProfilerRecorderSample(data.Samples[start + i], 1);
            if (reset) _read = data.Samples.Count;
            return take;
        }
    }

    public void Dispose()
    {
        _running = false;
        _handle = default;
    }
}
