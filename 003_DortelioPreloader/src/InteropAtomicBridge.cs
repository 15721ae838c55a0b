/*
 * Maps a call to System.Threading.Interlocked onto a replacement method that a rewritten assembly
 * can call, then emits a forwarding body for a target method. TryBind picks one of two paths.
 * CompareExchange and Exchange on object or on a single generic T are routed to
 * InteropManagedReferenceAtomic and instantiated with a rewritten element type. Other supported
 * calls, which take only primitive or by-ref primitive parameters, are matched to the exact
 * Interlocked overload through reflection. TryFillBody and FillBody then check the chosen bridge
 * against the target's signature and emit a body that loads every argument and calls the bridge.
 */
using System;
using System.Reflection;
using System.Threading;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace Dortelio.Preloader;

internal static class InteropAtomicBridge
{
    internal static bool TryBind(
        IMethodDescriptor source,
        ModuleDefinition module,
        Func<TypeSignature, TypeSignature> rewriteElement,
        out IMethodDescriptor bridge)
    {
        bridge = null;
        // Only static Interlocked members with the standard calling convention are candidates;
        // anything else is left for other handlers.
        if (!InteropRestoredUnmanagedDelegateSupport.IsSystemType(source.DeclaringType, "System.Threading.Interlocked") ||
            !InteropDelegateContracts.HasStandardConvention(source.Signature) ||
            source.Signature!.HasThis)
        {
            return false;
        }

        MethodSignature signature = source.Signature;
        switch ((string)source.Name)
        {
            // Names outside this list are rejected even if Interlocked defines them.
            case "CompareExchange" or "Exchange" or "Increment" or "Decrement" or "Add" or "Read" or "MemoryBarrier":
                break;
            default:
                return false;
        }

        // Reference-typed exchanges are handled first because their element type can be rewritten,
        // unlike the primitive overloads below.
        if (TryGetReferenceElement(source, out TypeSignature element))
        {
            TypeSignature rewrittenElement = rewriteElement(element);
            if (!InteropDelegateContracts.CanBeArgument(rewrittenElement, returnValue: false))
            {
                return false;
            }

            // GetMethod by name alone is unambiguous here because InteropManagedReferenceAtomic
            // declares exactly one CompareExchange and one Exchange.
            MethodInfo managed = typeof(InteropManagedReferenceAtomic).GetMethod(source.Name!)!;
            bridge = ((IMethodDefOrRef)module.DefaultImporter.ImportMethod(managed))
                .MakeGenericInstanceMethod(rewrittenElement);
            return true;
        }

        // The primitive path only supports non-generic calls with at most three parameters, the
        // most any supported overload takes.
        if (signature.GenericParameterCount != 0 || source is MethodSpecification || signature.ParameterTypes.Count > 3)
        {
            return false;
        }

        // A null result means the return type is not a primitive, so no matching overload exists;
        // void is allowed so MemoryBarrier can be bound.
        Type returnType = PrimitiveType(signature.ReturnType);
        if (returnType == null)
        {
            return false;
        }

        Type[] parameterTypes = new Type[signature.ParameterTypes.Count];
        for (int i = 0; i < parameterTypes.Length; i++)
        {
            TypeSignature parameter = signature.ParameterTypes[i];
            ByReferenceTypeSignature byReference = parameter as ByReferenceTypeSignature;
            // By-ref parameters are unwrapped, mapped to a primitive, and then made by-ref again.
            // For example, Add(ref int, int) becomes [int&, int].
            Type primitive = PrimitiveType(byReference?.BaseType ?? parameter);
            if (primitive == null || primitive == typeof(void))
            {
                return false;
            }
            parameterTypes[i] = byReference == null ? primitive : primitive.MakeByRefType();
        }

        // ExactBinding with the rebuilt parameter array selects only the overload whose parameter
        // types match exactly, with no conversions.
        MethodInfo method = typeof(Interlocked).GetMethod(
            source.Name!,
            BindingFlags.Public | BindingFlags.Static | BindingFlags.ExactBinding,
            null,
            parameterTypes,
            null);
        // The return type is checked as well, since two overloads can share parameter types only
        // in principle and the caller's signature must match exactly.
        if (method == null || method.IsGenericMethod || method.ReturnType != returnType)
        {
            return false;
        }

        bridge = module.DefaultImporter.ImportMethod(method);
        return true;
    }

    /// <summary>
    /// Recognises CompareExchange(ref T, T, T) or Exchange(ref T, T) where T is either the method's
    /// own generic parameter or System.Object. The return type and every value parameter must equal
    /// the location type.
    /// </summary>
    private static bool TryGetReferenceElement(IMethodDescriptor source, out TypeSignature element)
    {
        element = null;
        if (source.Name != "CompareExchange" && source.Name != "Exchange")
        {
            return false;
        }

        MethodSignature signature = source.Signature!;
        int required = source.Name == "CompareExchange" ? 3 : 2;
        if (signature.ParameterTypes.Count != required ||
            signature.ParameterTypes[0] is not ByReferenceTypeSignature location)
        {
            return false;
        }

        // Generic means a one-parameter generic method whose location is ref !!0; otherwise only
        // the non-generic object overload qualifies.
        bool generic = signature.GenericParameterCount == 1 &&
            IsMethodParameter(location.BaseType);
        if (!generic &&
            (signature.GenericParameterCount != 0 ||
             location.BaseType is not CorLibTypeSignature objectReference ||
             objectReference.ElementType != ElementType.Object))
        {
            return false;
        }

        if (!SignatureComparer.Default.Equals(location.BaseType, signature.ReturnType))
        {
            return false;
        }
        for (int i = 1; i < required; i++)
        {
            if (!SignatureComparer.Default.Equals(location.BaseType, signature.ParameterTypes[i]))
            {
                return false;
            }
        }

        // For an instantiated generic call the element is the supplied type argument. Otherwise it
        // is the location type itself, which is object or the open !!0.
        if (source is MethodSpecification specification)
        {
            if (!generic || specification.Signature?.TypeArguments.Count != 1)
            {
                return false;
            }
            element = specification.Signature.TypeArguments[0];
        }
        else
        {
            element = location.BaseType;
        }
        return true;
    }

    private static bool IsMethodParameter(TypeSignature type)
    {
        return type is GenericParameterSignature
        {
            ParameterType: GenericParameterType.Method,
            Index: 0
        };
    }

    /// <summary>
    /// Maps CorLib element types to reflection types; any other signature, including string and
    /// object, yields null.
    /// </summary>
    private static Type PrimitiveType(TypeSignature type)
    {
        return type is CorLibTypeSignature value ? value.ElementType switch
        {
            ElementType.Void => typeof(void),
            ElementType.I1 => typeof(sbyte),
            ElementType.U1 => typeof(byte),
            ElementType.I2 => typeof(short),
            ElementType.U2 => typeof(ushort),
            ElementType.I4 => typeof(int),
            ElementType.U4 => typeof(uint),
            ElementType.I8 => typeof(long),
            ElementType.U8 => typeof(ulong),
            ElementType.R4 => typeof(float),
            ElementType.R8 => typeof(double),
            ElementType.I => typeof(IntPtr),
            ElementType.U => typeof(UIntPtr),
            _ => null
        } : null;
    }

    internal static bool TryFillBody(
        MethodDefinition source,
        MethodDefinition target,
        InteropRuntimeReferences imports)
    {
        IMethodDescriptor bridge;
        if (!TryBind(
            source,
            imports.Module,
            _ => target.Signature!.ReturnType,
            out bridge))
        {
            return false;
        }

        FillBody(target, bridge);
        return true;
    }

    internal static void FillBody(MethodDefinition target, IMethodDescriptor bridge)
    {
        // The bridge may be a generic instance, so its signature is instantiated with its own type
        // arguments before comparison.
        GenericContext context = GenericContext.FromMethod(bridge);
        // Throws rather than returns false, because emitting a call to a mismatched bridge would
        // produce invalid IL.
        if (!target.IsStatic ||
            target.Signature!.ParameterTypes.Count != bridge.Signature!.ParameterTypes.Count ||
            !SignatureComparer.Default.Equals(
                target.Signature.ReturnType,
                bridge.Signature.ReturnType.InstantiateGenericTypes(context)))
        {
            throw new InvalidOperationException("The atomic bridge does not match the rewritten method signature.");
        }

        for (int i = 0; i < target.Parameters.Count; i++)
        {
            if (!SignatureComparer.Default.Equals(
                target.Parameters[i].ParameterType,
                bridge.Signature.ParameterTypes[i].InstantiateGenericTypes(context)))
            {
                throw new InvalidOperationException("The atomic bridge does not match the rewritten parameter type.");
            }
        }

        // The instructions are appended to the target's existing body: every argument is pushed in
        // order, the bridge is called, and its result is returned.
        CilInstructionCollection instructions = target.CilMethodBody!.Instructions;
        foreach (Parameter parameter in target.Parameters)
        {
            instructions.Add(CilOpCodes.Ldarg, parameter);
        }
        instructions.Add(CilOpCodes.Call, bridge);
        instructions.Add(CilOpCodes.Ret);
    }
}

/// <summary>
/// Runtime helpers bound in place of Interlocked for reference-typed locations.
/// </summary>
public static class InteropManagedReferenceAtomic
{
    public static T CompareExchange<T>(ref T location, T value, T comparand)
    {
        // When the comparand is not an interop wrapper, plain reference comparison applies, as in
        // Interlocked.
        if (comparand is not Il2CppObjectBase comparandObject)
        {
            return Interlocked.CompareExchange(ref location, value, comparand);
        }

        // A compare-exchange of default with default reads the location atomically without
        // changing it.
        T observed = Interlocked.CompareExchange(ref location, default, default);
        // A stored wrapper counts as matching when InteropNativeReferenceIdentity.AreEqual reports
        // it equal to the comparand, even if it is a different managed instance. The swap then
        // uses the observed instance, because Interlocked compares by reference.
        while (observed is Il2CppObjectBase observedObject &&
            InteropNativeReferenceIdentity.AreEqual(observedObject, comparandObject))
        {
            T previous = Interlocked.CompareExchange(ref location, value, observed);
            // If another thread replaced the value in between, the loop retries with the new
            // value. A null or non-matching value ends the loop without writing.
            if (ReferenceEquals(previous, observed))
            {
                return previous;
            }
            observed = previous;
        }
        return observed;
    }

    public static T Exchange<T>(ref T location, T value)
    {
        return Interlocked.Exchange(ref location, value);
    }
}
