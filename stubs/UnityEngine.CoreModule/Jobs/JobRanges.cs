// Stand-in for UnityEngine.CoreModule (Unity.Jobs.LowLevel.Unsafe.JobRanges): how a parallel job's indices are split.
namespace Unity.Jobs.LowLevel.Unsafe;

public partial struct JobRanges
{
    internal int BatchSize;
    internal int NumJobs;
    public int TotalIterationCount;
    internal int NumPhases;
    internal IntPtr StartEndIndex;
    internal IntPtr PhaseData;

    /// <summary>The next unclaimed index, for work stealing.</summary>
    internal int Next;
}
