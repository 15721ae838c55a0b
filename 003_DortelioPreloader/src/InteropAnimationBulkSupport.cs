/*
 * Forwards bulk transfers of int and float animation values to one shared native entry point,
 * NativeAnimationCalls.InvokeBulkArray. Each public method picks which of six operations runs and
 * takes the handle pointer and count from an InteropNativeArrayStorage. It passes the target array
 * on unchanged. The four read operations always send useMask as false, while the two writes pass
 * the caller's flag through. The only shared state is the read-only exception-conversion delegate,
 * so the methods can be called in any order.
 */
using System;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace Dortelio.Preloader;

public static class InteropAnimationBulkSupport
{
    /// <summary>
    /// Created once and reused by every forwarded call. Each operation hands InvokeBulkArray the
    /// same function for turning an Il2CppObjectBase into an Exception.
    /// </summary>
    private static readonly Func<Il2CppObjectBase, Exception> ExceptionFactory = InteropExceptionSupport.WrapNativeException;

    /// <summary>
    /// The stream arrives by value, so the ref passed on points at this method's own copy; anything
    /// the native side writes into it does not reach the caller. The count sent is handles.m_Length
    /// exactly as stored.
    /// </summary>
    public static void ReadSceneInts<TStream, THandle, TArray>(
        TStream stream,
        InteropNativeArrayStorage<THandle> handles,
        TArray buffer
    )
        where TStream : struct
        where THandle : struct
        where TArray : Il2CppObjectBase =>
        NativeAnimationCalls.InvokeBulkArray(
            NativeAnimationCalls.BulkArrayOperation.ReadSceneInts, ref stream,
            handles.m_Buffer, handles.m_Length, buffer, useMask: false, ExceptionFactory);

    public static void ReadSceneFloats<TStream, THandle, TArray>(
        TStream stream,
        InteropNativeArrayStorage<THandle> handles,
        TArray buffer
    )
        where TStream : struct
        where THandle : struct
        where TArray : Il2CppObjectBase =>
        NativeAnimationCalls.InvokeBulkArray(
            NativeAnimationCalls.BulkArrayOperation.ReadSceneFloats, ref stream,
            handles.m_Buffer, handles.m_Length, buffer, useMask: false, ExceptionFactory);

    public static void ReadStreamInts<TStream, THandle, TArray>(
        TStream stream,
        InteropNativeArrayStorage<THandle> handles,
        TArray buffer
    )
        where TStream : struct
        where THandle : struct
        where TArray : Il2CppObjectBase =>
        NativeAnimationCalls.InvokeBulkArray(
            NativeAnimationCalls.BulkArrayOperation.ReadStreamInts, ref stream,
            handles.m_Buffer, handles.m_Length, buffer, useMask: false, ExceptionFactory);

    public static void ReadStreamFloats<TStream, THandle, TArray>(
        TStream stream,
        InteropNativeArrayStorage<THandle> handles,
        TArray buffer
    )
        where TStream : struct
        where THandle : struct
        where TArray : Il2CppObjectBase =>
        NativeAnimationCalls.InvokeBulkArray(
            NativeAnimationCalls.BulkArrayOperation.ReadStreamFloats, ref stream,
            handles.m_Buffer, handles.m_Length, buffer, useMask: false, ExceptionFactory);

    /// <summary>
    /// Unlike the read methods, the writes forward the caller's flag. For example, calling
    /// WriteStreamInts with true gives InvokeBulkArray the WriteStreamInts operation with useMask
    /// true.
    /// </summary>
    public static void WriteStreamInts<TStream, THandle, TArray>(
        TStream stream,
        InteropNativeArrayStorage<THandle> handles,
        TArray buffer,
        bool useMask
    )
        where TStream : struct
        where THandle : struct
        where TArray : Il2CppObjectBase =>
        NativeAnimationCalls.InvokeBulkArray(
            NativeAnimationCalls.BulkArrayOperation.WriteStreamInts, ref stream,
            handles.m_Buffer, handles.m_Length, buffer, useMask, ExceptionFactory);

    public static void WriteStreamFloats<TStream, THandle, TArray>(
        TStream stream,
        InteropNativeArrayStorage<THandle> handles,
        TArray buffer,
        bool useMask
    )
        where TStream : struct
        where THandle : struct
        where TArray : Il2CppObjectBase =>
        NativeAnimationCalls.InvokeBulkArray(
            NativeAnimationCalls.BulkArrayOperation.WriteStreamFloats, ref stream,
            handles.m_Buffer, handles.m_Length, buffer, useMask, ExceptionFactory);
}
