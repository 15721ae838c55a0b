// Stand-in for Il2CppInterop.Runtime fork (Il2CppInterop.Runtime.Injection.NativeAnimationCalls): only the members Dortelio calls.
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>
/// The engine's animation-stream and animation-job internal calls, found by name through
/// il2cpp_resolve_icall and called with the stream, handle and output addresses the callers pass.
/// </summary>
public static unsafe partial class NativeAnimationCalls
{
    private const string Stream = "UnityEngine.Animations.AnimationStream::";
    private const string StreamHandles = "UnityEngine.Experimental.Animations.AnimationStreamHandleUtility::";
    private const string SceneHandles = "UnityEngine.Experimental.Animations.AnimationSceneHandleUtility::";
    private const string PlayableHandle = "UnityEngine.Playables.PlayableHandle::";
    private static readonly ConcurrentDictionary<string, nint> Calls = new();

    public enum BulkArrayOperation
    {
        ReadSceneInts,
        ReadSceneFloats,
        ReadStreamInts,
        ReadStreamFloats,
        WriteStreamInts,
        WriteStreamFloats
    }

    /// <summary>Runs one bulk operation over the handles with the buffer array's memory.</summary>
    public static void InvokeBulkArray<TStream, TArray>(BulkArrayOperation operation, ref TStream stream, nint handles, int count,
        TArray buffer, bool useMask, Func<Il2CppObjectBase, Exception> exceptionFactory)
        where TStream : struct where TArray : Il2CppObjectBase
    {
        var (data, length, _) = NativeArrayMemory.ReadArrayView<int, TArray>(buffer, false);
        if (length < count)
            throw new ArgumentException("The buffer is shorter than the handle list.", nameof(buffer));
        var address = (nint)Unsafe.AsPointer(ref stream);
        switch (operation)
        {
            case BulkArrayOperation.ReadSceneInts: ReadSceneInts(address, handles, data, count, exceptionFactory); break;
            case BulkArrayOperation.ReadSceneFloats: ReadSceneFloats(address, handles, data, count, exceptionFactory); break;
            case BulkArrayOperation.ReadStreamInts: ReadStreamInts(address, handles, data, count, exceptionFactory); break;
            case BulkArrayOperation.ReadStreamFloats: ReadStreamFloats(address, handles, data, count, exceptionFactory); break;
            case BulkArrayOperation.WriteStreamInts: WriteStreamInts(address, handles, data, count, useMask, exceptionFactory); break;
            case BulkArrayOperation.WriteStreamFloats: WriteStreamFloats(address, handles, data, count, useMask, exceptionFactory); break;
            default: throw new ArgumentOutOfRangeException(nameof(operation));
        }
    }

    public static void ReadSceneInts(nint stream, nint handles, nint buffer, int count, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        ((delegate* unmanaged[Cdecl]<nint, nint, nint, int, void>)Call(SceneHandles + "ReadSceneIntsInternal"))(stream, handles, buffer, count);

    public static void ReadSceneFloats(nint stream, nint handles, nint buffer, int count, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        ((delegate* unmanaged[Cdecl]<nint, nint, nint, int, void>)Call(SceneHandles + "ReadSceneFloatsInternal"))(stream, handles, buffer, count);

    public static void ReadStreamInts(nint stream, nint handles, nint buffer, int count, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        ((delegate* unmanaged[Cdecl]<nint, nint, nint, int, void>)Call(StreamHandles + "ReadStreamIntsInternal"))(stream, handles, buffer, count);

    public static void ReadStreamFloats(nint stream, nint handles, nint buffer, int count, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        ((delegate* unmanaged[Cdecl]<nint, nint, nint, int, void>)Call(StreamHandles + "ReadStreamFloatsInternal"))(stream, handles, buffer, count);

    public static void WriteStreamInts(nint stream, nint handles, nint buffer, int count, bool useMask,
        Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        ((delegate* unmanaged[Cdecl]<nint, nint, nint, int, byte, void>)Call(StreamHandles + "WriteStreamIntsInternal"))(
            stream, handles, buffer, count, useMask ? (byte)1 : (byte)0);

    public static void WriteStreamFloats(nint stream, nint handles, nint buffer, int count, bool useMask,
        Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        ((delegate* unmanaged[Cdecl]<nint, nint, nint, int, byte, void>)Call(StreamHandles + "WriteStreamFloatsInternal"))(
            stream, handles, buffer, count, useMask ? (byte)1 : (byte)0);

    public static bool CreateHandle(nint graph, nint handle, nint reflection, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        ((delegate* unmanaged[Cdecl]<nint, nint, nint, byte>)Call("UnityEngine.Animations.AnimationScriptPlayable::CreateHandleInternal_Injected"))(
            graph, handle, reflection) != 0;

    public static nint GetJobData(nint handle, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        ((delegate* unmanaged[Cdecl]<nint, nint>)Call(PlayableHandle + "GetJobData_Injected"))(handle);

    /// <summary>The job's type object, or null.</summary>
    public static Il2CppObjectBase? GetJobType(nint handle, Func<Il2CppObjectBase, Exception> exceptionFactory)
    {
        var type = ((delegate* unmanaged[Cdecl]<nint, nint>)Call(PlayableHandle + "GetJobType_Injected"))(handle);
        return type == 0 ? null : Il2CppObjectBase.FromPointer(type) ?? new Il2CppObjectBase(type);
    }

    public static T ReadJobData<T>(nint handle, Func<Il2CppObjectBase, Exception> exceptionFactory) where T : struct =>
        Unsafe.Read<T>((void*)RequireJobData(handle, exceptionFactory));

    public static void WriteJobData<T>(nint handle, in T value, Func<Il2CppObjectBase, Exception> exceptionFactory) where T : struct =>
        Unsafe.Write((void*)RequireJobData(handle, exceptionFactory), value);

    public static void CopyStreamMotion(nint stream, nint other, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        ((delegate* unmanaged[Cdecl]<nint, nint, void>)Call(Stream + "CopyAnimationStreamMotion"))(stream, other);

    public static float GetStreamDeltaTime(nint stream, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        ((delegate* unmanaged[Cdecl]<nint, float>)Call(Stream + "GetDeltaTime"))(stream);

    public static bool GetStreamIsHuman(nint stream, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        ((delegate* unmanaged[Cdecl]<nint, byte>)Call(Stream + "GetIsHumanStream"))(stream) != 0;

    public static void GetStreamVelocity(nint stream, nint output, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        Out(Stream + "GetVelocity_Injected", stream, output);

    public static void SetStreamVelocity(nint stream, nint value, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        Out(Stream + "SetVelocity_Injected", stream, value);

    public static void GetStreamAngularVelocity(nint stream, nint output, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        Out(Stream + "GetAngularVelocity_Injected", stream, output);

    public static void SetStreamAngularVelocity(nint stream, nint value, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        Out(Stream + "SetAngularVelocity_Injected", stream, value);

    public static void GetStreamRootMotionPosition(nint stream, nint output, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        Out(Stream + "GetRootMotionPosition_Injected", stream, output);

    public static void GetStreamRootMotionRotation(nint stream, nint output, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        Out(Stream + "GetRootMotionRotation_Injected", stream, output);

    public static int GetStreamInputCount(nint stream, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        ((delegate* unmanaged[Cdecl]<nint, int>)Call(Stream + "GetInputStreamCount"))(stream);

    public static void GetStreamInput(nint stream, int index, nint output, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        ((delegate* unmanaged[Cdecl]<nint, int, nint, void>)Call(Stream + "InternalGetInputStream"))(stream, index, output);

    public static float GetStreamInputWeight(nint stream, int index, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        ((delegate* unmanaged[Cdecl]<nint, int, float>)Call(Stream + "GetInputWeight"))(stream, index);

    public static void GetStreamHuman(nint stream, nint output, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        Out(Stream + "InternalGetAnimationHumanStream", stream, output);

    public static void ReadStreamSceneTransforms(nint stream, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        ((delegate* unmanaged[Cdecl]<nint, void>)Call(Stream + "InternalReadSceneTransforms"))(stream);

    public static void WriteStreamSceneTransforms(nint stream, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        ((delegate* unmanaged[Cdecl]<nint, void>)Call(Stream + "InternalWriteSceneTransforms"))(stream);

    private static void Out(string name, nint stream, nint value) =>
        ((delegate* unmanaged[Cdecl]<nint, nint, void>)Call(name))(stream, value);

    private static nint RequireJobData(nint handle, Func<Il2CppObjectBase, Exception> exceptionFactory)
    {
        var data = GetJobData(handle, exceptionFactory);
        return data != 0 ? data : throw new InvalidOperationException("The playable has no job data.");
    }

    private static nint Call(string name) => Calls.GetOrAdd(name, key =>
    {
        var pointer = IL2CPP.il2cpp_resolve_icall(key);
        return pointer != 0 ? pointer : throw new EntryPointNotFoundException("The engine has no internal call " + key + ".");
    });
}
