/*
 * Maps three particle job interfaces onto Unity's native particle-system job scheduling:
 * single-call jobs, per-index parallel jobs and per-batch parallel jobs, each with a
 * NativeJob-returning and a JobHandle-returning schedule method. Every schedule method validates
 * its arguments and passes a per-T registration, built lazily from a static callback, to
 * NativeJobScheduler. When Unity runs the job, the matching producer's Execute reads the particle
 * record through ParticleJobData.Read, which performs the layout check, and then calls the job's
 * Execute once, per index, or per batch over the work-stealing ranges.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.ParticleSystemJobs;

namespace Dortelio.Jobs;

/// <summary>
/// Schedules CLR particle-job values as native Unity particle-system jobs.
/// </summary>
public static class ParticleJobs
{
    public static NativeJob Schedule<T>(
        in T job,
        ParticleSystem system,
        NativeJob dependency = null)
        where T : struct, IParticleJob
    {
        ArgumentNullException.ThrowIfNull(system);
        return NativeJobScheduler.ScheduleParticleSystem(
            SingleProducer<T>.Registration,
            in job,
            system,
            dependency);
    }

    public static NativeJob ScheduleParallelFor<T>(
        in T job,
        ParticleSystem system,
        int batchSize,
        NativeJob dependency = null)
        where T : struct, IParticleParallelForJob
    {
        // The parallel variants also require a batch size of at least 1; zero or a negative value
        // throws before anything is scheduled.
        RequireParallelArguments(system, batchSize);
        return NativeJobScheduler.ScheduleParticleSystemParallelFor(
            IndexedProducer<T>.Registration,
            in job,
            system,
            batchSize,
            dependency);
    }

    public static NativeJob ScheduleBatch<T>(
        in T job,
        ParticleSystem system,
        int batchSize,
        NativeJob dependency = null)
        where T : struct, IParticleParallelForBatchJob
    {
        RequireParallelArguments(system, batchSize);
        return NativeJobScheduler.ScheduleParticleSystemParallelFor(
            BatchProducer<T>.Registration,
            in job,
            system,
            batchSize,
            dependency);
    }

    public static JobHandle ScheduleWithHandle<T>(
        in T job,
        ParticleSystem system,
        JobHandle dependency = default)
        where T : struct, IParticleJob
    {
        ArgumentNullException.ThrowIfNull(system);
        return NativeJobScheduler.ScheduleParticleSystemWithHandle(
            SingleProducer<T>.Registration,
            in job,
            system,
            dependency);
    }

    public static JobHandle ScheduleParallelForWithHandle<T>(
        in T job,
        ParticleSystem system,
        int batchSize,
        JobHandle dependency = default)
        where T : struct, IParticleParallelForJob
    {
        RequireParallelArguments(system, batchSize);
        return NativeJobScheduler.ScheduleParticleSystemParallelForWithHandle(
            IndexedProducer<T>.Registration,
            in job,
            system,
            batchSize,
            dependency);
    }

    public static JobHandle ScheduleBatchWithHandle<T>(
        in T job,
        ParticleSystem system,
        int batchSize,
        JobHandle dependency = default)
        where T : struct, IParticleParallelForBatchJob
    {
        RequireParallelArguments(system, batchSize);
        return NativeJobScheduler.ScheduleParticleSystemParallelForWithHandle(
            BatchProducer<T>.Registration,
            in job,
            system,
            batchSize,
            dependency);
    }

    private static void RequireParallelArguments(ParticleSystem system, int batchSize)
    {
        ArgumentNullException.ThrowIfNull(system);
        if (batchSize < 1)
            throw new ArgumentOutOfRangeException(nameof(batchSize));
    }

    /// <summary>
    /// Lazily fills a per-producer slot: a non-null volatile read returns the cached registration,
    /// otherwise one is obtained from NativeJobRegistration.GetOrCreate and published with
    /// CompareExchange, which writes only into an empty slot, so a stored registration is never
    /// replaced.
    /// </summary>
    private static NativeJobRegistration GetRegistration(
        ref NativeJobRegistration slot,
        Delegate callback)
    {
        var registration = Volatile.Read(in slot);
        if (registration is not null) return registration;
        registration = NativeJobRegistration.GetOrCreate(callback);
        Interlocked.CompareExchange(ref slot, registration, null);
        return registration;
    }

    /// <summary>
    /// Every range Unity hands back must lie inside [0, count): with 100 particles, [96, 100)
    /// passes, while [96, 104) or a begin greater than end throws before any job code runs.
    /// </summary>
    private static void RequireRange(int count, int begin, int end)
    {
        if (begin < 0 || end < begin || end > count)
            throw new InvalidOperationException(
                "Unity supplied an invalid particle work range.");
    }

    /// <summary>
    /// Producer for IParticleJob: one Execute call per job over the whole particle record, with no
    /// range handling.
    /// </summary>
    private static class SingleProducer<T>
        where T : struct, IParticleJob
    {
        private static NativeJobRegistration _registration;

        internal static NativeJobRegistration Registration =>
            GetRegistration(ref _registration, Callback);

        private static void Execute(
            ref T job,
            nint additionalData,
            nint bufferRangePatchData,
            ref JobRanges ranges,
            int jobIndex)
        {
            var data = ParticleJobData.Read(additionalData);
            job.Execute(in data);
        }
        /// <summary>
        /// Held in a static readonly field, so every registration request for this T passes the
        /// same delegate instance.
        /// </summary>
        private static readonly ExecuteJobFunction<T> Callback = Execute;
    }

    private static class IndexedProducer<T>
        where T : struct, IParticleParallelForJob
    {
        private static NativeJobRegistration _registration;

        internal static NativeJobRegistration Registration =>
            GetRegistration(ref _registration, Callback);

        private static void Execute(
            ref T job,
            nint additionalData,
            nint bufferRangePatchData,
            ref JobRanges ranges,
            int jobIndex)
        {
            var data = ParticleJobData.Read(additionalData);
            // Keeps claiming work-stealing ranges for this worker until none remain, calling the
            // job once for each particle index in each range.
            while (JobsUtility.GetWorkStealingRange(
                       ref ranges,
                       jobIndex,
                       out var begin,
                       out var end))
            {
                // Checked against Count before indexing, so job code only sees indices inside the
                // record's declared particle count.
                RequireRange(data.Count, begin, end);
                for (var i = begin; i < end; i++)
                    job.Execute(in data, i);
            }
        }
        private static readonly ExecuteJobFunction<T> Callback = Execute;
    }

    private static class BatchProducer<T>
        where T : struct, IParticleParallelForBatchJob
    {
        private static NativeJobRegistration _registration;

        internal static NativeJobRegistration Registration =>
            GetRegistration(ref _registration, Callback);

        private static void Execute(
            ref T job,
            nint additionalData,
            nint bufferRangePatchData,
            ref JobRanges ranges,
            int jobIndex)
        {
            var data = ParticleJobData.Read(additionalData);
            while (JobsUtility.GetWorkStealingRange(
                       ref ranges,
                       jobIndex,
                       out var begin,
                       out var end))
            {
                RequireRange(data.Count, begin, end);
                // Each claimed range becomes one call with a start index and a length: a range
                // [32, 64) calls Execute(data, 32, 32).
                job.Execute(in data, begin, end - begin);
            }
        }
        private static readonly ExecuteJobFunction<T> Callback = Execute;
    }

    /// <summary>
    /// Signature of the callback registered with NativeJobRegistration: the job by reference, the
    /// additional-data pointer that ParticleJobData.Read interprets, and the ranges and worker
    /// index used for work stealing.
    /// </summary>
    private delegate void ExecuteJobFunction<T>(
        ref T job,
        nint additionalData,
        nint bufferRangePatchData,
        ref JobRanges ranges,
        int jobIndex)
        where T : struct;
}
