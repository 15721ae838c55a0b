/*
 * Public entry points for running and scheduling native jobs. Each scheduling method turns an
 * opaque reflectionData pointer into a NativeJobRegistration through FromReflectionData, then
 * forwards the payload by reference, together with any length, batch size, transforms, particle
 * system or dependency handle, to the matching NativeJobScheduler method. The reflectionData
 * values come from the CreateReflectionData overloads, which check a callback delegate against the
 * payload type and register it with a callback kind. A registration is looked up again on every
 * call, not cached here.
 */
#nullable enable
using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace Dortelio.Preloader;

public static class InteropNativeJobSupport
{
    /// <summary>
    /// Runs the job directly and returns no handle, unlike the Schedule methods.
    /// </summary>
    public static void Run<T>(ref T payload, nint reflectionData) where T : struct =>
        NativeJobScheduler.Run(
            NativeJobRegistration.FromReflectionData(reflectionData),
            ref payload);

    public static void RunParallelFor<T>(
        ref T payload,
        nint reflectionData,
        int length) where T : struct =>
        NativeJobScheduler.RunParallelFor(
            NativeJobRegistration.FromReflectionData(reflectionData),
            ref payload,
            length);

    /// <summary>
    /// THandle is constrained only to struct here. Whether it matches the engine handle type is
    /// left to NativeJobScheduler.
    /// </summary>
    public static THandle Schedule<T, THandle>(
        ref T payload,
        nint reflectionData,
        THandle dependency)
        where T : struct
        where THandle : struct =>
        NativeJobScheduler.ScheduleWithHandle<T, THandle>(
            NativeJobRegistration.FromReflectionData(reflectionData),
            ref payload,
            dependency);

    public static THandle ScheduleFor<T, THandle>(
        ref T payload,
        nint reflectionData,
        int length,
        THandle dependency)
        where T : struct
        where THandle : struct =>
        NativeJobScheduler.ScheduleForWithHandle<T, THandle>(
            NativeJobRegistration.FromReflectionData(reflectionData),
            ref payload,
            length,
            dependency);

    /// <summary>
    /// length and batchSize are passed on unchecked, so their ranges are whatever the scheduler
    /// enforces.
    /// </summary>
    public static THandle ScheduleParallelFor<T, THandle>(
        ref T payload,
        nint reflectionData,
        int length,
        int batchSize,
        THandle dependency)
        where T : struct
        where THandle : struct =>
        NativeJobScheduler.ScheduleParallelForWithHandle<T, THandle>(
            NativeJobRegistration.FromReflectionData(reflectionData),
            ref payload,
            length,
            batchSize,
            dependency);

    /// <summary>
    /// The transforms are passed by reference alongside the payload. They are not copied here.
    /// </summary>
    public static THandle ScheduleTransform<T, TTransforms, THandle>(
        ref T payload,
        nint reflectionData,
        ref TTransforms transforms,
        THandle dependency)
        where T : struct
        where TTransforms : struct
        where THandle : struct =>
        NativeJobScheduler.ScheduleParallelForTransformWithHandle<T, TTransforms, THandle>(
            NativeJobRegistration.FromReflectionData(reflectionData),
            ref payload,
            ref transforms,
            dependency);

    public static THandle ScheduleTransformReadOnly<T, TTransforms, THandle>(
        ref T payload,
        nint reflectionData,
        ref TTransforms transforms,
        int batchSize,
        THandle dependency)
        where T : struct
        where TTransforms : struct
        where THandle : struct =>
        NativeJobScheduler.ScheduleParallelForTransformReadOnlyWithHandle<T, TTransforms, THandle>(
            NativeJobRegistration.FromReflectionData(reflectionData),
            ref payload,
            ref transforms,
            batchSize,
            dependency);

    /// <summary>
    /// The particle system is passed as an interop object wrapper, and it is not null-checked here.
    /// </summary>
    public static THandle ScheduleParticleSystem<T, THandle>(
        ref T payload,
        nint reflectionData,
        Il2CppObjectBase system,
        THandle dependency)
        where T : struct
        where THandle : struct =>
        NativeJobScheduler.ScheduleParticleSystemWithHandle<T, THandle>(
            NativeJobRegistration.FromReflectionData(reflectionData),
            ref payload,
            system,
            dependency);

    public static THandle ScheduleParticleSystemParallelFor<T, THandle>(
        ref T payload,
        nint reflectionData,
        Il2CppObjectBase system,
        int batchSize,
        THandle dependency)
        where T : struct
        where THandle : struct =>
        NativeJobScheduler.ScheduleParticleSystemParallelForWithHandle<T, THandle>(
            NativeJobRegistration.FromReflectionData(reflectionData),
            ref payload,
            system,
            batchSize,
            dependency);

    /// <summary>
    /// Uses the payload type as the user type, which makes the private overload pass a null user
    /// type.
    /// </summary>
    public static nint CreateReflectionData(
        Type payloadType,
        Delegate execute) => CreateReflectionData(payloadType, payloadType, execute);

    /// <summary>
    /// Registers the callback with the Generic kind. Animation callbacks go through
    /// CreateAnimationReflectionData instead.
    /// </summary>
    public static nint CreateReflectionData(
        Type payloadType,
        Type userType,
        Delegate execute) => CreateReflectionData(
            payloadType, userType, execute, NativeJobCallbackKind.Generic);

    public static nint CreateAnimationReflectionData(
        Type payloadType,
        Delegate execute) => CreateReflectionData(
            payloadType, payloadType, execute, NativeJobCallbackKind.Animation);

    private static nint CreateReflectionData(
        Type payloadType,
        Type userType,
        Delegate execute,
        NativeJobCallbackKind kind)
    {
        ArgumentNullException.ThrowIfNull(payloadType);
        ArgumentNullException.ThrowIfNull(userType);
        ArgumentNullException.ThrowIfNull(execute);
        // DeclaredOnly with Public and Instance finds the Invoke method declared by the delegate
        // type itself. If none is found, invoke is null and the check below throws.
        var invoke = execute.GetType().GetMethod(
            "Invoke",
            System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.DeclaredOnly);
        var parameters = invoke?.GetParameters();
        // Only the arity and the first parameter are checked: exactly five parameters, with the
        // first a by-ref of payloadType. The other four parameter types are not inspected here.
        if (parameters == null || parameters.Length != 5 ||
            !parameters[0].ParameterType.IsByRef ||
            parameters[0].ParameterType.GetElementType() != payloadType)
        {
            throw new ArgumentException(
                "The job reflection payload must match the callback's first reference argument.",
                nameof(payloadType));
        }
        // The user type is dropped to null when it is the same Type object as the payload type, so
        // both public overloads given one type register alike. The last argument is always null
        // from this class.
        return NativeJobRegistration.GetOrCreate(
            execute,
            kind,
            ReferenceEquals(userType, payloadType) ? null : userType,
            null).ReflectionData;
    }
}
