// Stand-in for Il2CppInterop.Runtime fork (Il2CppInterop.Runtime.Injection.NativeJobScheduler): only the members Dortelio calls.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>
/// Runs registered job callbacks. The stand-in has no worker threads: a job runs on the scheduling
/// thread once its dependency is complete, as one job over the whole range, and the handle given back is
/// a completed one. A callback takes (ref payload, additional data, patch data, ref ranges, job index);
/// the ranges record gets BatchSize, NumJobs, TotalIterationCount and StartEndIndex (one begin/end pair).
/// Transform and particle jobs get the engine's record as additional data (see ExecuteTransforms and
/// ExecuteParticles); the others get none.
/// </summary>
public static unsafe partial class NativeJobScheduler
{
    public static void Run<T>(NativeJobRegistration registration, in T payload) where T : struct =>
        Execute(registration, in payload, 1, 1, IntPtr.Zero);

    public static void RunParallelFor<T>(NativeJobRegistration registration, in T payload, int length) where T : struct =>
        Execute(registration, in payload, length, Math.Max(length, 1), IntPtr.Zero);

    public static void RunParallelForTransformReadOnly<T, TTransforms>(NativeJobRegistration registration, in T payload,
        in TTransforms transforms) where T : struct where TTransforms : struct =>
        ExecuteTransforms(registration, in payload, in transforms, Math.Max(LengthOf(transforms), 1), true);

    public static THandle ScheduleWithHandle<T, THandle>(NativeJobRegistration registration, in T payload, THandle dependency)
        where T : struct where THandle : struct
    {
        Complete(dependency);
        Execute(registration, in payload, 1, 1, IntPtr.Zero);
        return default;
    }

    public static THandle ScheduleForWithHandle<T, THandle>(NativeJobRegistration registration, in T payload, int length,
        THandle dependency) where T : struct where THandle : struct
    {
        Complete(dependency);
        Execute(registration, in payload, length, Math.Max(length, 1), IntPtr.Zero);
        return default;
    }

    public static THandle ScheduleParallelForWithHandle<T, THandle>(NativeJobRegistration registration, in T payload, int length,
        int batchSize, THandle dependency) where T : struct where THandle : struct
    {
        Complete(dependency);
        Execute(registration, in payload, length, batchSize, IntPtr.Zero);
        return default;
    }

    public static THandle ScheduleParallelForTransformWithHandle<T, TTransforms, THandle>(NativeJobRegistration registration,
        in T payload, in TTransforms transforms, THandle dependency)
        where T : struct where TTransforms : struct where THandle : struct
    {
        Complete(dependency);
        ExecuteTransforms(registration, in payload, in transforms, Math.Max(LengthOf(transforms), 1), false);
        return default;
    }

    public static THandle ScheduleParallelForTransformReadOnlyWithHandle<T, TTransforms, THandle>(NativeJobRegistration registration,
        in T payload, in TTransforms transforms, int batchSize, THandle dependency)
        where T : struct where TTransforms : struct where THandle : struct
    {
        Complete(dependency);
        ExecuteTransforms(registration, in payload, in transforms, batchSize, true);
        return default;
    }

    public static NativeJob ScheduleParallelForTransform<T, TTransforms>(NativeJobRegistration registration, in T payload,
        in TTransforms transforms, NativeJob? dependency = null) where T : struct where TTransforms : struct
    {
        dependency?.Complete();
        ExecuteTransforms(registration, in payload, in transforms, Math.Max(LengthOf(transforms), 1), false);
        return new NativeJob(dependency);
    }

    public static NativeJob ScheduleParallelForTransformReadOnly<T, TTransforms>(NativeJobRegistration registration, in T payload,
        in TTransforms transforms, int batchSize, NativeJob? dependency = null) where T : struct where TTransforms : struct
    {
        dependency?.Complete();
        ExecuteTransforms(registration, in payload, in transforms, batchSize, true);
        return new NativeJob(dependency);
    }

    public static NativeJob ScheduleParticleSystem<T>(NativeJobRegistration registration, in T payload, Il2CppObjectBase system,
        NativeJob? dependency = null) where T : struct
    {
        dependency?.Complete();
        ExecuteParticles(registration, in payload, system, 1, 1);
        return new NativeJob(dependency);
    }

    public static NativeJob ScheduleParticleSystemParallelFor<T>(NativeJobRegistration registration, in T payload,
        Il2CppObjectBase system, int batchSize, NativeJob? dependency = null) where T : struct
    {
        dependency?.Complete();
        ExecuteParticles(registration, in payload, system, ParticleCount(system), batchSize);
        return new NativeJob(dependency);
    }

    public static THandle ScheduleParticleSystemWithHandle<T, THandle>(NativeJobRegistration registration, in T payload,
        Il2CppObjectBase system, THandle dependency) where T : struct where THandle : struct
    {
        Complete(dependency);
        ExecuteParticles(registration, in payload, system, 1, 1);
        return default;
    }

    public static THandle ScheduleParticleSystemParallelForWithHandle<T, THandle>(NativeJobRegistration registration, in T payload,
        Il2CppObjectBase system, int batchSize, THandle dependency) where T : struct where THandle : struct
    {
        Complete(dependency);
        ExecuteParticles(registration, in payload, system, ParticleCount(system), batchSize);
        return default;
    }

    /// <summary>
    /// Hands a transform job the record its producer reads: the TransformAccessArray's native pointer and
    /// an int read-only flag (1 for the read-only variants, else 0), 16 bytes with padding.
    /// </summary>
    private static void ExecuteTransforms<T, TTransforms>(NativeJobRegistration registration, in T payload,
        in TTransforms transforms, int batchSize, bool readOnly) where T : struct where TTransforms : struct
    {
        var record = (byte*)NativeMemory.AllocZeroed(16);
        try
        {
            *(IntPtr*)record = typeof(TTransforms).GetProperty("Pointer")?.GetValue(transforms) is IntPtr pointer ? pointer : IntPtr.Zero;
            *(int*)(record + 8) = readOnly ? 1 : 0;
            Execute(registration, in payload, LengthOf(transforms), batchSize, (IntPtr)record);
        }
        finally
        {
            NativeMemory.Free(record);
        }
    }

    /// <summary>
    /// Hands a particle job a pointer to a NativeParticleData record (256 bytes: the particle count, then
    /// 31 column pointers from offset 8), each column holding particleCount zeroed 4-byte elements.
    /// </summary>
    private static void ExecuteParticles<T>(NativeJobRegistration registration, in T payload, Il2CppObjectBase system,
        int length, int batchSize) where T : struct
    {
        ArgumentNullException.ThrowIfNull(system);
        var count = ParticleCount(system);
        var record = (byte*)NativeMemory.AllocZeroed(256);
        try
        {
            *(int*)record = count;
            for (var offset = 8; offset < 256; offset += 8)
                *(IntPtr*)(record + offset) = (IntPtr)NativeMemory.AllocZeroed((nuint)Math.Max(count, 1), 4);
            Execute(registration, in payload, length, batchSize, (IntPtr)record);
        }
        finally
        {
            for (var offset = 8; offset < 256; offset += 8)
                NativeMemory.Free(*(void**)(record + offset));
            NativeMemory.Free(record);
        }
    }

    /// <summary>Runs the callback once over [0, length) on this thread; a failing callback fails the schedule.</summary>
    private static void Execute<T>(NativeJobRegistration registration, in T payload, int length, int batchSize, IntPtr additionalData)
        where T : struct
    {
        ArgumentNullException.ThrowIfNull(registration);
        if (length < 0 || batchSize < 1)
            throw new ArgumentOutOfRangeException(length < 0 ? nameof(length) : nameof(batchSize));
        var parameters = registration.Execute.Method.GetParameters();
        if (parameters.Length != 5 || !parameters[3].ParameterType.IsByRef)
            throw new NativeJobSchedulingException("The job callback does not take (ref payload, data, patch, ref ranges, index).");
        var startEnd = (int*)NativeMemory.Alloc(2 * sizeof(int));
        try
        {
            startEnd[0] = 0;
            startEnd[1] = length;
            var ranges = Activator.CreateInstance(parameters[3].ParameterType.GetElementType()!)!;
            SetField(ranges, "BatchSize", batchSize);
            SetField(ranges, "NumJobs", 1);
            SetField(ranges, "TotalIterationCount", length);
            SetField(ranges, "StartEndIndex", (IntPtr)startEnd);
            object?[] arguments = [payload, additionalData, IntPtr.Zero, ranges, 0];
            try
            {
                registration.Execute.DynamicInvoke(arguments);
            }
            catch (TargetInvocationException exception) when (exception.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
            }
            Unsafe.AsRef(in payload) = (T)arguments[0]!;
        }
        finally
        {
            NativeMemory.Free(startEnd);
        }
    }

    private static void SetField(object target, string name, object value)
    {
        var field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (field != null && field.FieldType == value.GetType())
            field.SetValue(target, value);
    }

    /// <summary>Completes an engine job handle (any struct with a Complete method) before a dependent job runs.</summary>
    private static void Complete<THandle>(THandle dependency) where THandle : struct =>
        typeof(THandle).GetMethod("Complete", BindingFlags.Instance | BindingFlags.Public, Type.EmptyTypes)?.Invoke(dependency, null);

    private static int LengthOf<TTransforms>(in TTransforms transforms) where TTransforms : struct =>
        typeof(TTransforms).GetProperty("length")?.GetValue(transforms) is int length ? length : 0;

    private static int ParticleCount(Il2CppObjectBase system) =>
        system.GetType().GetProperty("particleCount")?.GetValue(system) is int count ? count : 0;
}
