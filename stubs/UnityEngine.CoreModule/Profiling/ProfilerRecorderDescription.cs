// Stand-in for UnityEngine.CoreModule (Unity.Profiling.LowLevel.Unsafe.ProfilerRecorderDescription): what a counter measures.
namespace Unity.Profiling.LowLevel.Unsafe;

public partial struct ProfilerRecorderDescription
{
    public ProfilerCategory Category { get; set; }

    public MarkerFlags Flags { get; set; }

    public ProfilerMarkerDataType DataType { get; set; }

    public ProfilerMarkerDataUnit UnitType { get; set; }

    public string Name { get; set; }
}
