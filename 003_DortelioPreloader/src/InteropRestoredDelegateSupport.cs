/*
 * Checks delegate type definitions against the shape the CLR requires of a delegate and
 * re-declares passing ones as new types in a target module. One class handles delegates without
 * UnmanagedFunctionPointerAttribute; their generic parameters are allowed and their variance is
 * checked against the Invoke signature. The other handles delegates with exactly one such
 * attribute and only scalar primitive signatures. In each class, TryDescribe returns false with a
 * reason, and Declare throws that reason as InvalidOperationException. For managed delegates,
 * Declare builds only the type shell and DeclareMembers later binds and adds the constructor and
 * Invoke; the unmanaged Declare emits both members at once.
 */
using System;
using System.Linq;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal static class InteropRestoredManagedDelegateSupport
{
    /// <summary>
    /// On failure, invoke is null and reason explains why; on success, invoke is the source Invoke
    /// method and reason is null.
    /// </summary>
    internal static bool TryDescribe(TypeDefinition type, out MethodDefinition invoke, out string reason)
    {
        invoke = null;
        // The reason is preset so every early false return carries it; only a variance failure
        // replaces it with a more specific message.
        reason = "managed-delegate-contract: A CLR delegate requires an ordinary runtime constructor/Invoke without native marshalling attributes.";
        // Any UnmanagedFunctionPointerAttribute sends the type to the unmanaged class, so the two
        // TryDescribe methods never both accept a type. A delegate declared inside an enum is
        // rejected.
        if (!InteropRestoredUnmanagedDelegateSupport.IsSystemType(type.BaseType, "System.MulticastDelegate") ||
            !type.IsSealed ||
            type.IsAbstract ||
            type.Interfaces.Count != 0 ||
            type.Fields.Count != 0 ||
            type.NestedTypes.Count != 0 ||
            type.DeclaringType?.IsEnum == true ||
            HasNativeConvention(type))
            return false;
        // Exactly one instance constructor and one method named Invoke are accepted, and both must
        // pass IsRuntimeMember. A second overload named Invoke makes the type fail.
        MethodDefinition[] constructors = type.Methods.Where(method => method.IsConstructor && !method.IsStatic).ToArray();
        MethodDefinition[] invokes = type.Methods.Where(method => method.Name == "Invoke").ToArray();
        if (constructors.Length != 1 ||
            invokes.Length != 1 ||
            !InteropRestoredUnmanagedDelegateSupport.IsRuntimeMember(constructors[0]) ||
            !InteropRestoredUnmanagedDelegateSupport.IsRuntimeMember(invokes[0]))
            return false;
        MethodSignature constructor = constructors[0].Signature;
        // The constructor must be void(object, native int), the standard delegate constructor.
        // Besides it and Invoke, only methods named BeginInvoke or EndInvoke are tolerated, and
        // neither is copied by DeclareMembers. Parameters carrying marshalling descriptors or
        // default constants are rejected.
        if (constructor.ReturnType.ElementType != ElementType.Void ||
            constructor.ParameterTypes.Count != 2 ||
            constructor.ParameterTypes[0] is not CorLibTypeSignature { ElementType: ElementType.Object } ||
            constructor.ParameterTypes[1] is not CorLibTypeSignature { ElementType: ElementType.I } ||
            !invokes[0].IsVirtual ||
            type.Methods.Any(method => method != constructors[0] &&
                                       method != invokes[0] &&
                                       method.Name != "BeginInvoke" &&
                                       method.Name != "EndInvoke") ||
            new[] { constructors[0], invokes[0] }.Any(method =>
                method.ParameterDefinitions.Any(parameter =>
                    parameter.MarshalDescriptor is not null ||
                    (parameter.Attributes & ParameterAttributes.HasFieldMarshal) != 0 ||
                    parameter.Constant is not null)))
            return false;
        // The source's own Invoke signature is checked with nativeArrays false, so array elements
        // keep the variance position of the array itself.
        if (!ValidateVariance(
                type,
                invokes[0].Signature!,
                definition => definition.Resolve(),
                false,
                out reason))
            return false;
        invoke = invokes[0];
        reason = null;
        return true;
    }
    internal static bool HasNativeConvention(TypeDefinition type)
    {
        return type.CustomAttributes.Any(attribute =>
            InteropRestoredUnmanagedDelegateSupport.IsSystemType(
                attribute.Constructor?.DeclaringType,
                "System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute"));
    }
    /// <summary>
    /// A null context yields false, because IsSystemType gets a null type and compares a null full
    /// name. Only contexts with no OriginalType, meaning types that exist only in the new assembly,
    /// qualify.
    /// </summary>
    internal static bool IsRestored(InteropTypeContext type)
    {
        return type?.OriginalType is null &&
               InteropRestoredUnmanagedDelegateSupport.IsSystemType(type?.NewType.BaseType, "System.MulticastDelegate") &&
               !HasNativeConvention(type.NewType);
    }
    internal static TypeDefinition Declare(InteropAssemblyContext assembly, TypeDefinition source)
    {
        if (!TryDescribe(source, out MethodDefinition invoke, out string reason))
            throw new InvalidOperationException(reason);
        var module = assembly.NewAssembly.ManifestModule;
        // NotPublic is the zero visibility value, so the result is Public for a top-level source
        // and NestedPublic for a nested one; nesting itself is not set here.
        var attributes = TypeAttributes.NotPublic | TypeAttributes.Sealed |
                         (source.DeclaringType is null ? TypeAttributes.Public : TypeAttributes.NestedPublic);
        var result = new TypeDefinition(
            source.Namespace,
            source.Name,
            attributes,
            module.DefaultImporter.ImportType(typeof(MulticastDelegate)));
        // Each generic parameter keeps its attributes, including variance flags, so
        // ValidateVariance in DeclareMembers sees the same variance as the source; only the name
        // passes through MakeValidInSource.
        foreach (var parameter in source.GenericParameters)
            result.GenericParameters.Add(new GenericParameter(
                InteropNaming.MakeValidInSource(parameter.Name),
                parameter.Attributes));
        return result;
    }
    internal static void DeclareMembers(TypeDefinition source, TypeDefinition target, InteropUnstripTypeResolver resolver)
    {
        // The source is validated again because DeclareMembers runs separately from Declare and
        // needs the source Invoke method.
        if (!TryDescribe(source, out MethodDefinition sourceInvoke, out string validationReason))
            throw new InvalidOperationException(validationReason);
        var module = target.DeclaringModule;
        // Every type in Invoke goes through the resolver; an unresolved type aborts with the
        // delegate and type names instead of emitting a broken signature.
        TypeSignature Bind(TypeSignature type) => resolver.Resolve(type)
            ?? throw new InvalidOperationException("A planned CLR delegate signature could not be bound: " + source.FullName + ": " + type.FullName);
        // The constructor has the runtime-supplied shape void(object, IntPtr) and no body,
        // matching what TryDescribe required of the source.
        target.Methods.Add(new MethodDefinition(
            ".ctor",
            MethodAttributes.HideBySig |
            MethodAttributes.RuntimeSpecialName | MethodAttributes.SpecialName | MethodAttributes.Public,
            MethodSignature.CreateInstance(
                module.CorLibTypeFactory.Void,
                module.CorLibTypeFactory.Object,
                module.CorLibTypeFactory.IntPtr))
        {
            ImplAttributes = MethodImplAttributes.Runtime | MethodImplAttributes.Managed
        });
        MethodDefinition invoke = new(
            "Invoke",
            MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Virtual | MethodAttributes.Public,
            MethodSignature.CreateInstance(Bind(sourceInvoke.Signature!.ReturnType)))
        {
            ImplAttributes = MethodImplAttributes.Runtime | MethodImplAttributes.Managed
        };
        // Parameters are copied in source order; a parameter without a definition row gets default
        // attributes.
        foreach (Parameter parameter in sourceInvoke.Parameters)
            InteropMethodDeclarations.AddParameter(
                invoke,
                Bind(parameter.ParameterType),
                parameter.Name,
                parameter.Definition?.Attributes ?? default(ParameterAttributes));
        // Binding can map a source type to a different generic instance, whose variance might no
        // longer fit. Invoke is added only after this check, so a failure leaves the target
        // holding just the constructor.
        if (!ValidateVariance(target, invoke.Signature!, definition => definition.Resolve(), false, out string varianceReason))
            throw new InvalidOperationException(
                "A planned CLR delegate variance contract changed during binding: " + source.FullName + ": " +
                varianceReason);
        target.Methods.Add(invoke);
    }
    /// <summary>
    /// Returns true at once if no generic parameter of owner is variant, so invariant and
    /// non-generic delegates skip the signature walk. Otherwise the return type must be
    /// covariant-safe and each parameter contravariant-safe. resolveDefinition maps generic
    /// instance types to definitions; a null result fails the check.
    /// </summary>
    internal static bool ValidateVariance(TypeDefinition owner, MethodSignature signature,
        Func<ITypeDefOrRef, TypeDefinition> resolveDefinition, bool nativeArrays,
        out string reason)
    {
        reason = null;
        bool hasVariance = false;
        foreach (GenericParameter parameter in owner.GenericParameters)
        {
            var value = parameter.Attributes & GenericParameterAttributes.VarianceMask;
            // VarianceMask keeps two bits, so the value with both set is the one combination
            // IsVariance rejects.
            if (!IsVariance(value)) { reason = "managed-delegate-variance: Invalid variance flags on " + parameter.Name; return false; }
            hasVariance |= value != GenericParameterAttributes.NonVariant;
        }
        if (!hasVariance) return true;
        if (!ValidPosition(signature.ReturnType, GenericParameterAttributes.Covariant, 0)) { reason = "managed-delegate-variance: Invoke result violates the emitted covariance contract."; return false; }
        for (int index = 0; index < signature.ParameterTypes.Count; index++)
            if (!ValidPosition(signature.ParameterTypes[index], GenericParameterAttributes.Contravariant, 0))
            {
                reason = "managed-delegate-variance: Invoke parameter " + index + " violates the emitted contravariance contract.";
                return false;
            }
        return true;
        // Walks a type in a given variance position. Nesting deeper than 32 levels, or a null
        // type, counts as invalid rather than recursing further.
        bool ValidPosition(TypeSignature type, GenericParameterAttributes position, int depth)
        {
            if (type is null || depth > 32) return false;
            switch (type)
            {
                case GenericParameterSignature generic:
                    // Method generic parameters and indexes outside the owner's list are rejected.
                    // Example: D<out T> with Invoke(T x) checks T in a Contravariant position; T
                    // is declared Covariant, so it fails.
                    if (generic.ParameterType != GenericParameterType.Type ||
                        (uint)generic.Index >= (uint)owner.GenericParameters.Count) return false;
                    var declared = owner.GenericParameters[generic.Index].Attributes & GenericParameterAttributes.VarianceMask;
                    return declared == GenericParameterAttributes.NonVariant || declared == position;
                case GenericInstanceTypeSignature instance:
                    // The definition must resolve and take the same number of type arguments as
                    // the instance; a mismatch fails instead of indexing out of range.
                    TypeDefinition definition = resolveDefinition(instance.GenericType);
                    if (definition is null || definition.GenericParameters.Count != instance.TypeArguments.Count) return false;
                    // Only interfaces and delegates pass variance through to their arguments; for
                    // any other generic type, every argument is checked in a NonVariant position,
                    // where only invariant owner parameters may appear.
                    bool constructedDelegate = !definition.IsValueType &&
                        (definition.IsInterface || InteropRestoredUnmanagedDelegateSupport.IsSystemType(definition.BaseType, "System.MulticastDelegate"));
                    for (int index = 0; index < instance.TypeArguments.Count; index++)
                    {
                        var variance = definition.GenericParameters[index].Attributes & GenericParameterAttributes.VarianceMask;
                        if (!IsVariance(variance)) return false;
                        var argumentPosition = !constructedDelegate || position == GenericParameterAttributes.NonVariant
                            ? GenericParameterAttributes.NonVariant
                            : variance;
                        // In a contravariant position the argument's own variance flips. Example:
                        // D<in T> with Invoke(Action<T> a): Action's T is Contravariant and flips
                        // to Covariant, and an owner T declared Contravariant then fails.
                        if (position == GenericParameterAttributes.Contravariant)
                            argumentPosition = argumentPosition switch
                            {
                                GenericParameterAttributes.Covariant => GenericParameterAttributes.Contravariant,
                                GenericParameterAttributes.Contravariant => GenericParameterAttributes.Covariant,
                                _ => GenericParameterAttributes.NonVariant
                            };
                        if (!ValidPosition(instance.TypeArguments[index], argumentPosition, depth + 1)) return false;
                    }
                    return true;
                case ArrayBaseTypeSignature array:
                    // With nativeArrays set, array elements are treated as invariant; otherwise
                    // they keep the array's position.
                    return ValidPosition(array.BaseType, nativeArrays
                        ? GenericParameterAttributes.NonVariant
                        : position, depth + 1);
                case ByReferenceTypeSignature reference:
                    // By-reference and pointer targets can be both read and written, so their
                    // element type must be invariant.
                    return ValidPosition(reference.BaseType, GenericParameterAttributes.NonVariant, depth + 1);
                case PointerTypeSignature pointer:
                    return ValidPosition(pointer.BaseType, GenericParameterAttributes.NonVariant, depth + 1);
                // Primitive and plain named types hold no generic parameters and always pass; any
                // other signature kind fails.
                case CorLibTypeSignature:
                case TypeDefOrRefSignature:
                    return true;
                default:
                    return false;
            }
        }
    }
    private static bool IsVariance(GenericParameterAttributes value) => value == GenericParameterAttributes.NonVariant || value == GenericParameterAttributes.Covariant || value == GenericParameterAttributes.Contravariant;
}

internal static class InteropRestoredUnmanagedDelegateSupport
{
    /// <summary>
    /// Both the full name and the assembly must match, and the assembly name must be one of the
    /// listed core library names. A null type fails because its full name is null.
    /// </summary>
    internal static bool IsSystemType(ITypeDescriptor type, string name) =>
        type?.FullName == name && InteropRestoredTypeSupport.GetAssemblyName(type.ToTypeSignature()) is
            "mscorlib" or "netstandard" or "System.Runtime" or "System.Private.CoreLib" or "System.Runtime.InteropServices";

    /// <summary>
    /// On success, convention holds the raw CallingConvention value taken from the single
    /// attribute; on failure, invoke is null and convention is zero.
    /// </summary>
    internal static bool TryDescribe(TypeDefinition type, out MethodDefinition invoke, out int convention, out string reason)
    {
        invoke = null;
        convention = 0;
        reason = "missing-native-delegate: Only closed unmanaged delegates with an explicit calling convention and blittable scalar signatures can be restored as CLR delegates.";
        // Generic unmanaged delegates are rejected here, so this class never handles variance.
        if (!IsSystemType(type.BaseType, "System.MulticastDelegate") ||
            !type.IsSealed ||
            type.IsAbstract ||
            type.GenericParameters.Count != 0 ||
            type.Interfaces.Count != 0 ||
            type.Fields.Count != 0 ||
            type.NestedTypes.Count != 0 ||
            type.DeclaringType?.IsEnum == true)
            return false;
        CustomAttribute[] attributes = type.CustomAttributes.Where(attribute =>
            IsSystemType(attribute.Constructor?.DeclaringType,
                "System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute")).ToArray();
        // The attribute must carry one int positional argument and no named arguments, such as a
        // CallingConvention set through a property. Raw values other than 1, 2 or 3 are rejected.
        if (attributes.Length != 1 ||
            attributes[0].Signature is not
            {
                FixedArguments.Count: 1,
                NamedArguments.Count: 0,
                FixedArguments: [{ Element: int rawConvention }]
            } ||
            rawConvention is not (1 or 2 or 3))
            return false;

        MethodDefinition[] constructors = type.Methods.Where(method => method.IsConstructor && !method.IsStatic).ToArray();
        MethodDefinition[] invokes = type.Methods.Where(method => method.Name == "Invoke").ToArray();
        if (constructors.Length != 1 ||
            invokes.Length != 1 ||
            !IsRuntimeMember(constructors[0]) ||
            !IsRuntimeMember(invokes[0]))
            return false;
        MethodSignature constructor = constructors[0].Signature;
        if (constructor.ReturnType.ElementType != ElementType.Void ||
            constructor.ParameterTypes.Count != 2 ||
            constructor.ParameterTypes[0] is not CorLibTypeSignature { ElementType: ElementType.Object } ||
            constructor.ParameterTypes[1] is not CorLibTypeSignature { ElementType: ElementType.I } ||
            type.Methods.Any(method => method != constructors[0] &&
                                       method != invokes[0] &&
                                       method.Name != "BeginInvoke" &&
                                       method.Name != "EndInvoke"))
            return false;
        invoke = invokes[0];
        // The return type may be void or scalar, and each parameter must be scalar, because
        // Declare rebuilds these types from element types alone.
        if (!invoke.IsVirtual ||
            !IsScalar(invoke.Signature.ReturnType, true) ||
            invoke.Signature.ParameterTypes.Any(parameter => !IsScalar(parameter, false)) ||
            invoke.ParameterDefinitions.Any(parameter =>
                parameter.MarshalDescriptor is not null ||
                (parameter.Attributes & ParameterAttributes.HasFieldMarshal) != 0 ||
                parameter.Constant is not null))
        {
            // invoke was assigned before this check, so it is cleared to keep the null-on-failure
            // contract.
            invoke = null;
            return false;
        }
        convention = rawConvention;
        reason = null;
        return true;
    }
    /// <summary>
    /// Requires an instance method without a body whose implementation flags include Runtime, with
    /// no generic parameters of its own, an implicit this, and the standard calling convention.
    /// </summary>
    internal static bool IsRuntimeMember(MethodDefinition method) =>
        !method.IsStatic &&
        !method.IsAbstract &&
        !method.HasMethodBody &&
        (method.ImplAttributes & (MethodImplAttributes.Runtime | MethodImplAttributes.Managed)) ==
            (MethodImplAttributes.Runtime | MethodImplAttributes.Managed) &&
        method.GenericParameters.Count == 0 &&
        method.Signature.GenericParameterCount == 0 &&
        method.Signature.HasThis &&
        InteropDelegateContracts.HasStandardConvention(method.Signature);
    private static bool IsScalar(TypeSignature type, bool allowVoid) =>
        type is CorLibTypeSignature { ElementType: >= ElementType.I1 and <= ElementType.R8 or >= ElementType.I and <= ElementType.U } ||
        allowVoid && type is CorLibTypeSignature { ElementType: ElementType.Void };
    /// <summary>
    /// Mirrors the managed IsRestored but requires the attribute, so each restored delegate context
    /// matches exactly one of the two.
    /// </summary>
    internal static bool IsRestored(InteropTypeContext type)
    {
        return type?.OriginalType is null &&
               IsSystemType(type?.NewType.BaseType, "System.MulticastDelegate") &&
               InteropRestoredManagedDelegateSupport.HasNativeConvention(type.NewType);
    }
    internal static TypeDefinition Declare(InteropAssemblyContext assembly, TypeDefinition source)
    {
        if (!TryDescribe(source, out MethodDefinition invoke, out int convention, out string reason))
            throw new InvalidOperationException(reason);
        var module = assembly.NewAssembly.ManifestModule;
        var importer = module.DefaultImporter;
        var attributes = TypeAttributes.NotPublic | TypeAttributes.Sealed |
                         (source.DeclaringType is null ? TypeAttributes.Public : TypeAttributes.NestedPublic);
        var result = new TypeDefinition(
            source.Namespace,
            source.Name,
            attributes,
            importer.ImportType(typeof(MulticastDelegate)));
        MethodDefinition ctor = new(
            ".ctor",
            MethodAttributes.HideBySig |
            MethodAttributes.RuntimeSpecialName | MethodAttributes.SpecialName | MethodAttributes.Public,
            MethodSignature.CreateInstance(
                module.CorLibTypeFactory.Void,
                module.CorLibTypeFactory.Object,
                module.CorLibTypeFactory.IntPtr))
        {
            ImplAttributes = MethodImplAttributes.Runtime | MethodImplAttributes.Managed
        };
        result.Methods.Add(ctor);
        MethodDefinition delegateInvoke = new(
            "Invoke",
            MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Virtual | MethodAttributes.Public,
            MethodSignature.CreateInstance(module.CorLibTypeFactory.FromElementType(invoke.Signature.ReturnType.ElementType)))
        {
            ImplAttributes = MethodImplAttributes.Runtime | MethodImplAttributes.Managed
        };
        foreach (Parameter parameter in invoke.Parameters)
            InteropMethodDeclarations.AddParameter(
                delegateInvoke,
                module.CorLibTypeFactory.FromElementType(parameter.ParameterType.ElementType),
                parameter.Name,
                parameter.Definition?.Attributes ?? default(ParameterAttributes));
        result.Methods.Add(delegateInvoke);
        // The attribute is re-emitted with the same raw convention value, typed as
        // CallingConvention, so the new delegate keeps the convention that TryDescribe read.
        result.CustomAttributes.Add(new CustomAttribute(
            (ICustomAttributeType)importer.ImportMethod(typeof(System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute)
                .GetConstructor(new[] { typeof(System.Runtime.InteropServices.CallingConvention) })),
            new CustomAttributeSignature(
                new CustomAttributeArgument(
                    importer.ImportTypeSignature(typeof(System.Runtime.InteropServices.CallingConvention)),
                    convention))));
        return result;
    }
}
