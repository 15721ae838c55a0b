// Stand-in for UnityEngine.CoreModule (Unity.Profiling.LowLevel.Unsafe.ProfilerRecorderHandle): a counter the profiler offers; the host registers them and feeds their samples.
namespace Unity.Profiling.LowLevel.Unsafe;

public partial struct ProfilerRecorderHandle
{
    internal sealed class Counter
    {
        public required ProfilerRecorderDescription Description { get; init; }
        public readonly List<long> Samples = new();
    }

    private static readonly List<Counter> Counters = new();

    internal ulong handle;

    public bool Valid => handle != 0;

    internal Counter? Data
    {
        get
        {
            lock (Counters) return handle > 0 && (int)handle <= Counters.Count ? Counters[(int)handle - 1] : null;
        }
    }

    /// <summary>Offers a counter (the host's stand-in for the engine's built-in counters).</summary>
    public static ProfilerRecorderHandle Register(string name, ProfilerCategory category, ProfilerMarkerDataType dataType, ProfilerMarkerDataUnit unit)
    {
        lock (Counters)
        {
            Counters.Add(new Counter { Description = new ProfilerRecorderDescription { Name = name, Category = category, DataType = dataType, UnitType = unit } });
            return new ProfilerRecorderHandle { handle = (ulong)Counters.Count };
        }
    }

    /// <summary>Adds a frame's value to a counter; recorders of it see it.</summary>
    public static void Sample(ProfilerRecorderHandle counter, long value)
    {
        if (counter.Data is { } data)
        {
            lock (data.Samples) data.Samples.Add(value);
        }
    }

    public static void GetAvailable(Il2CppSystem.Collections.Generic.List<ProfilerRecorderHandle> outRecorderHandleList)
    {
        outRecorderHandleList.Clear();
        lock (Counters)
        {
            for (var i = 1; i <= Counters.Count; i++) outRecorderHandleList.Add(new ProfilerRecorderHandle { handle = (ulong)i });
        }
    }

    public static ProfilerRecorderDescription GetDescription(ProfilerRecorderHandle handle) =>
        handle.Data?.Description ?? throw new ArgumentException("Recorder handle is not valid.", nameof(handle));
}
