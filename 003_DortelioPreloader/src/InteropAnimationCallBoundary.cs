/*
 * Chooses which generic resolver method, imported into the target module, backs an internal-call
 * delegate, and supplies the resolver for three playable internal calls. ResolveInitializer asks
 * the stream boundary first, then the handle boundary, then this class's own IsSupported, and
 * falls back to IL2CPP_ResolveICall. Whichever resolver wins is instantiated with the delegate
 * type. At run time, Resolve maps the call name to a private static method here and binds it as
 * that delegate. Those methods forward their pointers to NativeAnimationCalls along with a shared
 * exception factory.
 */
using System;
using System.Linq;
using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Signatures;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace Dortelio.Preloader;

public static class InteropAnimationCallBoundary
{
    /// <summary>
    /// These are the three call names this class handles. IsSupported builds the same
    /// "Type::Method" form from metadata and Resolve switches on these exact strings, so they must
    /// match character for character.
    /// </summary>
    private const string CreateName = "UnityEngine.Animations.AnimationScriptPlayable::CreateHandleInternal_Injected";
    private const string DataName = "UnityEngine.Playables.PlayableHandle::GetJobData_Injected";
    private const string TypeName = "UnityEngine.Playables.PlayableHandle::GetJobType_Injected";

    private static readonly Func<Il2CppObjectBase, Exception> ExceptionFactory = InteropExceptionSupport.WrapNativeException;

    internal static IMethodDescriptor ResolveInitializer(
        MethodDefinition original,
        TypeDefinition delegateType,
        InteropRuntimeReferences imports
    )
    {
        // The order matters when more than one check could match: the first supported boundary
        // wins. Only a method that no boundary claims gets the default IL2CPP_ResolveICall
        // resolver.
        IMethodDefOrRef method;
        if (InteropAnimationStreamBoundary.IsSupported(original))
        {
            method = (IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(typeof(InteropAnimationStreamBoundary).GetMethod(nameof(InteropAnimationStreamBoundary.Resolve))!);
        }
        else if (InteropAnimationHandleBoundary.IsSupported(original))
        {
            method = (IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(typeof(InteropAnimationHandleBoundary).GetMethod(nameof(InteropAnimationHandleBoundary.Resolve))!);
        }
        else if (IsSupported(original))
        {
            method = (IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(typeof(InteropAnimationCallBoundary).GetMethod(nameof(Resolve))!);
        }
        else
        {
            method = imports.IL2CPP_ResolveICall.Value;
        }

        // Every branch yields an open generic method, which is closed here over the delegate type;
        // for example, Resolve<TDelegate> becomes Resolve of that delegate.
        return method.MakeGenericInstanceMethod(delegateType.ToTypeSignature());
    }

    /// <summary>
    /// Accepts only static, non-generic methods whose declaring type, name, assembly and signature
    /// match one of the three calls. CreateHandleInternal_Injected must come from
    /// UnityEngine.AnimationModule, take ref PlayableGraph, ref PlayableHandle and IntPtr, and
    /// return bool. The two job queries must come from UnityEngine.CoreModule and take one ref
    /// PlayableHandle. Because &amp;&amp; binds before ||, GetJobData_Injected needs an IntPtr
    /// return and GetJobType_Injected a System.Type return; swapping the two return types fails.
    /// </summary>
    private static bool IsSupported(MethodDefinition method)
    {
        if (!method.IsStatic || method.GenericParameters.Count != 0)
        {
            return false;
        }
        var contract = method.DeclaringType!.FullName + "::" + method.Name;
        var parameters = method.Signature!.ParameterTypes;
        var assemblyName = method.DeclaringModule!.Assembly!.Name;
        if (contract == CreateName)
        {
            return assemblyName == "UnityEngine.AnimationModule"
                && parameters.Count == 3
                && method.Signature!.ReturnType.FullName == "System.Boolean"
                && IsHandleReference(parameters[0], "UnityEngine.Playables.PlayableGraph")
                && IsHandleReference(parameters[1], "UnityEngine.Playables.PlayableHandle")
                && parameters[2].FullName == "System.IntPtr";
        }

        return assemblyName == "UnityEngine.CoreModule"
            && parameters.Count == 1
            && IsHandleReference(parameters[0], "UnityEngine.Playables.PlayableHandle")
            && (contract == DataName && method.Signature!.ReturnType.FullName == "System.IntPtr"
                || contract == TypeName && method.Signature!.ReturnType.FullName == "System.Type");
    }

    /// <summary>
    /// A by-ref type counts only when its element type has the given full name and resolves to
    /// UnityEngine.CoreModule. A missing scope or assembly yields null and therefore false.
    /// </summary>
    private static bool IsHandleReference(TypeSignature type, string name) => type is ByReferenceTypeSignature { BaseType.FullName: var fullName } reference
        && fullName == name
        && reference.BaseType.Scope?.GetAssembly()?.Name == "UnityEngine.CoreModule";

    /// <summary>
    /// Throws NotSupportedException for an unknown call name. It also throws for a delegate whose
    /// Invoke return and parameter types differ from the chosen method's, so a mismatch surfaces
    /// here rather than when the delegate is called.
    /// </summary>
    public static TDelegate Resolve<TDelegate>(string icall)
        where TDelegate : System.Delegate
    {
        var function = icall switch
        {
            CreateName => "CreateHandle",
            DataName => "GetJobData",
            TypeName => "GetJobType",
            _ => throw new System.NotSupportedException("Unsupported animation internal call: " + icall),
        };
        var implementation = typeof(InteropAnimationCallBoundary).GetMethod(
                function, BindingFlags.Static | BindingFlags.NonPublic)!;
        var invoke = typeof(TDelegate).GetMethod("Invoke");
        if (invoke is null
            || invoke.ReturnType != implementation.ReturnType
            || !invoke.GetParameters().Select(parameter => parameter.ParameterType)
                .SequenceEqual(implementation.GetParameters().Select(parameter => parameter.ParameterType)))
        {
            throw new System.NotSupportedException("The animation internal-call delegate has an unexpected signature.");
        }

        return (TDelegate)(object)implementation.CreateDelegate(typeof(TDelegate));
    }

    /// <summary>
    /// The by-ref and IntPtr arguments all arrive as native-sized pointers. The delegate checked in
    /// Resolve must therefore use nint or IntPtr in these positions.
    /// </summary>
    private static bool CreateHandle(nint graph, nint handle, nint reflection) =>
        NativeAnimationCalls.CreateHandle(graph, handle, reflection, ExceptionFactory);

    private static nint GetJobData(nint handle) => NativeAnimationCalls.GetJobData(handle, ExceptionFactory);

    /// <summary>
    /// The managed System.Type comes back as its native object pointer, and a null result becomes
    /// 0. GC.KeepAlive in the finally keeps the wrapper reachable until Pointer has been read, so
    /// it cannot be collected between the native call and the return.
    /// </summary>
    private static nint GetJobType(nint handle)
    {
        var result = NativeAnimationCalls.GetJobType(handle, ExceptionFactory);
        try
        {
            return result is null ? 0 : result.Pointer;
        }
        finally
        {
            GC.KeepAlive(result);
        }
    }
}
