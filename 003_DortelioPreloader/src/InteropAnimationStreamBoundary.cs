/*
 * Checks that a method read from metadata is one of fifteen static injected internal calls on the
 * animation stream type, each with an exact parameter and return shape, and binds the same fifteen
 * calls at run time to private gateways that forward to NativeAnimationCalls. IsSupported is the
 * metadata-side test and Resolve is the runtime side. Resolve maps the internal-call string to a
 * gateway name, finds that method by reflection and creates a delegate of the caller's type after
 * comparing signatures. Adding a call needs a case in both switches plus a gateway whose name
 * matches the string Resolve produces.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Il2CppInterop.Runtime.Injection;

namespace Dortelio.Preloader;

public static class InteropAnimationStreamBoundary
{
    private const string StreamName = "UnityEngine.Animations.AnimationStream";
    private const string HumanName = "UnityEngine.Animations.AnimationHumanStream";
    private const string AnimationModule = "UnityEngine.AnimationModule";
    private const string CoreModule = "UnityEngine.CoreModule";
    /// <summary>
    /// Internal-call strings are the type full name, "::" and the method name, for example
    /// "UnityEngine.Animations.AnimationStream::GetDeltaTime_Injected".
    /// </summary>
    private const string Prefix = StreamName + "::";

    /// <summary>
    /// Returns false for anything that is an instance or generic method, is declared on another
    /// type or assembly, or lacks the standard calling convention; only then does it look at the
    /// name and the parameter list.
    /// </summary>
    internal static bool IsSupported(MethodDefinition original)
    {
        MethodSignature signature = original.Signature!;
        if (!original.IsStatic || original.GenericParameters.Count != 0 ||
            original.DeclaringType!.GenericParameters.Count != 0 ||
            original.DeclaringType.FullName != StreamName ||
            original.DeclaringModule!.Assembly!.Name != AnimationModule ||
            !InteropDelegateContracts.HasStandardConvention(signature) ||
            signature.HasThis || signature.GenericParameterCount != 0)
        {
            return false;
        }

        var parameters = signature.ParameterTypes;
        // Every supported call takes the stream by reference as its first parameter, so a call
        // with no parameters or any other first parameter is rejected before the name is checked.
        if (parameters.Count == 0 || !IsValueReference(parameters[0], StreamName, AnimationModule))
        {
            return false;
        }

        // Computed once for the void cases; the value-returning cases test their own return
        // element type instead.
        bool returnsVoid = signature.ReturnType is CorLibTypeSignature c &&
            c.ElementType == ElementType.Void;
        // Unknown names fall through to false. For example, GetVelocity_Injected(ref
        // AnimationStream, ref Vector3) returning void passes, but taking the Vector3 by value
        // fails because IsValueReference demands a by-reference signature.
        return ((string?)original.Name) switch
        {
            "CopyAnimationStreamMotionInternal_Injected" =>
                returnsVoid && parameters.Count == 2 &&
                IsValueReference(parameters[1], StreamName, AnimationModule),
            "GetDeltaTime_Injected" => parameters.Count == 1 &&
                signature.ReturnType is CorLibTypeSignature f &&
                f.ElementType == ElementType.R4,
            "GetIsHumanStream_Injected" => parameters.Count == 1 &&
                signature.ReturnType is CorLibTypeSignature b &&
                b.ElementType == ElementType.Boolean,
            "GetVelocity_Injected" or "SetVelocity_Injected" or
            "GetAngularVelocity_Injected" or "SetAngularVelocity_Injected" or
            "GetRootMotionPosition_Injected" => returnsVoid && parameters.Count == 2 &&
                IsValueReference(parameters[1], "UnityEngine.Vector3", CoreModule),
            "GetRootMotionRotation_Injected" => returnsVoid && parameters.Count == 2 &&
                IsValueReference(parameters[1], "UnityEngine.Quaternion", CoreModule),
            "GetInputStreamCount_Injected" => parameters.Count == 1 &&
                signature.ReturnType is CorLibTypeSignature i && i.ElementType == ElementType.I4,
            "InternalGetInputStream_Injected" => returnsVoid && parameters.Count == 3 &&
                parameters[1] is CorLibTypeSignature rawIndex &&
                rawIndex.ElementType == ElementType.I4 &&
                IsValueReference(parameters[2], StreamName, AnimationModule),
            "InternalGetInputWeight_Injected" => parameters.Count == 2 &&
                parameters[1] is CorLibTypeSignature index &&
                index.ElementType == ElementType.I4 &&
                signature.ReturnType is CorLibTypeSignature weight &&
                weight.ElementType == ElementType.R4,
            "GetHumanStream_Injected" => returnsVoid && parameters.Count == 2 &&
                IsValueReference(parameters[1], HumanName, AnimationModule),
            "InternalReadSceneTransforms_Injected" or
            "InternalWriteSceneTransforms_Injected" => returnsVoid && parameters.Count == 1,
            _ => false,
        };
    }

    /// <summary>
    /// True only for a by-reference signature whose target is a value type with the given full name
    /// and whose scope resolves to an assembly of the given name; a null scope or assembly makes
    /// the comparison false.
    /// </summary>
    private static bool IsValueReference(
        TypeSignature type,
        string name,
        string assembly)
    {
        if (type is ByReferenceTypeSignature reference &&
            reference.BaseType is TypeDefOrRefSignature value &&
            value.IsValueType && value.FullName == name)
        {
            return value.Type!.Scope?.GetAssembly()?.Name == assembly;
        }

        return false;
    }

    /// <summary>
    /// Throws NotSupportedException for any string outside the fifteen known calls, so callers get
    /// no delegate for an unlisted call.
    /// </summary>
    public static TDelegate Resolve<TDelegate>(string icall)
        where TDelegate : Delegate
    {
        string operation = icall switch
        {
            Prefix + "CopyAnimationStreamMotionInternal_Injected" => "CopyMotion",
            Prefix + "GetDeltaTime_Injected" => "GetDeltaTime",
            Prefix + "GetIsHumanStream_Injected" => "GetIsHuman",
            Prefix + "GetVelocity_Injected" => "GetVelocity",
            Prefix + "SetVelocity_Injected" => "SetVelocity",
            Prefix + "GetAngularVelocity_Injected" => "GetAngularVelocity",
            Prefix + "SetAngularVelocity_Injected" => "SetAngularVelocity",
            Prefix + "GetRootMotionPosition_Injected" => "GetRootMotionPosition",
            Prefix + "GetRootMotionRotation_Injected" => "GetRootMotionRotation",
            Prefix + "GetInputStreamCount_Injected" => "GetInputCount",
            Prefix + "InternalGetInputStream_Injected" => "GetInput",
            Prefix + "InternalGetInputWeight_Injected" => "GetInputWeight",
            Prefix + "GetHumanStream_Injected" => "GetHuman",
            Prefix + "InternalReadSceneTransforms_Injected" => "ReadSceneTransforms",
            Prefix + "InternalWriteSceneTransforms_Injected" => "WriteSceneTransforms",
            _ => throw new NotSupportedException(
                "Unsupported animation stream internal call: " + icall),
        };
        // The lookup covers only non-public static members of this class, so each operation string
        // must exactly match the name of one of the gateway methods below.
        MethodInfo gateway = typeof(InteropAnimationStreamBoundary).GetMethod(
            operation, BindingFlags.Static | BindingFlags.NonPublic)!;
        // The delegate's Invoke must be a non-generic instance method with the standard convention
        // and no explicit this, and its return and parameter types must equal the gateway's. For
        // example, a delegate taking (IntPtr, int, IntPtr) and returning void matches GetInput,
        // but one taking a long index does not.
        MethodInfo expected = typeof(TDelegate).GetMethod("Invoke")!;
        if (expected == null || expected.IsStatic || expected.IsGenericMethod ||
            (expected.CallingConvention & CallingConventions.Any)
                != CallingConventions.Standard ||
            (expected.CallingConvention & CallingConventions.ExplicitThis) != 0 ||
            expected.ReturnType != gateway.ReturnType ||
            !expected.GetParameters().Select(parameter => parameter.ParameterType)
                .SequenceEqual(gateway.GetParameters()
                    .Select(parameter => parameter.ParameterType)))
        {
            throw new NotSupportedException(
                "The animation stream internal-call delegate has an unexpected signature.");
        }

        // CreateDelegate over a static method yields a delegate with no target; the cast goes
        // through object because TDelegate is only known as a Delegate subtype.
        return (TDelegate)(object)gateway.CreateDelegate(typeof(TDelegate));
    }

    /// <summary>
    /// One delegate instance is shared by every gateway and handed to each native call to turn a
    /// native exception object into a managed Exception.
    /// </summary>
    private static readonly Func<
        Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase, Exception>
        ExceptionFactory = InteropExceptionSupport.WrapNativeException;

    /// <summary>
    /// Each gateway passes its pointer and integer arguments straight through unchanged, adding
    /// only the shared exception factory.
    /// </summary>
    private static void CopyMotion(IntPtr stream, IntPtr other) =>
        NativeAnimationCalls.CopyStreamMotion(
            stream, other, ExceptionFactory);

    private static float GetDeltaTime(IntPtr stream) =>
        NativeAnimationCalls.GetStreamDeltaTime(
            stream, ExceptionFactory);

    private static bool GetIsHuman(IntPtr stream) =>
        NativeAnimationCalls.GetStreamIsHuman(
            stream, ExceptionFactory);

    private static void GetVelocity(IntPtr stream, IntPtr output) =>
        NativeAnimationCalls.GetStreamVelocity(
            stream, output, ExceptionFactory);

    private static void SetVelocity(IntPtr stream, IntPtr value) =>
        NativeAnimationCalls.SetStreamVelocity(
            stream, value, ExceptionFactory);

    private static void GetAngularVelocity(IntPtr stream, IntPtr output) =>
        NativeAnimationCalls.GetStreamAngularVelocity(
            stream, output, ExceptionFactory);

    private static void SetAngularVelocity(IntPtr stream, IntPtr value) =>
        NativeAnimationCalls.SetStreamAngularVelocity(
            stream, value, ExceptionFactory);

    private static void GetRootMotionPosition(IntPtr stream, IntPtr output) =>
        NativeAnimationCalls.GetStreamRootMotionPosition(
            stream, output, ExceptionFactory);

    private static void GetRootMotionRotation(IntPtr stream, IntPtr output) =>
        NativeAnimationCalls.GetStreamRootMotionRotation(
            stream, output, ExceptionFactory);

    private static int GetInputCount(IntPtr stream) =>
        NativeAnimationCalls.GetStreamInputCount(
            stream, ExceptionFactory);

    /// <summary>
    /// The index is not range-checked here; it reaches the native call as given.
    /// </summary>
    private static void GetInput(IntPtr stream, int index, IntPtr output) =>
        NativeAnimationCalls.GetStreamInput(
            stream, index, output, ExceptionFactory);

    private static float GetInputWeight(IntPtr stream, int index) =>
        NativeAnimationCalls.GetStreamInputWeight(
            stream, index, ExceptionFactory);

    private static void GetHuman(IntPtr stream, IntPtr output) =>
        NativeAnimationCalls.GetStreamHuman(
            stream, output, ExceptionFactory);

    /// <summary>
    /// The scene-transform calls take only the stream, matching the single-parameter shape that
    /// IsSupported requires for them.
    /// </summary>
    private static void ReadSceneTransforms(IntPtr stream) =>
        NativeAnimationCalls.ReadStreamSceneTransforms(
            stream, ExceptionFactory);

    private static void WriteSceneTransforms(IntPtr stream) =>
        NativeAnimationCalls.WriteStreamSceneTransforms(
            stream, ExceptionFactory);
}
