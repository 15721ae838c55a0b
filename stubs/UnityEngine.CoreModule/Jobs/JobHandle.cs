// Stand-in for UnityEngine.CoreModule (Unity.Jobs.JobHandle): a scheduled job; the stand-in runs jobs at once, so every handle is complete.
namespace Unity.Jobs;

public partial struct JobHandle
{
    internal ulong jobGroup;
    internal int version;

    public bool IsCompleted => true;

    public void Complete()
    {
    }

    public static void ScheduleBatchedJobs()
    {
    }

    public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1) => default;

    public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1, JobHandle job2) => default;

    public static bool CheckFenceIsDependencyOrDidSyncFence(JobHandle jobHandle, JobHandle dependsOn) => true;
}
