/*
 * Recognizes six animation internal calls that move int or float values between an AnimationStream
 * and native buffers, and supplies managed implementations for them at run time. During code
 * emission, IsSupported checks a method definition's metadata shape and exact name.
 * InteropAnimationCallBoundary.ResolveInitializer consults it second, after the stream boundary.
 * Later, Resolve maps the same names to private static methods, validates the delegate and binds
 * it. Each method forwards its pointers and count to NativeAnimationCalls with a shared, read-only
 * exception factory.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace Dortelio.Preloader;

public static class InteropAnimationHandleBoundary
{
    private const string StreamName = "UnityEngine.Animations.AnimationStream";
    private const string AnimationModule = "UnityEngine.AnimationModule";
    private const string ScenePrefix = "UnityEngine.Animations.AnimationSceneHandleUtility::";
    private const string StreamPrefix = "UnityEngine.Animations.AnimationStreamHandleUtility::";

    private static readonly Func<Il2CppObjectBase, Exception> ExceptionFactory = InteropExceptionSupport.WrapNativeException;

    /// <summary>
    /// Every test must pass. The method must be a static, non-generic internal call with no IL
    /// body, declared in a non-generic type of UnityEngine.AnimationModule. It must also use the
    /// standard convention with no this and return void.
    /// </summary>
    internal static bool IsSupported(MethodDefinition original)
    {
        var signature = original.Signature!;
        if (!original.IsStatic
            || original.GenericParameters.Count != 0
            || original.DeclaringType!.GenericParameters.Count != 0
            || original.DeclaringModule!.Assembly!.Name != AnimationModule
            || original.ImplAttributes != AsmResolver.PE.DotNet.Metadata.Tables.MethodImplAttributes.InternalCall
            || original.HasMethodBody
            || !InteropDelegateContracts.HasStandardConvention(signature)
            || signature.HasThis
            || signature.GenericParameterCount != 0
            || signature.ReturnType is not CorLibTypeSignature { ElementType: ElementType.Void }
        )
        {
            return false;
        }

        // The shared leading shape is ref AnimationStream, void*, void*, int. Both the
        // four-parameter read form and the five-parameter write form pass this step, and the name
        // then decides which count is allowed.
        var parameters = signature.ParameterTypes;
        if ((parameters.Count != 4 && parameters.Count != 5)
            || !IsStreamReference(parameters[0])
            || !IsVoidPointer(parameters[1])
            || !IsVoidPointer(parameters[2])
            || parameters[3] is not CorLibTypeSignature { ElementType: ElementType.I4 })
        {
            return false;
        }

        // Each name fixes its parameter count: a read needs exactly four, a write exactly five
        // with a bool last. For example, WriteStreamFloatsInternal with the bool passes, but the
        // same name with only four parameters returns false. Any name outside the six also returns
        // false.
        var contract = original.DeclaringType!.FullName + "::" + (string)original.Name!;
        return contract switch
        {
            ScenePrefix + "ReadSceneIntsInternal" or ScenePrefix + "ReadSceneFloatsInternal"
            or StreamPrefix + "ReadStreamIntsInternal" or StreamPrefix + "ReadStreamFloatsInternal"
                => parameters.Count == 4,
            StreamPrefix + "WriteStreamIntsInternal" or StreamPrefix + "WriteStreamFloatsInternal"
                => parameters.Count == 5 && parameters[4] is CorLibTypeSignature
                {
                    ElementType: ElementType.Boolean,
                },
            _ => false,
        };
    }

    /// <summary>
    /// The stream must be passed by reference and be a value type named
    /// UnityEngine.Animations.AnimationStream, defined in AnimationModule. An unresolved scope
    /// gives false.
    /// </summary>
    private static bool IsStreamReference(TypeSignature type) => type is ByReferenceTypeSignature
    {
        BaseType: TypeDefOrRefSignature
        {
            IsValueType: true,
            FullName: StreamName,
        } stream,
    } && stream.Type.Scope?.GetAssembly()?.Name == AnimationModule;

    /// <summary>
    /// Matches only an untyped void*; a pointer to any other element type is rejected.
    /// </summary>
    private static bool IsVoidPointer(TypeSignature type) => type is PointerTypeSignature
    {
        BaseType: CorLibTypeSignature
        {
            ElementType: ElementType.Void,
        },
    };

    /// <summary>
    /// Uses the same six full names that IsSupported accepts. Any other name throws
    /// NotSupportedException before reflection is attempted.
    /// </summary>
    public static TDelegate Resolve<TDelegate>(string icall)
        where TDelegate : System.Delegate
    {
        var function = icall switch
        {
            ScenePrefix + "ReadSceneIntsInternal" => "ReadSceneInts",
            ScenePrefix + "ReadSceneFloatsInternal" => "ReadSceneFloats",
            StreamPrefix + "ReadStreamIntsInternal" => "ReadStreamInts",
            StreamPrefix + "ReadStreamFloatsInternal" => "ReadStreamFloats",
            StreamPrefix + "WriteStreamIntsInternal" => "WriteStreamInts",
            StreamPrefix + "WriteStreamFloatsInternal" => "WriteStreamFloats",
            _ => throw new System.NotSupportedException("Unsupported animation handle internal call: " + icall),
        };
        var implementation = typeof(InteropAnimationHandleBoundary).GetMethod(
            function, BindingFlags.Static | BindingFlags.NonPublic)!;
        // Besides matching types, Invoke must be an ordinary instance, non-generic method. Masking
        // with CallingConventions.Any and requiring Standard rejects varargs, and the ExplicitThis
        // bit must be clear.
        var invoke = typeof(TDelegate).GetMethod("Invoke");
        if (invoke is null
            || invoke.IsStatic
            || invoke.IsGenericMethod
            || (invoke.CallingConvention & CallingConventions.Any)
                != CallingConventions.Standard
            || (invoke.CallingConvention & CallingConventions.ExplicitThis) != 0
            || invoke.ReturnType != implementation.ReturnType
            || !invoke.GetParameters().Select(parameter => parameter.ParameterType)
                .SequenceEqual(implementation.GetParameters().Select(parameter => parameter.ParameterType)))
        {
            throw new System.NotSupportedException("The animation handle internal-call delegate has an unexpected signature.");
        }

        return (TDelegate)(object)implementation.CreateDelegate(typeof(TDelegate));
    }

    /// <summary>
    /// The ref stream and both void* arguments arrive here as nint. A delegate accepted by Resolve
    /// must therefore use nint or IntPtr in those positions and int for the count.
    /// </summary>
    private static void ReadSceneInts(nint stream, nint handles, nint buffer, int count) =>
        NativeAnimationCalls.ReadSceneInts(stream, handles, buffer, count, ExceptionFactory);

    private static void ReadSceneFloats(nint stream, nint handles, nint buffer, int count) =>
        NativeAnimationCalls.ReadSceneFloats(stream, handles, buffer, count, ExceptionFactory);

    private static void ReadStreamInts(nint stream, nint handles, nint buffer, int count) =>
        NativeAnimationCalls.ReadStreamInts(stream, handles, buffer, count, ExceptionFactory);

    private static void ReadStreamFloats(nint stream, nint handles, nint buffer, int count) =>
        NativeAnimationCalls.ReadStreamFloats(stream, handles, buffer, count, ExceptionFactory);

    /// <summary>
    /// The write forms add the bool from the fifth parameter and pass it on unchanged as useMask.
    /// </summary>
    private static void WriteStreamInts(nint stream, nint handles, nint buffer, int count, bool useMask) =>
        NativeAnimationCalls.WriteStreamInts(stream, handles, buffer, count, useMask, ExceptionFactory);

    private static void WriteStreamFloats(nint stream, nint handles, nint buffer, int count, bool useMask) =>
        NativeAnimationCalls.WriteStreamFloats(stream, handles, buffer, count, useMask, ExceptionFactory);
}
