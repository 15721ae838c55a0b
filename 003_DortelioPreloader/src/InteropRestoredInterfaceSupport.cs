/*
 * Restores managed-only CLR interfaces onto rewritten types and binds restored classes to them.
 * TryDescribe accepts only plain abstract interfaces whose parameter defaults pass
 * HasCompatibleDefault. DeclareMembers then copies such an interface's methods onto a target
 * interface, resolving each signature type and copying parameter metadata through CopyParameter.
 * AttachImplementations scans the Unity assemblies for restored reference types that implement
 * managed-only interfaces. For each one it calls TryBindContract, which uses FindImplementation to
 * find the source method and emits private forwarding bridges. It returns a map from each target
 * interface method to the restored methods bound to it.
 */
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortelio.Preloader;

internal static class InteropRestoredInterfaceSupport
{
    /// <summary>
    /// The reason is preset to the shape message so the early false return reports it. On success
    /// it is cleared to null, and a default failure replaces it with a message naming the method
    /// and parameter sequence.
    /// </summary>
    internal static bool TryDescribe(TypeDefinition type, out string reason)
    {
        reason =
            "managed-interface-contract: " +
            "Only abstract leaf interfaces with invariant type parameters and ordinary non-generic instance methods can be restored as CLR contracts.";

        // Rejects anything needing more than a bare vtable contract: a base type, inherited
        // interfaces, fields, properties, events, explicit overrides or variant generic
        // parameters. A method also fails unless it is public, abstract, virtual, newslot,
        // non-final, bodiless, instance, non-generic and standard-convention, with no special
        // implementation flags and no marshalling on its parameters.
        if (!type.IsInterface || !type.IsAbstract || type.BaseType is not null ||
            type.Interfaces.Count != 0 || type.Fields.Count != 0 ||
            type.Properties.Count != 0 || type.Events.Count != 0 ||
            type.MethodImplementations.Count != 0 ||
            type.GenericParameters.Any(
                parameter => (parameter.Attributes & GenericParameterAttributes.VarianceMask) != 0) ||
            type.Methods.Any(method =>
                !method.IsPublic || method.IsStatic || !method.IsAbstract ||
                !method.IsVirtual || !method.IsNewSlot || method.IsFinal ||
                method.HasMethodBody || method.IsConstructor ||
                method.IsPInvokeImpl || method.GenericParameters.Count != 0 ||
                method.Signature.GenericParameterCount != 0 ||
                !method.Signature.HasThis ||
                !InteropDelegateContracts.HasStandardConvention(method.Signature) ||
                (method.ImplAttributes & (MethodImplAttributes.InternalCall |
                    MethodImplAttributes.Native | MethodImplAttributes.OPTIL |
                    MethodImplAttributes.Runtime)) != 0 ||
                method.ParameterDefinitions.Any(parameter =>
                    parameter.MarshalDescriptor is not null ||
                    (parameter.Attributes & ParameterAttributes.HasFieldMarshal) != 0)))
        {
            return false;
        }

        foreach (MethodDefinition method in type.Methods)
        {
            foreach (ParameterDefinition parameter in method.ParameterDefinitions)
            {
                // Sequence 0 is the return parameter, so zeroBased is -1 there; it is only used to
                // index when Sequence is not 0.
                int zeroBased = parameter.Sequence - 1;
                // A definition whose sequence exceeds the signature's parameter count fails and is
                // never indexed. For example, two parameter types with a row at sequence 3 is
                // rejected.
                if (parameter.Sequence <= method.Signature.ParameterTypes.Count &&
                    HasCompatibleDefault(parameter, parameter.Sequence == 0 ?
                        method.Signature.ReturnType :
                        method.Signature.ParameterTypes[zeroBased]))
                {
                    continue;
                }

                reason =
                    "managed-interface-default: " +
                    "The parameter default is not an ordinary CLI constant compatible with its signature: " +
                    method.FullName + ": " + parameter.Sequence;
                return false;
            }
        }

        reason = null;
        return true;
    }

    /// <summary>
    /// Throws unless the source passes TryDescribe and the target is a base-less interface of equal
    /// generic arity. The reason is null when only the target check fails, hence the fallback
    /// message.
    /// </summary>
    internal static void DeclareMembers(
        TypeDefinition source,
        TypeDefinition target,
        InteropUnstripTypeResolver resolver)
    {
        if (!TryDescribe(source, out string reason) ||
            !target.IsInterface || target.BaseType is not null)
        {
            throw new InvalidOperationException(
                source.FullName + ": " +
                (reason ?? "The restored interface has an invalid CLR declaration."));
        }

        if (source.GenericParameters.Count != target.GenericParameters.Count)
        {
            throw new InvalidOperationException(
                "managed-generic-arity-mismatch: " + source.FullName);
        }

        // Maps a signature type into the target module through the resolver. A null result throws
        // with the resolver's rejection reason, so any unbindable type aborts the whole
        // declaration.
        TypeSignature Resolve(TypeSignature type, MethodDefinition method)
        {
            return resolver.Resolve(type) ??
                throw new InvalidOperationException(
                    "A planned CLR interface signature could not be bound: " +
                    method.FullName + ": " + type.FullName + ": " +
                    resolver.GetRejectionReason(type));
        }

        foreach (MethodDefinition method in source.Methods)
        {
            // Only the return type is set here, and parameters are appended in order by the loop
            // below. The source attributes are kept, so the copy stays an abstract virtual newslot
            // declaration.
            var signature = MethodSignature.CreateInstance(
                Resolve(method.Signature.ReturnType, method));
            var destinationMethod = new MethodDefinition(
                method.Name,
                method.Attributes,
                signature);

            // A return parameter row exists only when the source has metadata at sequence 0, and
            // only then is one created on the destination.
            ParameterDefinition returnParameter =
                method.Parameters.ReturnParameter.Definition;
            if (returnParameter is not null)
            {
                ParameterDefinition destination =
                    destinationMethod.Parameters.ReturnParameter.GetOrCreateDefinition();
                CopyParameter(
                    returnParameter, destination,
                    signature.ReturnType, method);
            }

            foreach (Parameter parameter in method.Parameters)
            {
                // Attributes fall back to none when the source parameter has no definition row.
                // CopyParameter checks the default against the resolved type, so a default that
                // suits the source but not the resolved type throws.
                var destinationParameter = InteropMethodDeclarations.AddParameter(
                    destinationMethod,
                    Resolve(parameter.ParameterType, method),
                    parameter.Name,
                    parameter.Definition?.Attributes ?? default(ParameterAttributes));
                if (parameter.Definition is not null)
                {
                    CopyParameter(
                        parameter.Definition,
                        destinationParameter.Definition,
                        destinationParameter.ParameterType,
                        method);
                }
            }

            target.Methods.Add(destinationMethod);
        }
    }

    /// <summary>
    /// The parameter is compatible when there is no constant and no HasDefault flag. It fails if
    /// only one of the two is present or the constant carries no data.
    /// </summary>
    private static bool HasCompatibleDefault(
        ParameterDefinition parameter,
        TypeSignature type)
    {
        Constant constant = parameter.Constant;
        if (constant is null)
        {
            return !parameter.HasDefault;
        }

        if (!parameter.HasDefault || constant.Value?.Data is not { } data)
        {
            return false;
        }

        // Blob length must fit the declared element type: Boolean needs one byte of 0 or 1, I4
        // four bytes, and a string an even length of UTF-16 units. A Class constant is accepted
        // only as four zero bytes, the ECMA-335 encoding of null.
        bool blobMatchesType = constant.Type switch
        {
            ElementType.Boolean => data.Length == 1 && data[0] <= 1,
            ElementType.I1 or ElementType.U1 => data.Length == 1,
            ElementType.I2 or ElementType.U2 or ElementType.Char => data.Length == 2,
            ElementType.I4 or ElementType.U4 or ElementType.R4 => data.Length == 4,
            ElementType.I8 or ElementType.U8 or ElementType.R8 => data.Length == 8,
            ElementType.String => data.Length % 2 == 0,
            ElementType.Class => data.Length == 4 && data.All(value => value == 0),
            _ => false
        };
        if (!blobMatchesType)
        {
            return false;
        }

        // Custom modifiers wrap the real type, so they are stripped before the type tests below.
        while (type is CustomModifierTypeSignature modifier)
        {
            type = modifier.BaseType;
        }

        if (constant.Type == ElementType.Class)
        {
            // A null constant fits string, object, any non-value class or generic instance, or an
            // array. Value-type parameters fall through and fail.
            return type is CorLibTypeSignature { ElementType: ElementType.String or ElementType.Object } ||
                type is TypeDefOrRefSignature { IsValueType: false } ||
                type is GenericInstanceTypeSignature { IsValueType: false } ||
                type is ArrayBaseTypeSignature;
        }

        if (type is CorLibTypeSignature primitive)
        {
            // The element type must match exactly with no widening: an I4 constant on an Int64
            // parameter fails, while a String constant on a string parameter passes.
            return primitive.ElementType == constant.Type;
        }

        if (type is TypeDefOrRefSignature { IsValueType: true })
        {
            // An enum accepts only integral constants from I1 to U8 that equal its underlying
            // type. An Int32-backed enum takes I4 but not U4, and an unresolvable type fails.
            TypeDefinition definition = type.Resolve();
            return definition is { IsEnum: true } &&
                constant.Type is >= ElementType.I1 and <= ElementType.U8 &&
                definition.GetEnumUnderlyingType()?.ElementType == constant.Type;
        }

        return false;
    }

    internal static Dictionary<MethodDefinition, List<MethodDefinition>> AttachImplementations(
        InteropRewriteContext context)
    {
        InteropRestorationPlan plan = InteropRestorationPlan.For(context);
        // Keys compare by reference, so distinct method definitions with equal names and
        // signatures stay separate.
        var pendingBridges = new Dictionary<MethodDefinition, List<MethodDefinition>>(
            ReferenceEqualityComparer.Instance);
        int attached = 0;
        foreach (AssemblyDefinition unity in context.UnityAssemblies.Assemblies)
        {
            foreach (TypeDefinition type in unity.ManifestModule.GetAllTypes())
            {
                // Skips interfaces, value types and types without interfaces. It also skips types
                // whose restored counterpart lacks an original type or class pointer field, is a
                // value type, or differs in generic arity.
                if (type.IsInterface || type.IsValueType ||
                    type.Interfaces.Count == 0 ||
                    context.TryGetAssemblyByName(unity.Name!)?.TryGetTypeByName(type.FullName) is not
                    {
                        OriginalType: not null,
                        ClassPointerFieldRef: not null,
                        NewType.IsValueType: false,
                        NewType.GenericParameters.Count: var restoredArity
                    } restored ||
                    restoredArity != type.GenericParameters.Count)
                {
                    continue;
                }

                // Each restored type gets its own resolver built on its assembly's imports.
                var resolver = new InteropUnstripTypeResolver(
                    context, restored.AssemblyContext.Imports);
                foreach (InterfaceImplementation implementation in type.Interfaces)
                {
                    TypeSignature contract =
                        implementation.Interface.ToTypeSignature();
                    // Only interfaces the plan marks as managed-only, and that resolve to an
                    // interface definition, are considered.
                    if (!plan.IsManagedOnlyDefinition(contract) ||
                        contract.Resolve() is not { IsInterface: true } contractDefinition)
                    {
                        continue;
                    }

                    TypeSignature rewritten = resolver.Resolve(contract);
                    // Skips contracts that don't rewrite to an interface or are already listed on
                    // the restored type, so each interface is attached at most once.
                    if (rewritten?.Resolve() is not { IsInterface: true } targetInterface ||
                        restored.NewType.Interfaces.Any(existing =>
                            SignatureComparer.Default.Equals(
                                existing.Interface.ToTypeSignature(), rewritten)))
                    {
                        continue;
                    }

                    // Binding is all-or-nothing: nothing touches the restored type until
                    // TryBindContract succeeds, and a failure is only logged at debug level.
                    if (!TryBindContract(
                        type, restored, contract, contractDefinition,
                        rewritten, targetInterface,
                        out var bound, out string reason))
                    {
                        InteropGenerationDiagnostics.Log(
                            LogLevel.Debug,
                            "CLR interface not attached: " +
                            type.FullName + ": " + contract.FullName + ": " + reason);
                        continue;
                    }

                    // Each bridge is added as a method together with a MethodImplementation tying
                    // the interface method to it. The restored implementation is recorded under
                    // the target interface method in the pending map.
                    foreach (var item in bound)
                    {
                        restored.NewType.Methods.Add(item.declaration);
                        restored.NewType.MethodImplementations.Add(
                            new MethodImplementation(item.targetReference, item.declaration));
                        if (!pendingBridges.TryGetValue(item.original, out var bridges))
                        {
                            pendingBridges.Add(item.original, bridges = []);
                        }
                        bridges.Add(item.implementation);
                    }
                    restored.NewType.Interfaces.Add(
                        new InterfaceImplementation(rewritten.ToTypeDefOrRef()));
                    attached++;
                }
            }
        }

        InteropGenerationDiagnostics.Log(
            LogLevel.Debug,
            "Attached " + attached + " restored CLR interface contracts");
        return pendingBridges;
    }

    /// <summary>
    /// Fills bridges with one entry per interface method, in declaration order. The first failing
    /// method returns false with a reason and discards the partial list.
    /// </summary>
    private static bool TryBindContract(
        TypeDefinition source,
        InteropTypeContext type,
        TypeSignature contract,
        TypeDefinition definition,
        TypeSignature rewritten,
        TypeDefinition targetInterface,
        out List<(MethodDefinition declaration, MemberReference targetReference, MethodDefinition original, MethodDefinition implementation)> bridges,
        out string reason)
    {
        bridges = [];
        reason = "The interface requires a constrained generic implementation contract.";
        // Rejects constrained generic parameters. Generic arity and method counts must match,
        // because source and target methods are paired by index below.
        if (definition.GenericParameters.Any(parameter =>
                parameter.Constraints.Count != 0 ||
                (parameter.Attributes & (GenericParameterAttributes.ReferenceTypeConstraint |
                    GenericParameterAttributes.NotNullableValueTypeConstraint |
                    GenericParameterAttributes.DefaultConstructorConstraint)) != 0) ||
            targetInterface.GenericParameters.Count !=
                definition.GenericParameters.Count ||
            targetInterface.Methods.Count != definition.Methods.Count)
        {
            return false;
        }

        // These contexts substitute the contract's type arguments into signatures; for a contract
        // instantiated with int, a method taking T compares as taking int.
        var sourceContext = GenericContext.FromType(contract);
        var restoredContext = GenericContext.FromType(rewritten);
        ReferenceImporter imports = type.AssemblyContext.Imports.Module.DefaultImporter;
        for (int i = 0; i < definition.Methods.Count; i++)
        {
            MethodDefinition method = definition.Methods[i];
            MethodDefinition targetMethod = targetInterface.Methods[i];
            var sourceSignature = method.Signature.InstantiateGenericTypes(
                sourceContext);
            // The source implementation found by name and instantiated signature is mapped to its
            // restored method, falling back to a restored body.
            MethodDefinition source_implementation = FindImplementation(
                source, contract, method.Name!, sourceSignature);
            MethodDefinition implementation = source_implementation is null ?
                null : type.TryGetMethodByUnityAssemblyMethod(source_implementation)
                    ?.NewMethod;
            implementation ??= type.TryGetRestoredBody(source_implementation);
            var targetSignature = targetMethod.Signature.InstantiateGenericTypes(
                restoredContext);
            // The implementation must be declared on the restored type itself as a concrete,
            // non-generic instance method with a body. Its signature must equal the instantiated
            // target exactly, and equal names confirm the index pairing.
            if (implementation is null ||
                !ReferenceEquals(implementation.DeclaringType, type.NewType) ||
                implementation.IsStatic || implementation.IsAbstract ||
                !implementation.HasMethodBody ||
                implementation.GenericParameters.Count != 0 ||
                !SignatureComparer.Default.Equals(
                    implementation.Signature, targetSignature) ||
                targetMethod.Name != method.Name)
            {
                reason = "No exact callable implementation for " +
                    method.FullName;
                return false;
            }

            // Named as interface full name plus method name. A clash with an existing method or an
            // earlier bridge in this batch fails the whole contract.
            Utf8String name = rewritten.FullName + "." + targetMethod.Name;
            if (type.NewType.Methods.Any(existing =>
                    existing.Name == name &&
                    SignatureComparer.Default.Equals(
                        existing.Signature, targetSignature)) ||
                bridges.Any(entry =>
                    entry.declaration.Name == name &&
                    SignatureComparer.Default.Equals(
                        entry.declaration.Signature, targetSignature)))
            {
                reason = "The explicit implementation already exists: " + name;
                return false;
            }

            // Private, final, virtual and newslot, so the bridge is reachable only through the
            // interface slot given by the MethodImplementation.
            var bridge = new MethodDefinition(
                name,
                MethodAttributes.Private |
                MethodAttributes.Final | MethodAttributes.Virtual |
                MethodAttributes.HideBySig | MethodAttributes.NewSlot,
                MethodSignature.CreateInstance(
                    imports.ImportTypeSignature(targetSignature.ReturnType)));
            // Types are imported into the restored module, and only In and Out flags are carried
            // over from the target parameters.
            for (int parameterIndex = 0;
                parameterIndex < targetSignature.ParameterTypes.Count;
                parameterIndex++)
            {
                Parameter original = targetMethod.Parameters[parameterIndex];
                InteropMethodDeclarations.AddParameter(
                    bridge,
                    imports.ImportTypeSignature(targetSignature.ParameterTypes[parameterIndex]),
                    original.Name, (original.Definition?.Attributes ??
                    default(ParameterAttributes)) & (ParameterAttributes.In | ParameterAttributes.Out));
            }
            // Loads this and each argument in order, callvirts the implementation through the
            // self-substituted type reference, and returns its result. Two parameters give
            // ldarg.0, ldarg, ldarg, callvirt, ret.
            bridge.CilMethodBody = new CilMethodBody();
            CilInstructionCollection instructions = bridge.CilMethodBody.Instructions;
            instructions.Add(CilOpCodes.Ldarg_0);
            foreach (Parameter parameter in bridge.Parameters)
            {
                instructions.Add(CilOpCodes.Ldarg, parameter);
            }
            instructions.Add(CilOpCodes.Callvirt, new MemberReference(
                type.SelfSubstitutedRef, implementation.Name,
                implementation.Signature));
            instructions.Add(CilOpCodes.Ret);
            // Holds the bridge and an imported reference to the method on the instantiated
            // rewritten interface, used as the MethodImplementation declaration. It also holds the
            // target method definition used as the pending-map key, and the implementation.
            bridges.Add((
                bridge,
                (MemberReference)imports.ImportMethod(new MemberReference(
                    rewritten.ToTypeDefOrRef(), targetMethod.Name,
                    targetMethod.Signature)),
                targetMethod,
                implementation));
        }

        reason = null;
        return true;
    }

    /// <summary>
    /// Explicit overrides take precedence. If any match the contract, name and signature, exactly
    /// one must exist and resolve to an eligible method on source, or null is returned with no
    /// implicit fallback. Otherwise exactly one public eligible method of that name is required;
    /// zero or several yield null.
    /// </summary>
    private static MethodDefinition FindImplementation(
        TypeDefinition source,
        TypeSignature contract,
        string name,
        MethodSignature signature)
    {
        MethodImplementation[] explicit_bindings = [.. source.MethodImplementations
            .Where(implementation =>
                implementation.Declaration.Name == name &&
                SignatureComparer.Default.Equals(
                    implementation.Declaration.DeclaringType.ToTypeSignature(), contract) &&
                SignatureComparer.Default.Equals(
                    implementation.Declaration.Signature.InstantiateGenericTypes(
                        GenericContext.FromMethod(implementation.Declaration)), signature))];
        if (explicit_bindings.Length != 0)
        {
            MethodDefinition item = explicit_bindings.Length == 1 ?
                explicit_bindings[0].Body?.Resolve() : null;
            return ReferenceEquals(item?.DeclaringType, source) && IsEligible(item) ?
                item : null;
        }

        MethodDefinition[] methods = [.. source.Methods.Where(method =>
            method.IsPublic && method.Name == name && IsEligible(method))];
        return methods.Length == 1 ? methods[0] : null;

        // Eligible means instance, concrete, virtual, non-generic and with a signature equal to
        // the instantiated contract signature.
        bool IsEligible(MethodDefinition method)
        {
            return !method.IsStatic && !method.IsAbstract && method.IsVirtual &&
                method.GenericParameters.Count == 0 &&
                SignatureComparer.Default.Equals(method.Signature, signature);
        }
    }

    /// <summary>
    /// Throws instead of emitting a default the destination type cannot hold. It then takes the
    /// name, attributes and Constant from the source parameter.
    /// </summary>
    private static void CopyParameter(
        ParameterDefinition original,
        ParameterDefinition destination,
        TypeSignature type,
        MethodDefinition method)
    {
        if (!HasCompatibleDefault(original, type))
        {
            throw new InvalidOperationException(
                "managed-interface-default: " +
                "A parameter default is incompatible with its restored CLR signature: " +
                method.FullName + ": " + original.Sequence + ": " + type.FullName);
        }
        destination.Name = original.Name;
        destination.Attributes = original.Attributes;
        destination.Constant = original.Constant;
    }
}
