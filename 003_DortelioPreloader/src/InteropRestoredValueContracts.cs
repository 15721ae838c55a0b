/*
 * Decides whether a virtual instance method on a non-enum struct can be carried over to a target
 * struct, and adjusts the copy's flags and interface wiring. CanRestore is the gate.
 * RewriteAttributes then keeps override flags only for GetHashCode/ToString overrides and strips
 * them from new-slot methods. AttachInterface may restore Virtual|Final|NewSlot when the source
 * implements IDisposable, IEquatable<T> or IComparable<T> from a core assembly. In that case it
 * adds the matching interface and an explicit MethodImpl to the target type.
 */
using System;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal static class InteropRestoredValueContracts {
    /// <summary>
    /// Accepts only a concrete, non-static, IL-bodied virtual instance method on a struct with the
    /// standard calling convention. It must also be either a ValueType override of
    /// GetHashCode/ToString or a new slot.
    /// </summary>
    internal static bool CanRestore(MethodDefinition source, TypeDefinition target) =>
        source.DeclaringType!.IsValueType &&
        !source.DeclaringType.IsEnum&&
        target.IsValueType &&
        !target.IsEnum &&
        source.IsVirtual &&
        !source.IsStatic &&
        !source.IsAbstract &&
        source.HasMethodBody &&
        !source.IsPInvokeImpl &&
        (source.ImplAttributes & MethodImplAttributes.InternalCall) == 0 &&
        InteropDelegateContracts.HasStandardConvention(source.Signature!) &&
        source.Signature!.HasThis &&
        (IsObjectOverride(source) || source.IsNewSlot);

    /// <summary>
    /// Override flags are kept so the copy still overrides the ValueType slot. Any other method
    /// becomes non-virtual here, and AttachInterface re-adds the flags only if it wires an
    /// interface.
    /// </summary>
    internal static MethodAttributes RewriteAttributes(MethodDefinition source, MethodAttributes attributes) =>
        IsObjectOverride(source) ? attributes : attributes & ~(MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.NewSlot | MethodAttributes.CheckAccessOnOverride);

    internal static void AttachInterface(MethodDefinition source, MethodDefinition target, ModuleDefinition module) {
        // Generic methods and generic source or target types are never wired.
        if (!source.IsNewSlot ||
            source.Signature!.GenericParameterCount != 0 ||
            source.DeclaringType!.GenericParameters.Count != 0 ||
            target.DeclaringType!.GenericParameters.Count != 0)
            return;

        // Tries each declared interface in order; the first one that qualifies is attached and the
        // method returns, so at most one interface is wired per call.
        foreach (var implementation in source.DeclaringType!.Interfaces) {
            var contractSignature = implementation.Interface!.ToTypeSignature();
            // A generic instance is reduced to its definition so the assembly and FullName checks
            // see, for example, "System.IEquatable`1" rather than the closed form.
            var contractDefinition = contractSignature is GenericInstanceTypeSignature instance
                ? instance.GenericType.ToTypeSignature()
                : contractSignature;
            var assembly = InteropRestoredTypeSupport.GetAssemblyName(contractDefinition);
            if (assembly is not ("mscorlib" or "netstandard" or "System.Runtime" or "System.Private.CoreLib"))
                continue;

            Type rewrittenDefinition;
            string memberName;
            if (contractDefinition.FullName == "System.IDisposable" && contractSignature is not GenericInstanceTypeSignature &&
                source.Signature.ReturnType.ElementType == ElementType.Void && source.Parameters.Count == 0) {
                rewrittenDefinition = typeof(IDisposable);
                memberName = nameof(IDisposable.Dispose);
            } else if (contractSignature is GenericInstanceTypeSignature { TypeArguments.Count: 1 } generic &&
                SignatureComparer.Default.Equals(generic.TypeArguments[0], source.DeclaringType.ToTypeSignature()) &&
                source.Parameters.Count == 1 &&
                SignatureComparer.Default.Equals(source.Parameters[0].ParameterType, generic.TypeArguments[0]) &&
                SignatureComparer.Default.Equals(target.Parameters[0].ParameterType, target.DeclaringType.ToTypeSignature())) {
                if (contractDefinition.FullName == "System.IEquatable`1" && source.Signature.ReturnType.ElementType == ElementType.Boolean) {
                    rewrittenDefinition = typeof(IEquatable<>);
                    memberName = nameof(IEquatable<object>.Equals);
                } else if (contractDefinition.FullName == "System.IComparable`1" && source.Signature.ReturnType.ElementType == ElementType.I4) {
                    rewrittenDefinition = typeof(IComparable<>);
                    memberName = nameof(IComparable<object>.CompareTo);
                } else {
                    continue;
                }
            } else {
                continue;
            }

            // Skips the interface unless this method is its implementation, explicitly or
            // implicitly.
            if (!Implements(source, contractSignature, memberName))
                continue;
            var importer = module.DefaultImporter;
            var rewritten = importer.ImportTypeSignature(rewrittenDefinition);
            // Closes the open definition over the target struct, so IEquatable<> becomes
            // IEquatable<Target>.
            if (rewrittenDefinition.IsGenericTypeDefinition)
                rewritten = new GenericInstanceTypeSignature(rewritten.ToTypeDefOrRef()!, isValueType: false, target.DeclaringType.ToTypeSignature());
            var method = importer.ImportMethod(rewrittenDefinition.GetMethod(memberName)!);
            // References the member on the constructed interface while reusing the signature
            // imported from the open definition's method.
            var body = new MemberReference(rewritten.ToTypeDefOrRef(), memberName, method.Signature);
            // The interface is added only if the target does not already list an equal signature.
            if (!target.DeclaringType.Interfaces.Any(existing => SignatureComparer.Default.Equals(existing.Interface!.ToTypeSignature(), rewritten)))
                target.DeclaringType.Interfaces.Add(new InterfaceImplementation(rewritten.ToTypeDefOrRef()));
            // A MethodImpl body must be virtual; Final and NewSlot keep it a sealed interface
            // implementation rather than an override.
            target.Attributes |= MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.NewSlot;
            target.DeclaringType.MethodImplementations.Add(new MethodImplementation(body, target));
            return;
        }
    }

    /// <summary>
    /// True for a public, non-generic, parameterless, non-new-slot GetHashCode returning int or
    /// ToString returning string on a type whose base is System.ValueType.
    /// </summary>
    private static bool IsObjectOverride(MethodDefinition method) =>
        !method.IsNewSlot &&
        method.IsPublic &&
        method.Signature!.GenericParameterCount == 0 &&
        method.Parameters.Count == 0 &&
        method.DeclaringType?.BaseType?.FullName == "System.ValueType" &&
        (method.Name == "GetHashCode" && method.Signature.ReturnType.ElementType == ElementType.I4 ||
         method.Name == "ToString" && method.Signature.ReturnType.ElementType == ElementType.String);

    /// <summary>
    /// If the type has explicit MethodImpls for this member on this contract, there must be exactly
    /// one and it must resolve to this method. Otherwise a public method with the member's name
    /// counts as an implicit implementation.
    /// </summary>
    private static bool Implements(MethodDefinition method, TypeSignature contract, string member) {
        var explicit_ = method.DeclaringType!.MethodImplementations
            .Where(implementation => implementation.Declaration.Name == member &&
                SignatureComparer.Default.Equals(implementation.Declaration.DeclaringType!.ToTypeSignature(), contract))
            .ToArray();
        if (explicit_.Length > 0)
            return explicit_.Length == 1 && explicit_[0].Body.Resolve() == method;
        return method.IsPublic && method.Name == member;
    }
}
