using AsmResolver.DotNet;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

/// <summary>
/// The rules a signature must meet before generated code may pass it through a delegate or a
/// native call, and the CLR delegate shapes that stand for native ones.
/// </summary>
internal static class InteropDelegateContracts
{
    /// <summary>
    /// A plain managed calling convention: no vararg or unmanaged convention, no explicit this and
    /// no sentinel arguments.
    /// </summary>
    internal static bool HasStandardConvention(MethodSignature? signature) =>
        signature is not null
        && signature.CallingConvention == CallingConventionAttributes.Default
        && !signature.ExplicitThis
        && signature.SentinelParameterTypes.Count == 0;

    /// <summary>
    /// Whether a value of the type can cross a delegate or native call as an argument or, with
    /// returnValue, as the result. By-reference values are arguments only; typed references,
    /// pinned locals and function pointers never cross.
    /// </summary>
    internal static bool CanBeArgument(TypeSignature? type, bool returnValue) => type switch
    {
        null => false,
        CorLibTypeSignature { ElementType: ElementType.Void } => returnValue,
        CorLibTypeSignature { ElementType: ElementType.TypedByRef } => false,
        CustomModifierTypeSignature modified => CanBeArgument(modified.BaseType, returnValue),
        ByReferenceTypeSignature reference => !returnValue && CanBeArgument(reference.BaseType, false),
        PinnedTypeSignature or SentinelTypeSignature or FunctionPointerTypeSignature => false,
        _ => type.FullName is not ("System.ArgIterator" or "System.RuntimeArgumentHandle"),
    };

    /// <summary>
    /// Whether a native delegate of the source delegate type can be held by the existing interop
    /// type: both are delegates with the same generic arity and Invoke arity.
    /// </summary>
    internal static bool CanStoreNativeDelegate(TypeDefinition? source, TypeDefinition? existing)
    {
        if (source?.BaseType?.FullName != "System.MulticastDelegate"
            || existing?.BaseType?.FullName != "Il2CppSystem.MulticastDelegate"
            || source.GenericParameters.Count != existing.GenericParameters.Count)
            return false;
        var sourceInvoke = source.Methods.SingleOrDefault(method => method.Name == "Invoke");
        var existingInvoke = existing.Methods.SingleOrDefault(method => method.Name == "Invoke");
        return sourceInvoke?.Signature is { } sourceSignature
            && existingInvoke?.Signature is { } existingSignature
            && HasStandardConvention(sourceSignature)
            && sourceSignature.ParameterTypes.Count == existingSignature.ParameterTypes.Count;
    }

    /// <summary>
    /// The InteropDelegateSupport.Convert instance that turns the managed delegate on the stack
    /// into the native delegate type.
    /// </summary>
    internal static IMethodDescriptor Conversion(ModuleDefinition module, TypeSignature nativeType) =>
        ((IMethodDefOrRef)module.DefaultImporter.ImportMethod(
            typeof(InteropDelegateSupport).GetMethod(nameof(InteropDelegateSupport.Convert))!))
        .MakeGenericInstanceMethod(nativeType);

    /// <summary>
    /// The System.Action or System.Func instance with the Invoke signature's types, for up to 16
    /// parameters whose types can all be generic arguments.
    /// </summary>
    internal static bool TryGetManagedDelegate(ModuleDefinition module, MethodSignature invoke, out TypeSignature managed)
    {
        managed = null!;
        var returns = invoke.ReturnType is not CorLibTypeSignature { ElementType: ElementType.Void };
        var arguments = invoke.ParameterTypes.Concat(returns ? [invoke.ReturnType] : []).ToArray();
        if (!HasStandardConvention(invoke) || invoke.ParameterTypes.Count > 16
            || arguments.Any(argument => argument is ByReferenceTypeSignature or PointerTypeSignature
                or PinnedTypeSignature or FunctionPointerTypeSignature
                || !CanBeArgument(argument, false)))
            return false;
        var open = returns
            ? Type.GetType($"System.Func`{arguments.Length}")!
            : arguments.Length == 0 ? typeof(Action) : Type.GetType($"System.Action`{arguments.Length}")!;
        var type = module.DefaultImporter.ImportType(open);
        managed = arguments.Length == 0
            ? type.ToTypeSignature()
            : new GenericInstanceTypeSignature(type, false, arguments);
        return true;
    }
}
