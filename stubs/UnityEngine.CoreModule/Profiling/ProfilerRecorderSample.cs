// Stand-in for UnityEngine.CoreModule (Unity.Profiling.ProfilerRecorderSample): one recorded sample.
using System.Runtime.InteropServices;

namespace Unity.Profiling;

[StructLayout(LayoutKind.Sequential)]
public partial struct ProfilerRecorderSample
{
    public long value;
    public long count;
    private long refValue;

    public ProfilerRecorderSample(long value, long count)
    {
        this.value = value;
        this.count = count;
        refValue = 0;
    }

    public long Value => value;

    public long Count => count;
}
