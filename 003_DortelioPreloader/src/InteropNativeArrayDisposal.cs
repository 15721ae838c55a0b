/*
 * Frees a native buffer from a scheduled job rather than inline: Schedule packs the buffer pointer
 * and allocator id into a payload and hands it, with a registration for the Free callback, to the
 * job scheduler behind the given dependency handle. When the job runs, Free releases the memory
 * through the tracked-free helper.
 */
using System;
using Il2CppInterop.Runtime.Injection;
using System.Runtime.InteropServices;

namespace Dortelio.Preloader;

/// <summary>
/// Schedules the runtime's native array teardown on a worker.
/// </summary>
internal static class InteropNativeArrayDisposal
{
    /// <summary>
    /// Held in a static field so every Schedule call reuses one delegate instance, which stays
    /// reachable while the class is loaded.
    /// </summary>
    private static readonly ExecuteCallback Execute = Free;

    private static readonly Func<global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase, Exception> ExceptionFactory =
        InteropExceptionSupport.WrapNativeException;

    internal static THandle Schedule<THandle>(IntPtr buffer, int allocator, THandle dependency)
        where THandle : struct
    {
        // The two null arguments are passed through to the registration lookup as they stand.
        NativeJobRegistration registration = NativeJobRegistration.GetOrCreate(
            Execute, null, null);
        Payload payload = new()
        {
            Buffer = buffer,
            Allocator = allocator
        };
        // The returned handle lets callers chain later work after the free.
        return NativeJobScheduler.ScheduleWithHandle(registration, ref payload, dependency);
    }

    private static void Free(ref Payload payload, IntPtr additionalData, IntPtr patchData, ref JobRanges ranges, int jobIndex)
    {
        NativeArrayMemory.FreeTracked(payload.Buffer, payload.Allocator, ExceptionFactory);
        // Clearing the pointer after the free leaves the payload with no address to release again.
        payload.Buffer = IntPtr.Zero;
    }

    private struct Payload
    {
        internal IntPtr Buffer;

        internal int Allocator;
    }

    /// <summary>
    /// Sequential layout keeps the fields in declared order; reordering them changes the layout the
    /// callback receives.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct JobRanges
    {
        internal int BatchSize;

        internal int NumJobs;

        internal int TotalIterationCount;

        internal IntPtr StartEndIndex;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ExecuteCallback(ref Payload payload, IntPtr additionalData, IntPtr patchData,
        ref JobRanges ranges, int jobIndex);
}
