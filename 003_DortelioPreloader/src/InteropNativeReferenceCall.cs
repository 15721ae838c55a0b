/*
 * Reads native IL2CPP handles that generated wrapper types keep in static IntPtr fields and
 * forwards generated invocations and constructor calls to InvokeCore.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace Dortelio.Preloader;

/// <summary>
/// Resolves generated native-method metadata pointers.
/// </summary>
public static partial class InteropNativeReferenceCall
{
    public static Il2CppObjectBase? Invoke(
        Type declaringType,
        string methodPointerName,
        object? receiver,
        bool virtualDispatch,
        object?[]? arguments)
    {
        // Invoke and Construct differ only in the final flag passed on, and Construct always turns
        // off virtual dispatch.
        return InvokeCore(declaringType, methodPointerName, receiver, virtualDispatch, arguments, false);
    }

    public static void Construct(
        Type declaringType,
        string methodPointerName,
        object? receiver,
        object?[]? arguments)
    {
        InvokeCore(declaringType, methodPointerName, receiver, virtualDispatch: false, arguments, true);
    }

    /// <summary>
    /// Results are cached per type in a weak table, so entries are dropped along with their type,
    /// and per field name with ordinal comparison. Passing declaringType as the factory argument
    /// keeps both lambdas static.
    /// </summary>
    internal static IntPtr ReadMetadataPointer(Type declaringType, string fieldName)
    {
        ArgumentNullException.ThrowIfNull(declaringType);
        ArgumentException.ThrowIfNullOrEmpty(fieldName);

        return metadataPointers
            .GetValue(declaringType, static _ => new ConcurrentDictionary<string, IntPtr>(StringComparer.Ordinal))
            .GetOrAdd(fieldName, static (name, owner) => ResolveMetadataPointer(owner, name), declaringType);
    }

    private static readonly ConditionalWeakTable<Type, ConcurrentDictionary<string, IntPtr>>
        metadataPointers = new();

    /// <summary>
    /// Runs the type's static constructor first so the generated field holds its value. Only a
    /// static IntPtr field declared on the type itself with a nonzero value is accepted. Otherwise
    /// MissingMemberException is thrown, and since GetOrAdd stores nothing on failure, the lookup
    /// is retried on the next call.
    /// </summary>
    private static IntPtr ResolveMetadataPointer(Type declaringType, string fieldName)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(declaringType.TypeHandle);
        const System.Reflection.BindingFlags bindingFlags =
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly;
        if (declaringType.GetField(fieldName, bindingFlags) is { FieldType: var fieldType } &&
            fieldType == typeof(IntPtr) &&
            declaringType.GetField(fieldName, bindingFlags)!.GetValue(null) is IntPtr value &&
            value != IntPtr.Zero)
        {
            return value;
        }

        throw new MissingMemberException(declaringType.FullName, fieldName);
    }
}
