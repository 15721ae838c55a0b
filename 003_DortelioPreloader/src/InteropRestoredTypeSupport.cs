/*
 * Predicates and helpers over AsmResolver metadata. They test whether a type is a plain concrete
 * subclass of System.Exception, read a type's assembly name without a ".dll" suffix, map four
 * core-library modifier types to their runtime Type, and strip custom modifiers from a signature.
 */
using System;
using System.Linq;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal static class InteropRestoredTypeSupport {
    /// <summary>
    /// True only for a concrete, non-generic class whose base is System.Exception, that declares no
    /// interfaces, and whose every method is non-virtual with an IL body. A method fails if it is
    /// P/Invoke, an internal call, or has any non-IL code type set within CodeTypeMask.
    /// </summary>
    internal static bool IsManagedException(TypeDefinition type) =>
        !type.IsInterface &&
        !type.IsValueType &&
        !type.IsAbstract &&
        type.GenericParameters.Count == 0 &&
        InteropRestoredUnmanagedDelegateSupport.IsSystemType(type.BaseType, "System.Exception") &&
        type.Interfaces.Count == 0 &&
        type.Methods.All(method =>
            !method.IsVirtual &&
            !method.IsAbstract &&
            !method.IsPInvokeImpl &&
            method.HasMethodBody &&
            (method.ImplAttributes & (MethodImplAttributes.CodeTypeMask | MethodImplAttributes.InternalCall)) == 0);

    /// <summary>
    /// Reads the name through the signature's scope, so "Foo.dll" becomes "Foo" and other names
    /// pass through unchanged; a null at any step yields null.
    /// </summary>
    internal static string? GetAssemblyName(TypeSignature? type) => type?.Scope?.GetAssembly()?.Name?.Value switch {
        { } name when name.EndsWith(".dll", StringComparison.Ordinal) => name[..^4],
        var name => name,
    };

    /// <summary>
    /// Every type argument of the instance is a built-in corlib type (primitive, string, object).
    /// </summary>
    internal static bool IsBuiltInGenericTypeArgument(GenericInstanceTypeSignature type) =>
        type.TypeArguments.All(argument => argument is CorLibTypeSignature);

    internal static Type? GetModifierType(ITypeDefOrRef type) {
        // A null type or one outside these core assemblies returns null before FullName is read,
        // so the null-forgiving access below cannot see null.
        if (GetAssemblyName(type?.ToTypeSignature()) is not ("mscorlib" or "netstandard" or "System.Runtime" or "System.Private.CoreLib" or "System.Runtime.InteropServices"))
            return null;

        return type!.FullName switch {
            "System.Runtime.CompilerServices.IsVolatile" => typeof(System.Runtime.CompilerServices.IsVolatile),
            "System.Runtime.CompilerServices.IsReadOnlyAttribute" => typeof(System.Runtime.CompilerServices.IsReadOnlyAttribute),
            "System.Runtime.InteropServices.InAttribute" => typeof(System.Runtime.InteropServices.InAttribute),
            "System.Runtime.InteropServices.OutAttribute" => typeof(System.Runtime.InteropServices.OutAttribute),
            _ => null,
        };
    }

    internal static TypeSignature StorageType(TypeSignature type) {
        // Loops because modifiers nest; for example, modreq(A) modopt(B) int32 unwraps twice to
        // int32.
        while (type is CustomModifierTypeSignature custom)
            type = custom.BaseType;
        return type;
    }
}
