/*
 * Schedules ITransformJob values over a TransformAccessArray as native Unity transform jobs,
 * either with fixed per-worker ranges or, in the read-only variants, with work-stealing ranges; a
 * read-only job can also be run directly. All entry points share one Producer<T> registration.
 * When Unity calls the producer, it checks that the managed TransformAccess matches the IL2CPP
 * layout, reads a small descriptor from the additional-data pointer, and picks the range strategy
 * from its flag. It then calls the job with each transform in sorted order together with the
 * matching entry of the user-index array.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine.Jobs;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;

namespace Dortelio.Jobs;

/// <summary>
/// Schedules CLR transform-job values as native Unity jobs, either as
/// fixed ranges or as read-only work-stealing ranges.
/// </summary>
public static class TransformJobs
{
    /// <summary>
    /// Zero until the first successful layout check, then the validated TransformAccess class
    /// pointer.
    /// </summary>
    private static nint _transformClass;
    private static readonly object LayoutGate = new();

    public static NativeJob Schedule<T>(
        in T job,
        in TransformAccessArray transforms,
        NativeJob dependency = null)
        where T : struct, ITransformJob
        => NativeJobScheduler.ScheduleParallelForTransform(
            Producer<T>.Registration,
            in job,
            in transforms,
            dependency);

    public static NativeJob ScheduleReadOnly<T>(
        in T job,
        in TransformAccessArray transforms,
        int batchSize,
        NativeJob dependency = null)
        where T : struct, ITransformJob
    {
        // Read-only scheduling takes a batch size, which must be at least 1.
        if (batchSize < 1)
            throw new ArgumentOutOfRangeException(nameof(batchSize));
        return NativeJobScheduler.ScheduleParallelForTransformReadOnly(
            Producer<T>.Registration,
            in job,
            in transforms,
            batchSize,
            dependency);
    }

    public static void RunReadOnly<T>(in T job, in TransformAccessArray transforms)
        where T : struct, ITransformJob
        => NativeJobScheduler.RunParallelForTransformReadOnly(
            Producer<T>.Registration,
            in job,
            in transforms);

    public static JobHandle ScheduleWithHandle<T>(
        in T job,
        in TransformAccessArray transforms,
        JobHandle dependency = default)
        where T : struct, ITransformJob
        => NativeJobScheduler.ScheduleParallelForTransformWithHandle(
            Producer<T>.Registration,
            in job,
            in transforms,
            dependency);

    public static JobHandle ScheduleReadOnlyWithHandle<T>(
        in T job,
        in TransformAccessArray transforms,
        int batchSize,
        JobHandle dependency = default)
        where T : struct, ITransformJob
    {
        if (batchSize < 1)
            throw new ArgumentOutOfRangeException(nameof(batchSize));
        return NativeJobScheduler.ScheduleParallelForTransformReadOnlyWithHandle(
            Producer<T>.Registration,
            in job,
            in transforms,
            batchSize,
            dependency);
    }

    private static unsafe void RequireTransformLayout()
    {
        // Double-checked pattern: the volatile fast path confirms the cached class still matches
        // the interop store, and the lock guards the one-time full validation.
        var cached = Volatile.Read(in _transformClass);
        if (cached != nint.Zero)
        {
            if (cached != Il2CppClassPointerStore<TransformAccess>.NativeClassPtr)
                throw new NotSupportedException("The transform access native class identity has changed.");
            return;
        }
        lock (LayoutGate)
        {
            cached = _transformClass;
            if (cached != nint.Zero)
            {
                if (cached != Il2CppClassPointerStore<TransformAccess>.NativeClassPtr)
                    throw new NotSupportedException("The transform access native class identity has changed.");
                return;
            }
            // The CLR struct must be 16 bytes with explicit layout, a hierarchy pointer at 0 and
            // an int index at 8; the descriptor read in Execute must also be 16 bytes, a pointer
            // plus an int.
            if (nint.Size != 8 || sizeof(TransformJobData) != 16 ||
                sizeof(TransformAccess) != 16 ||
                !typeof(TransformAccess).IsExplicitLayout ||
                Marshal.OffsetOf<TransformAccess>(nameof(TransformAccess.hierarchy)) != nint.Zero ||
                Marshal.OffsetOf<TransformAccess>(nameof(TransformAccess.index)) != new nint(8))
                throw new NotSupportedException("The CLR transform access layout does not match Unity 2022.2.16 x64.");
            var candidate = Il2CppClassPointerStore<TransformAccess>.NativeClassPtr;
            uint valueSize = 0;
            // The native class must be the one IL2CPP resolves as UnityEngine.Jobs.TransformAccess
            // in the core module, a value type without managed references whose value size equals
            // the managed size, whose other reported value is 8, and whose array elements are 16
            // bytes.
            if (candidate == nint.Zero ||
                candidate != IL2CPP.GetIl2CppClass(
                    "UnityEngine.CoreModule.dll",
                    "UnityEngine.Jobs",
                    nameof(TransformAccess)) ||
                !IL2CPP.il2cpp_class_is_valuetype(candidate) ||
                IL2CPP.il2cpp_class_has_references(candidate) ||
                IL2CPP.il2cpp_class_value_size(candidate, ref valueSize) != sizeof(TransformAccess) ||
                valueSize != 8 || IL2CPP.il2cpp_class_array_element_size(candidate) != 16)
                throw new NotSupportedException("The native transform access layout does not match the job producer.");
            // Native offsets are compared 16 bytes past the managed ones: hierarchy at 0 becomes
            // 16 and index at 8 becomes 24.
            RequireField(candidate, nameof(TransformAccess.hierarchy), 16,
                Il2CppClassPointerStore<nint>.NativeClassPtr);
            RequireField(candidate, nameof(TransformAccess.index), 24,
                Il2CppClassPointerStore<int>.NativeClassPtr);
            // Stored only after all checks passed, so a failure leaves the field zero and is
            // repeated on the next call.
            Volatile.Write(ref _transformClass, candidate);
        }
    }

    /// <summary>
    /// Requires the named native field to exist at boxedOffset and to have exactly the class
    /// fieldType.
    /// </summary>
    private static void RequireField(
        nint type,
        string name,
        uint boxedOffset,
        nint fieldType)
    {
        var info = IL2CPP.il2cpp_class_get_field_from_name(type, name);
        if (info == nint.Zero ||
            IL2CPP.il2cpp_field_get_offset(info) != boxedOffset ||
            IL2CPP.il2cpp_class_from_type(IL2CPP.il2cpp_field_get_type(info)) != fieldType)
            throw new NotSupportedException(
                "The native transform access field is incompatible: " + name);
    }

    private static class Producer<T>
        where T : struct, ITransformJob
    {
        private static NativeJobRegistration _registration;

        /// <summary>
        /// Same lazy pattern as in ParticleJobs: CompareExchange fills the slot only when it is
        /// empty, so a stored registration is never replaced.
        /// </summary>
        internal static NativeJobRegistration Registration
        {
            get
            {
                var registration = Volatile.Read(in _registration);
                if (registration is not null) return registration;
                registration = NativeJobRegistration.GetOrCreate(Callback);
                Interlocked.CompareExchange(ref _registration, registration, null);
                return registration;
            }
        }

        private static unsafe void Execute(
            ref T job,
            // Unity's Producer.Execute transform variant provides this record,
            // not the native TransformAccessArray pointer directly.
            nint additionalData,
            nint bufferRangePatchData,
            ref JobRanges ranges,
            int jobIndex)
        {
            // Runs on every callback, but after the first success it is only a pointer comparison.
            RequireTransformLayout();
            if (additionalData == nint.Zero)
                throw new InvalidOperationException("Unity supplied no transform job data.");
            // Copies the descriptor; it must name a non-null TransformAccessArray and carry a flag
            // of exactly 0 or 1, and any other value throws.
            var data = *(TransformJobData*)additionalData;
            if (data.TransformAccessArray == nint.Zero ||
                data.IsReadOnly is not (0 or 1))
                throw new InvalidOperationException("Unity supplied an invalid transform job descriptor.");
            // Both arrays are indexed by the same position i, and the job receives userIndices[i]
            // together with transforms[i].
            var userIndices = (int*)TransformAccessArray.GetSortedToUserIndex(data.TransformAccessArray);
            var transforms = (TransformAccess*)TransformAccessArray.GetSortedTransformAccess(
                data.TransformAccessArray);
            // Flag 1 drains work-stealing ranges until none remain; flag 0 processes only the
            // single fixed range GetJobRange assigns to jobIndex.
            if (data.IsReadOnly == 1)
            {
                while (JobsUtility.GetWorkStealingRange(
                           ref ranges,
                           jobIndex,
                           out var begin,
                           out var end))
                    ExecuteRange(ref job, userIndices, transforms, begin, end);
            }
            else
            {
                int begin = 0, end = 0;
                JobsUtility.GetJobRange(ref ranges, jobIndex, ref begin, ref end);
                ExecuteRange(ref job, userIndices, transforms, begin, end);
            }
        }

        private static unsafe void ExecuteRange(
            ref T job,
            int* userIndices,
            TransformAccess* transforms,
            int begin,
            int end)
        {
            // An empty range is allowed even with null arrays; a non-empty one needs both
            // pointers, and a negative begin or an end before begin throws.
            if (begin < 0 || end < begin ||
                (begin != end && (userIndices == null || transforms == null)))
                throw new InvalidOperationException("Unity supplied an invalid transform work range.");
            for (var i = begin; i < end; i++)
                job.Execute(userIndices[i], transforms[i]);
        }

        private static readonly ExecuteJobFunction Callback = Execute;

        private delegate void ExecuteJobFunction(
            ref T job,
            nint additionalData,
            nint bufferRangePatchData,
            ref JobRanges ranges,
            int jobIndex);
    }

    /// <summary>
    /// Descriptor read from the additional-data pointer: a native TransformAccessArray pointer
    /// followed by an int flag that selects work-stealing (1) or fixed ranges (0); its 16-byte size
    /// is checked in RequireTransformLayout.
    /// </summary>
    private struct TransformJobData
    {
        internal nint TransformAccessArray;
        internal int IsReadOnly;
    }
}
