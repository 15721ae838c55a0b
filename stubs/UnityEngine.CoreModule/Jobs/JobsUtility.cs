// Stand-in for UnityEngine.CoreModule (Unity.Jobs.LowLevel.Unsafe.JobsUtility): job ranges handed to job workers.
namespace Unity.Jobs.LowLevel.Unsafe;

public static partial class JobsUtility
{
    public const int MaxJobThreadCount = 128;

    public static int JobWorkerCount { get; set; } = Math.Max(1, Environment.ProcessorCount - 1);

    public static bool IsExecutingJob { get; set; }

    /// <summary>The next batch of indices: BatchSize at a time until TotalIterationCount is reached.</summary>
    public static bool GetWorkStealingRange(ref JobRanges ranges, int jobIndex, out int beginIndex, out int endIndex)
    {
        var batch = Math.Max(1, ranges.BatchSize);
        var begin = Interlocked.Add(ref ranges.Next, batch) - batch;
        if (begin >= ranges.TotalIterationCount)
        {
            beginIndex = endIndex = ranges.TotalIterationCount;
            return false;
        }

        beginIndex = begin;
        endIndex = Math.Min(begin + batch, ranges.TotalIterationCount);
        return true;
    }

    /// <summary>The fixed share of one job: the whole range split evenly over NumJobs.</summary>
    public static void GetJobRange(ref JobRanges ranges, int jobIndex, ref int beginIndex, ref int endIndex)
    {
        var jobs = Math.Max(1, ranges.NumJobs);
        var per = (ranges.TotalIterationCount + jobs - 1) / jobs;
        beginIndex = Math.Min(jobIndex * per, ranges.TotalIterationCount);
        endIndex = Math.Min(beginIndex + per, ranges.TotalIterationCount);
    }
}
