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
/// </summary>
public static unsafe partial class NativeJobScheduler
{
    public static void Run<T>(NativeJobRegistration registration, in T payload) where T : struct =>
        Execute(registration, in payload, 1, 1, IntPtr.Zero);

    public static void RunParallelFor<T>(NativeJobRegistration registration, in T payload, int length) where T : struct =>
        Execute(registration, in payload, length, Math.Max(length, 1), IntPtr.Zero);

    public static void RunParallelForTransformReadOnly<T, TTransforms>(NativeJobRegistration registration, in T payload,
        in TTransforms transforms) where T : struct where TTransforms : struct =>
        Execute(registration, in payload, LengthOf(transforms), Math.Max(LengthOf(transforms), 1), IntPtr.Zero);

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
        Execute(registration, in payload, LengthOf(transforms), Math.Max(LengthOf(transforms), 1), IntPtr.Zero);
        return default;
    }

    public static THandle ScheduleParallelForTransformReadOnlyWithHandle<T, TTransforms, THandle>(NativeJobRegistration registration,
        in T payload, in TTransforms transforms, int batchSize, THandle dependency)
        where T : struct where TTransforms : struct where THandle : struct
    {
        Complete(dependency);
        Execute(registration, in payload, LengthOf(transforms), batchSize, IntPtr.Zero);
        return default;
    }

    public static NativeJob ScheduleParallelForTransform<T, TTransforms>(NativeJobRegistration registration, in T payload,
        in TTransforms transforms, NativeJob? dependency = null) where T : struct where TTransforms : struct
    {
        dependency?.Complete();
        Execute(registration, in payload, LengthOf(transforms), Math.Max(LengthOf(transforms), 1), IntPtr.Zero);
        return new NativeJob(dependency);
    }

    public static NativeJob ScheduleParallelForTransformReadOnly<T, TTransforms>(NativeJobRegistration registration, in T payload,
        in TTransforms transforms, int batchSize, NativeJob? dependency = null) where T : struct where TTransforms : struct
    {
        dependency?.Complete();
        Execute(registration, in payload, LengthOf(transforms), batchSize, IntPtr.Zero);
        return new NativeJob(dependency);
    }

    public static NativeJob ScheduleParticleSystem<T>(NativeJobRegistration registration, in T payload, Il2CppObjectBase system,
        NativeJob? dependency = null) where T : struct
    {
        dependency?.Complete();
        Execute(registration, in payload, 1, 1, Il2CppObjectBaseToPtr(system));
        return new NativeJob(dependency);
    }

    public static NativeJob ScheduleParticleSystemParallelFor<T>(NativeJobRegistration registration, in T payload,
        Il2CppObjectBase system, int batchSize, NativeJob? dependency = null) where T : struct
    {
        dependency?.Complete();
        Execute(registration, in payload, ParticleCount(system), batchSize, Il2CppObjectBaseToPtr(system));
        return new NativeJob(dependency);
    }

    public static THandle ScheduleParticleSystemWithHandle<T, THandle>(NativeJobRegistration registration, in T payload,
        Il2CppObjectBase system, THandle dependency) where T : struct where THandle : struct
    {
        Complete(dependency);
        Execute(registration, in payload, 1, 1, Il2CppObjectBaseToPtr(system));
        return default;
    }

    public static THandle ScheduleParticleSystemParallelForWithHandle<T, THandle>(NativeJobRegistration registration, in T payload,
        Il2CppObjectBase system, int batchSize, THandle dependency) where T : struct where THandle : struct
    {
        Complete(dependency);
        Execute(registration, in payload, ParticleCount(system), batchSize, Il2CppObjectBaseToPtr(system));
        return default;
    }

    private static IntPtr Il2CppObjectBaseToPtr(Il2CppObjectBase system) =>
        (system ?? throw new ArgumentNullException(nameof(system))).Pointer;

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
