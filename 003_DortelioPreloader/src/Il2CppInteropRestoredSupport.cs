/*
 * Static facades that forward each call to a matching Native* helper, always passing
 * InteropExceptionSupport.WrapNativeException as the factory that turns a native-side exception
 * object into a managed Exception. None of the methods keep any state of their own. Parameters,
 * ref arrays and return values pass through unchanged, so callers get exactly what the native
 * helper produces. The VFX spawner and web request facades hold the same factory in a static
 * readonly field instead of passing the method group at each call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Builder;
using AsmResolver.DotNet.Cloning;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Startup;

namespace Dortelio.Preloader;

public static class InteropParticleTriggerSupport
{
    /// <summary>
    /// Passes the three ref arrays through by reference, so whatever the native helper assigns to
    /// colliders, colliderIndices and particleStartIndices is visible to the caller afterwards.
    /// </summary>
    public static int Get<TParticle, TComponent>(
        Il2CppObjectBase system,
        int type,
        Il2CppObjectBase particles,
        ref Il2CppReferenceArray<TComponent> colliders,
        ref Il2CppStructArray<int> colliderIndices,
        ref Il2CppStructArray<int> particleStartIndices)
        where TParticle : unmanaged
        where TComponent : Il2CppObjectBase
    {
        return NativeParticleTriggerCalls.Get<TParticle, TComponent>(
            system,
            type,
            particles,
            ref colliders,
            ref colliderIndices,
            ref particleStartIndices,
            InteropExceptionSupport.WrapNativeException);
    }
}

public static class InteropScreenLayoutSupport
{
    /// <summary>
    /// Lets the native helper fill the caller's list, converting each NativeScreenInfo with
    /// convert; T is restricted to structs to match the helper's constraint.
    /// </summary>
    public static void Fill<T>(List<T> list, Func<NativeScreenInfo, T> convert)
        where T : struct
    {
        NativeScreenCalls.GetDisplayLayout(list, convert, InteropExceptionSupport.WrapNativeException);
    }
}

public static class InteropScreenSupport
{
    public static NativeScreenInfo Read()
    {
        return NativeScreenCalls.GetMainWindowDisplayInfo(InteropExceptionSupport.WrapNativeException);
    }

    /// <summary>
    /// The generic T is the wrapper type the native helper returns for the move operation; this
    /// facade neither creates nor checks it.
    /// </summary>
    public static T Move<T>(NativeScreenInfo display, int x, int y)
        where T : Il2CppObjectBase
    {
        return NativeScreenCalls.MoveMainWindow<T>(display, x, y, InteropExceptionSupport.WrapNativeException);
    }
}

public static class InteropShaderWarmupSupport
{
    public static void Warmup<TVertex>(Il2CppObjectBase shader, Il2CppStructArray<TVertex> vertices)
        where TVertex : unmanaged
    {
        NativeShaderWarmupCalls.Warmup(shader, vertices, InteropExceptionSupport.WrapNativeException);
    }

    /// <summary>
    /// Like Warmup, but the collection object is passed to the native helper as an extra first
    /// argument.
    /// </summary>
    public static void WarmupFromCollection<TVertex>(
        Il2CppObjectBase collection,
        Il2CppObjectBase shader,
        Il2CppStructArray<TVertex> vertices)
        where TVertex : unmanaged
    {
        NativeShaderWarmupCalls.WarmupFromCollection(
            collection,
            shader,
            vertices,
            InteropExceptionSupport.WrapNativeException);
    }
}

public static class InteropVfxSpawnerSupport
{
    /// <summary>
    /// The delegate is created once, when the type is initialized, and then reused for every
    /// InitializeOwned call.
    /// </summary>
    private static readonly Func<Il2CppObjectBase, Exception> ExceptionFactory =
        InteropExceptionSupport.WrapNativeException;

    public static void InitializeOwned(Il2CppObjectBase value)
    {
        NativeVfxSpawnerState.InitializeOwned(value, ExceptionFactory);
    }
}

public static class InteropWebRequestSupport
{
    private static readonly Func<Il2CppObjectBase, Exception> ExceptionFactory =
        InteropExceptionSupport.WrapNativeException;

    public static void InitializeOwned(Il2CppObjectBase value)
    {
        NativeWebRequestConstruction.InitializeOwned(value, ExceptionFactory);
    }
}
