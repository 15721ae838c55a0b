/*
 * Checks that generic instantiations reached from rewritten interop code still meet their CLR
 * constraints, and decides when one restored delegate instantiation may stand in for another
 * through variance. ValidateGenericSignature builds a throwaway translator for a rewritten method
 * and walks the original return and parameter types. For managed-only generic definitions,
 * class/struct/new() flags are checked by SatisfiesSpecialConstraints and type constraints by
 * ProvesManagedBase. ProvesManagedBase searches equality, intrinsic constraints, delegate
 * variance, generic-parameter constraints, interfaces and base types, bounded by depth 32 and a
 * visited set. Failures are recorded through Fail under "managed-generic-contract".
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using static AsmResolver.PE.DotNet.Cil.CilOpCodes;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Finds the method on this type that implements an interface slot, preferring explicit
    /// MethodImplementations entries and requiring exactly one match. Otherwise it looks for a
    /// unique public virtual instance method with the same name and signature, returning null when
    /// the match is missing or ambiguous.
    /// </summary>
    private static AsmResolver.DotNet.MethodDefinition FindDirectInterfaceImplementation(TypeDefinition type, IMethodDescriptor slot)
    {
        var matches = type.MethodImplementations
            .Where(entry => SignatureComparer.Default.Equals(entry.Declaration, slot))
            .ToArray();
        // Once any explicit entry names the slot, implicit matching is skipped, even when that
        // entry is rejected: two entries, an unresolvable body, or a body declared on another type
        // all yield null.
        if (matches.Length > 0)
            return matches.Length == 1
                && matches[0].Body?.Resolve() is { } explicitBody
                && explicitBody.DeclaringType == type
                && !explicitBody.IsStatic
                && !explicitBody.IsAbstract
                && SignatureComparer.Default.Equals(explicitBody.Signature, slot.Signature)
                    ? explicitBody : null;
        var implicitMatches = type.Methods.Where(method =>
            method.IsPublic && method.IsVirtual && !method.IsStatic && !method.IsAbstract
            && method.Name == slot.Name && SignatureComparer.Default.Equals(method.Signature, slot.Signature))
            .ToArray();
        return implicitMatches.Length == 1 ? implicitMatches[0] : null;
    }

    /// <summary>
    /// The variance proof must hold both for the signatures as written and for their
    /// resolver-resolved forms, each starting with a fresh visited set.
    /// </summary>
    private bool CanAssignRestoredDelegate(TypeSignature source, TypeSignature destination) =>
        source is GenericInstanceTypeSignature && destination is GenericInstanceTypeSignature
        && ProvesRestoredDelegateVariance(source, destination, new(),0)
        && ProvesRestoredDelegateVariance(resolver.Resolve(source),
            resolver.Resolve(destination), new(),0);

    /// <summary>
    /// Both sides must map to the same restored delegate owner with the same rewritten flag and
    /// full arity. Each type argument is either equal or is proved through the parameter's
    /// variance. With D&lt;out T&gt;, D&lt;string&gt; to D&lt;object&gt; asks
    /// ProvesManagedBase(string, object). With D&lt;in T&gt;, the direction is swapped.
    /// </summary>
    private bool ProvesRestoredDelegateVariance(TypeSignature argument, TypeSignature required,
        HashSet<string> visited, int depth)
    {
        if (depth > 32 || argument is not GenericInstanceTypeSignature value
            || required is not GenericInstanceTypeSignature expected) return false;
        var owner = RestoredDelegateOwner(value, out var rewritten);
        if (owner == null || RestoredDelegateOwner(expected, out var expectedRewritten) != owner
            || rewritten != expectedRewritten
            || value.TypeArguments.Count != owner.NewType.GenericParameters.Count
            || expected.TypeArguments.Count != value.TypeArguments.Count) return false;
        for (var i = 0; i < value.TypeArguments.Count; i++)
        {
            // Only the three defined variance values are accepted; any other value of the mask
            // fails the proof.
            var variance = owner.NewType.GenericParameters[i].Attributes
                & AsmResolver.PE.DotNet.Metadata.Tables.GenericParameterAttributes.VarianceMask;
            if (variance != AsmResolver.PE.DotNet.Metadata.Tables.GenericParameterAttributes.NonVariant
                && variance != AsmResolver.PE.DotNet.Metadata.Tables.GenericParameterAttributes.Covariant
                && variance != AsmResolver.PE.DotNet.Metadata.Tables.GenericParameterAttributes.Contravariant)
                return false;
            var provider = value.TypeArguments[i];
            var demanded = expected.TypeArguments[i];
            if (SignatureComparer.Default.Equals(provider, demanded)) continue;
            // Unequal arguments need a variant parameter, and both arguments must be reference
            // types, because the CLR applies variance only to reference types.
            if (variance == AsmResolver.PE.DotNet.Metadata.Tables.GenericParameterAttributes.NonVariant
                || !IsDelegateVarianceReference(provider, rewritten)
                || !IsDelegateVarianceReference(demanded, expectedRewritten))
                return false;
            // Each argument gets its own copy of the visited pairs, so pairs explored while
            // proving one argument do not block a sibling argument.
            var recursive = new HashSet<string>(visited, StringComparer.Ordinal);
            var compatible = variance == AsmResolver.PE.DotNet.Metadata.Tables
                .GenericParameterAttributes.Contravariant
                ? ProvesManagedBase(demanded, provider, recursive, depth + 1, rewritten)
                : ProvesManagedBase(provider, demanded, recursive, depth + 1, rewritten);
            if (!compatible) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the mapped source context when the instance belongs to a restored managed delegate,
    /// or null otherwise. rewritten is true when the generic type already resolves to the restored
    /// new type. It is false when only the resolver's raw mapping of the open type leads there, and
    /// false whenever null is returned.
    /// </summary>
    private InteropTypeContext RestoredDelegateOwner(
        GenericInstanceTypeSignature type, out bool rewritten)
    {
        rewritten = false;
        if (type.IsValueType) return null;
        var source = FindMappedSourceOwner(type);
        if (!InteropRestoredManagedDelegateSupport.IsRestored(source)) return null;
        rewritten = type.GenericType.Resolve() == source.NewType;
        return rewritten || resolver.ResolveRaw(
            type.GenericType.ToTypeSignature(), true)?.Resolve() == source.NewType
                ? source : null;
    }

    /// <summary>
    /// Accepts only non-array reference types that IsDelegateReferenceType allows: generic
    /// parameters, string, object, or named and generic types that resolve to a non-value type.
    /// Unresolvable named types are rejected.
    /// </summary>
    private bool IsDelegateVarianceReference(TypeSignature type, bool rewritten) =>
        type is not ArrayBaseTypeSignature
        && IsDelegateReferenceType(type, rewritten)
        && (type is GenericParameterSignature
            || type is CorLibTypeSignature { ElementType:
                AsmResolver.PE.DotNet.Metadata.Tables.ElementType.String
                or AsmResolver.PE.DotNet.Metadata.Tables.ElementType.Object }
            || ((type is TypeDefOrRefSignature || type is GenericInstanceTypeSignature)
                && type.Resolve() is { IsValueType: false }));

    /// <summary>
    /// Static entry point that validates a rewritten method's signature. Using &amp;= keeps
    /// checking the remaining parameters after a failure. reason is whatever failure the validator
    /// recorded, and null when none was recorded.
    /// </summary>
    internal static bool ValidateGenericSignature(AsmResolver.DotNet.MethodDefinition original,
        AsmResolver.DotNet.MethodDefinition rewritten, InteropTypeContext owner,
        InteropRuntimeReferences imports, out string reason)
    {
        var validator = new InteropMethodTranslator(rewritten, owner, imports) { sourceMethod = original };
        var valid = validator.ValidateManagedGenericUse(original.Signature.ReturnType);
        foreach (var parameter in original.Signature.ParameterTypes)
            valid &= validator.ValidateManagedGenericUse(parameter);
        reason = validator.failure?.Detail;
        return valid;
    }

    /// <summary>
    /// Type specifications are peeled to their element type, so arrays and by-refs of a generic are
    /// checked. Type arguments are validated depth-first before the outer instance. Only
    /// definitions the restoration plan marks as managed-only get constraint checks.
    /// </summary>
    private bool ValidateManagedGenericUse(TypeSignature source)
    {
        if (source is TypeSpecificationSignature spec)
            return ValidateManagedGenericUse(spec.BaseType);
        if (source is not GenericInstanceTypeSignature value) return true;
        foreach (var argument in value.TypeArguments)
            if (!ValidateManagedGenericUse(argument)) return false;
        if (!InteropRestorationPlan.For(context).IsManagedOnlyDefinition(
            value.GenericType.ToTypeSignature())) return true;
        // Constraints are checked against the restored declaration, so the resolved instance must
        // have a definition whose arity matches its arguments.
        var resolved = resolver.Resolve(source) as GenericInstanceTypeSignature;
        var definition = resolved?.GenericType.Resolve();
        if (definition == null || definition.GenericParameters.Count != resolved.TypeArguments.Count)
            return Fail("managed-generic-contract",
                "The restored generic declaration or arity is unavailable.", currentInstruction, source);
        // The substitution lets a constraint such as T : IComparable<U> be instantiated with the
        // actual arguments before comparison.
        var substitution = GenericContext.FromType(resolved);
        for (var i = 0; i < definition.GenericParameters.Count; i++)
        {
            var parameter = definition.GenericParameters[i];
            var argument = resolved.TypeArguments[i];
            // Only the class, struct and new() bits are passed on; variance bits are not
            // constraints and are ignored here.
            var flags = parameter.Attributes & (AsmResolver.PE.DotNet.Metadata.Tables
                .GenericParameterAttributes.ReferenceTypeConstraint
                | AsmResolver.PE.DotNet.Metadata.Tables.GenericParameterAttributes.NotNullableValueTypeConstraint
                | AsmResolver.PE.DotNet.Metadata.Tables.GenericParameterAttributes.DefaultConstructorConstraint);
            if (!SatisfiesSpecialConstraints(argument, flags)
                || parameter.Constraints.Any(constraint =>
                    !ProvesManagedBase(
                        argument, constraint.Constraint.ToTypeSignature().InstantiateGenericTypes(substitution),
                        new HashSet<string>(StringComparer.Ordinal), 0)))
                return Fail("managed-generic-contract",
                    "A restored helper argument does not prove its CLR class/struct/new() constraints.",
                    currentInstruction, source);
        }
        return true;
    }

    /// <summary>
    /// Maps a !n or !!n reference onto the rewritten method or the owner's new type, returning null
    /// when the index is past the declared count.
    /// </summary>
    private GenericParameter TargetGenericParameter(GenericParameterSignature signature)
    {
        var parameters = signature.ParameterType == GenericParameterType.Method
            ? target.GenericParameters : ownerType.NewType.GenericParameters;
        return signature.Index < parameters.Count ? parameters[signature.Index] : null;
    }

    /// <summary>
    /// Method-level counterpart of ValidateManagedGenericUse. Calls without a MethodSpecification
    /// have no type arguments and pass. Otherwise each method type argument is checked against the
    /// restored definition's flags and constraints, instantiated through the call's substitution.
    /// </summary>
    private bool ValidateManagedMethodUse(AsmResolver.DotNet.MethodDefinition definition, IMethodDescriptor call)
    {
        if (call is not MethodSpecification specification) return true;
        if (definition.GenericParameters.Count != specification.Signature.TypeArguments.Count)
            return Fail("managed-generic-contract",
                "The restored method generic arity does not match.", currentInstruction);
        var substitution = GenericContext.FromMethod(call);
        for (var i = 0; i < definition.GenericParameters.Count; i++)
        {
            var parameter = definition.GenericParameters[i];
            var argument = specification.Signature.TypeArguments[i];
            if (!SatisfiesSpecialConstraints(argument, parameter.Attributes & (AsmResolver.PE.DotNet.Metadata.Tables
                    .GenericParameterAttributes.ReferenceTypeConstraint
                    | AsmResolver.PE.DotNet.Metadata.Tables.GenericParameterAttributes.NotNullableValueTypeConstraint
                    | AsmResolver.PE.DotNet.Metadata.Tables.GenericParameterAttributes.DefaultConstructorConstraint))
                || parameter.Constraints.Any(constraint => !ProvesManagedBase(
                    argument, constraint.Constraint.ToTypeSignature().InstantiateGenericTypes(substitution),
                    new HashSet<string>(StringComparer.Ordinal), 0)))
                return Fail("managed-generic-contract",
                    "The restored method argument does not prove its CLR constraints.", currentInstruction);
        }
        return true;
    }

    /// <summary>
    /// For a generic-parameter argument, the parameter's own declared flags must include every
    /// required flag. A struct constraint counts as new(), so a T : struct satisfies new(). An
    /// unknown parameter has no flags and fails any nonzero requirement.
    /// </summary>
    private bool SatisfiesSpecialConstraints(TypeSignature argument,
        AsmResolver.PE.DotNet.Metadata.Tables.GenericParameterAttributes flags)
    {
        if (flags == 0) return true;
        if (argument is GenericParameterSignature bound)
        {
            var declared = TargetGenericParameter(bound)?.Attributes ?? default;
            if ((declared & AsmResolver.PE.DotNet.Metadata.Tables.GenericParameterAttributes.NotNullableValueTypeConstraint) != 0)
                declared |= AsmResolver.PE.DotNet.Metadata.Tables.GenericParameterAttributes.DefaultConstructorConstraint;
            return (declared & flags) == flags;
        }
        if ((flags & AsmResolver.PE.DotNet.Metadata.Tables.GenericParameterAttributes.ReferenceTypeConstraint) != 0
            && argument.IsValueType) return false;
        // Nullable<T> is a value type but does not satisfy the CLR struct constraint, so it is
        // rejected explicitly.
        if ((flags & AsmResolver.PE.DotNet.Metadata.Tables.GenericParameterAttributes.NotNullableValueTypeConstraint) != 0
            && (!argument.IsValueType || (argument is GenericInstanceTypeSignature nullable
                && nullable.GenericType.FullName == "System.Nullable`1"))) return false;
        // Value types always satisfy new(). A reference type must resolve to a non-abstract type
        // with a public parameterless instance constructor.
        if ((flags & AsmResolver.PE.DotNet.Metadata.Tables.GenericParameterAttributes.DefaultConstructorConstraint) != 0
            && !argument.IsValueType
            && !(argument.Resolve() is { IsAbstract: false } instantiable
                && instantiable.Methods.Any(method => method.IsConstructor && !method.IsStatic
                    && method.IsPublic && method.Signature.ParameterTypes.Count == 0))) return false;
        return true;
    }

    /// <summary>
    /// Proves that argument equals, inherits from or implements required. rewritten selects whether
    /// generic parameters are looked up on the rewritten target or on the original source method. A
    /// required intrinsic object constraint is always met.
    /// </summary>
    private bool ProvesManagedBase(TypeSignature argument, TypeSignature required,
        HashSet<string> visited, int depth, bool rewritten = true)
    {
        if (depth > 32 || argument == null || required == null) return false;
        if (SignatureComparer.Default.Equals(argument, required)) return true;
        if (InteropRestoredGenericSupport.GetIntrinsicConstraint(required) == typeof(object))
            return true;
        // The visited key is the pair of full names. A repeated pair returns false, which breaks
        // cycles but also stops the same pair from being retried along another path.
        if (!visited.Add(argument.FullName + " -> " + required.FullName)) return false;
        if (ProvesRestoredDelegateVariance(argument, required, visited, depth)) return true;
        if (argument is GenericParameterSignature variable)
        {
            // Method-level parameters come from the method itself; type-level parameters come from
            // its declaring or new type.
            var parameters = (rewritten ? target : sourceMethod).GenericParameters;
            var owner = rewritten ? ownerType.NewType : sourceMethod.DeclaringType;
            var variableParameters = variable.ParameterType == GenericParameterType.Method
                ? parameters : owner.GenericParameters;
            // The uint cast also treats a negative index as out of range.
            var parameter = (uint)variable.Index < variableParameters.Count
                ? variableParameters[variable.Index] : null;
            if (parameter == null)
                return false;
            // A parameter constrained to struct proves a required ValueType. Otherwise it succeeds
            // only if one of its own constraints proves the requirement.
            if (InteropRestoredGenericSupport.GetIntrinsicConstraint(required) == typeof(ValueType)
                && (parameter.Attributes
                    & AsmResolver.PE.DotNet.Metadata.Tables.GenericParameterAttributes.NotNullableValueTypeConstraint) != 0)
                return true;
            return parameter.Constraints.Any(constraint =>
                ProvesManagedBase(constraint.Constraint?.ToTypeSignature(), required,
                    visited, depth + 1, rewritten));
        }
        if (InteropRestoredGenericSupport.GetIntrinsicConstraint(required) == typeof(ValueType)
            && argument.IsValueType)
            return true;
        var type = argument.Resolve();
        if (type != null)
            foreach (var interfaceReference in type.Interfaces)
            {
                // Interfaces of a generic instance are instantiated with its arguments, so
                // List<int>'s IList<T> becomes IList<int> before comparison.
                var contract = interfaceReference.Interface.ToTypeSignature();
                if (argument is GenericInstanceTypeSignature instantiated)
                    contract = contract.InstantiateGenericTypes(
                        GenericContext.FromType(instantiated));
                if (ProvesManagedBase(contract, required, visited, depth + 1, rewritten))
                    return true;
            }
        var baseType = type?.BaseType?.ToTypeSignature();
        if (baseType != null && argument is GenericInstanceTypeSignature concrete)
            baseType = baseType.InstantiateGenericTypes(GenericContext.FromType(concrete));
        // Climbs the base-type chain; a type with no base yields null, which the guard at the top
        // turns into false.
        return ProvesManagedBase(baseType, required, visited, depth + 1, rewritten);
    }
}
