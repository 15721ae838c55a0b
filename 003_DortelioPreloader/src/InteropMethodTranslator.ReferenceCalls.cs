/*
 * Plans how calls that pass references into interop-mapped methods are rewritten, recording each
 * accepted call as a ReferenceUse. TryPlanScopedInterfaceCall handles a constrained callvirt of a
 * one-argument interface method on a struct-constrained generic receiver.
 * TryPlanNativeMappedReferenceCall handles calls to non-virtual mapped methods where at least one
 * by-ref argument points at a native location. Both read sourceMethod's instructions, the resolver
 * and the ReferenceOrigins of each consumed stack slot, and on any failed check return false with
 * use left null. HasScopedMethodArgument and PreservesNativeValueThisArguments are separate guards
 * for generic arguments and for by-ref self arguments.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// consumed holds one origin per popped stack value: index 0 is the constrained receiver
    /// address and index 1 the single by-ref argument, hence the length check of 2.
    /// </summary>
    private bool TryPlanScopedInterfaceCall(CilInstruction instruction, IMethodDescriptor method, ReferenceOrigins[] consumed, out ReferenceUse? use)
    {
        use = null;

        // The position is needed to inspect the preceding constrained prefix; sourceIndex < 1 also
        // rejects an instruction that is not found, where IndexOf gives -1.
        var sourceIndex = sourceMethod!.CilMethodBody!.Instructions.IndexOf(instruction);
        if (instruction.OpCode.Code != CilCode.Callvirt || method is MethodSpecification || sourceIndex < 1
            || sourceMethod.CilMethodBody.Instructions[sourceIndex - 1] is not { OpCode.Code: CilCode.Constrained } constrained
            || constrained.Operand is not ITypeDefOrRef constrainedReference
            || constrainedReference.ToTypeSignature() is not GenericParameterSignature constrainedType
            || !InteropDelegateContracts.HasStandardConvention(method.Signature)
            || !method.Signature!.HasThis || method.Signature.GenericParameterCount != 0
            || method.Signature.ParameterTypes.Count != 1 || method.Signature.ReturnType.ElementType != AsmResolver.PE.DotNet.Metadata.Tables.ElementType.Void
            || consumed.Length != 2)
            return false;

        // The constrained generic parameter is looked up in the method's or the declaring type's
        // parameter list, according to its scope.
        var parameters = constrainedType.ParameterType == GenericParameterType.Method
            ? sourceMethod.GenericParameters
            : sourceMethod.DeclaringType!.GenericParameters;
        // The receiver parameter must carry the struct constraint, so the constrained call always
        // targets a value type and never a boxed or null receiver.
        if (constrainedType.Index < 0 || constrainedType.Index >= parameters.Count
            || (parameters[constrainedType.Index].Attributes & GenericParameterAttributes.NotNullableValueTypeConstraint) == 0)
            return false;

        var declaringReference = method.DeclaringType?.ToTypeSignature();
        var owner = FindMappedSourceOwner(declaringReference);
        // Only mapped interfaces qualify, and the reference must supply exactly as many type
        // arguments as the interface declares; for a non-generic reference that count is 0.
        if (owner?.OriginalType is not { IsInterface: true }
            || owner.OriginalType.GenericParameters.Count != (declaringReference is GenericInstanceTypeSignature closed ? closed.TypeArguments.Count : 0)
            || InteropRestorationPlan.For(context).GetNativeIdentityRejection(declaringReference) is not null)
            return false;

        var nativeMethod = FindMappedNativeMethod(method, owner);
        // The native method must be a non-generic instance virtual with a method-info pointer
        // field, whose single parameter, after instantiation, is a by-ref.
        if (nativeMethod?.NonGenericMethodInfoPointerField is null || nativeMethod.OriginalMethod.IsStatic
            || !nativeMethod.OriginalMethod.IsVirtual || nativeMethod.OriginalMethod.Signature.GenericParameterCount != 0
            || method.Signature.ParameterTypes[0].InstantiateGenericTypes(GenericContext.FromMethod(method)) is not ByReferenceTypeSignature receiverReference
            || !MatchesLocation(consumed[0], constrainedType)
            || !MatchesLocation(consumed[1], receiverReference.BaseType))
            return false;

        var originalReceiver = resolver.Resolve(constrainedType);
        var owningType = resolver.Resolve(declaringReference);
        var nativeReceiver = resolver.Resolve(receiverReference.BaseType);
        if (originalReceiver is null || owningType is null || nativeReceiver is null)
            return false;

        use = new()
        {
            Call = new()
            {
                ConstrainedReceiver = originalReceiver,
                Owner = owningType,
                MethodPointerName = nativeMethod.NonGenericMethodInfoPointerField.Name!,
                Parameters = [nativeReceiver]
            }
        };
        return true;

        // A concrete element must name a writable call location; a generic-parameter element must
        // instead be a non-ABI reference location whose source and resolved elements both match,
        // with an owner or static owner and a native field pointer.
        bool MatchesLocation(ReferenceOrigins origins, TypeSignature element)
        {
            return element is not GenericParameterSignature
                ? TryGetWritableCallLocation(origins, element, out _, true, true, true)
                : TryGetReferenceLocation(origins, out var operation, out var abi) && !abi
                    && SignatureComparer.Default.Equals(operation.SourceElement, element)
                    && SignatureComparer.Default.Equals(operation.Element, resolver.Resolve(element))
                    && (operation.OwnerType is not null || operation.StaticOwnerType is not null)
                    && operation.NativeFieldPointerName is not null;
        }
    }

    /// <summary>
    /// Accepts call or callvirt to a non-virtual method of a non-generic mapped type, and only when
    /// at least one argument is a by-ref whose origin is a native location.
    /// </summary>
    private bool TryPlanNativeMappedReferenceCall(CilInstruction instruction, IMethodDescriptor method, ReferenceOrigins[] consumed, out ReferenceUse? use)
    {
        use = null;
        var original = method.Signature!;
        var specification = method as MethodSpecification;
        // A plain method reference must be non-generic; a MethodSpecification must be generic and
        // supply exactly one type argument per generic parameter.
        if ((instruction.OpCode.Code is not (CilCode.Call or CilCode.Callvirt))
            || !InteropDelegateContracts.HasStandardConvention(original) || specification is null && original.GenericParameterCount != 0
            || specification is not null && (specification.Signature is null || original.GenericParameterCount == 0 || specification.Signature.TypeArguments.Count != original.GenericParameterCount))
            return false;

        var declaringReference = method.DeclaringType?.ToTypeSignature();
        var declaringType = resolver.ResolveRaw(declaringReference, true);
        var rawDefinition = declaringType?.Resolve();
        var definition = method.Resolve();
        // An unresolvable method is matched through its mapped owner; a resolvable one is looked
        // up by assembly name and full type name. Either way the context's generated type must be
        // the raw declaring type.
        var sourceTypeContext = definition is null
            ? FindMappedSourceOwner(declaringReference)
            : context.TryGetAssemblyByName(definition.DeclaringModule!.Assembly!.Name!)?.TryGetTypeByName(definition.DeclaringType!.FullName);
        if (rawDefinition is null || sourceTypeContext?.NewType != rawDefinition || rawDefinition.GenericParameters.Count != 0)
            return false;

        var nativeCandidate = definition is null
            ? FindMappedNativeMethod(method, sourceTypeContext)
            : sourceTypeContext.TryGetMethodByUnityAssemblyMethod(definition);
        var native = definition ?? nativeCandidate?.OriginalMethod;
        // Static-ness must agree with HasThis, generic instantiations are allowed only on static
        // methods, static targets need a plain call, and instance targets must be a native array
        // reference rather than a value type.
        if (native is null || native.IsConstructor || native.IsVirtual || native.IsAbstract
            || native.DeclaringType!.GenericParameters.Count != 0 || native.IsStatic != !original.HasThis
            || specification is not null && !native.IsStatic
            || native.IsStatic && instruction.OpCode.Code != CilCode.Call
            || !native.IsStatic && (InteropTypeReferences.IsValueType(declaringReference) || !IsNativeArrayReference(declaringType!)))
            return false;

        // Stack depths count from the top: with 2 parameters and a receiver, the receiver sits at
        // depth 2, parameter 0 at depth 1 and parameter 1 at depth 0.
        var nativeParameters = original.ParameterTypes.Count;
        var nativeReceivers = native.IsStatic ? 0 : 1;
        // A non-generic candidate needs a body (non-zero RVA); a generic one needs its
        // self-substituted instantiation reference instead.
        if (nativeCandidate?.NonGenericMethodInfoPointerField is null
            || (specification is null ? nativeCandidate.Rva == 0 : nativeCandidate.GenericInstantiationsStoreSelfSubstMethodRef is null)
            || nativeCandidate.OriginalMethod.IsStatic != native.IsStatic || nativeCandidate.OriginalMethod.IsConstructor
            || nativeCandidate.OriginalMethod.IsVirtual || nativeCandidate.OriginalMethod.IsAbstract
            || nativeCandidate.OriginalMethod.Signature.GenericParameterCount != original.GenericParameterCount
            || nativeCandidate.NewMethod.IsStatic != native.IsStatic
            || nativeCandidate.NewMethod.Parameters.Count != nativeParameters
            || consumed.Length != nativeParameters + nativeReceivers
            || nativeReceivers != 0 && (consumed[0] is not null || !NativeValueArgumentMatches(instruction, nativeParameters, declaringReference)))
            return false;

        var call = new ReferenceCall
        {
            Owner = declaringType!,
            MappedMethod = nativeCandidate,
            Parameters = new TypeSignature[nativeParameters],
            References = new bool[nativeParameters],
            NativeReferences = new bool[nativeParameters],
        };
        IMethodDescriptor nativeMethod = nativeCandidate.NewMethod;
        // Each type argument must stay within scope and resolve before the generated method is
        // instantiated with them.
        if (specification is not null)
        {
            call.MethodArguments = new TypeSignature[specification.Signature!.TypeArguments.Count];
            for (var index = 0; index < call.MethodArguments.Length; index++)
            {
                var argument = specification.Signature.TypeArguments[index];
                if (!HasScopedMethodArgument(argument))
                    return false;
                call.MethodArguments[index] = resolver.Resolve(argument)!;
                if (call.MethodArguments[index] is null)
                    return false;
            }
            nativeMethod = nativeCandidate.NewMethod.MakeGenericInstanceMethod(call.MethodArguments);
            if (!ValidateManagedMethodUse(nativeCandidate.NewMethod, nativeMethod))
                return false;
        }
        var originalContext = GenericContext.FromMethod(method);
        var nativeContext = GenericContext.FromMethod(nativeMethod);

        // A source type is resolved into the generated module; a generated one is kept as it is.
        bool TryConvert(TypeSignature type, out TypeSignature? converted, bool source)
        {
            converted = source ? resolver.Resolve(type) : type;
            return converted is not null;
        }

        // A void result leaves call.Result null, so the native return type is then compared
        // against void.
        var result = original.ReturnType.InstantiateGenericTypes(originalContext);
        if (result.ElementType != AsmResolver.PE.DotNet.Metadata.Tables.ElementType.Void
            && !TryConvert(result, out call.Result!, source: true))
            return false;
        if (!SignatureComparer.Default.Equals(nativeCandidate.NewMethod.Signature!.ReturnType.InstantiateGenericTypes(nativeContext),
                call.Result ?? imports.Module!.CorLibTypeFactory.Void))
            return false;

        var hasNativeReference = false;
        for (var index = 0; index < nativeParameters; index++)
        {
            var originalParameter = original.ParameterTypes[index].InstantiateGenericTypes(originalContext);
            // The by-ref wrapper is stripped before resolving and rebuilt afterwards, so the ABI
            // type mirrors the original by-ref shape.
            var abiBase = originalParameter is ByReferenceTypeSignature byReference ? byReference.BaseType : originalParameter;
            if (!TryConvert(abiBase, out call.Parameters[index]!, source: true))
                return false;
            call.References[index] = originalParameter is ByReferenceTypeSignature;
            var abiType = originalParameter is ByReferenceTypeSignature ? call.Parameters[index].MakeByReferenceType() : call.Parameters[index];
            var nativeParameter = nativeCandidate.NewMethod.Parameters[index].ParameterType.InstantiateGenericTypes(nativeContext);
            // A mismatch is tolerated only for a generic call passing a by-ref T[] with a native
            // origin, where the native side takes a by-ref Il2CppArrayBase whose single argument
            // is the resolved T.
            if (!SignatureComparer.Default.Equals(nativeParameter, abiType))
                if (consumed[index + nativeReceivers] is null || specification is null || originalParameter is not ByReferenceTypeSignature { BaseType: SzArrayTypeSignature expectedArray }
                    || nativeParameter is not ByReferenceTypeSignature { BaseType: GenericInstanceTypeSignature nativeArray }
                    || !SignatureComparer.Default.Equals(nativeArray.GenericType, imports.Il2CppArrayBase.ToTypeDefOrRef())
                    || nativeArray.TypeArguments.Count != 1
                    || !SignatureComparer.Default.Equals(nativeArray.TypeArguments[0], resolver.Resolve(expectedArray.BaseType)))
                    return false;
            // An argument with a native origin must be a by-ref to a writable call location and is
            // marked as a native reference.
            var transfer = consumed[index + nativeReceivers];
            if (transfer is not null)
            {
                if (originalParameter is not ByReferenceTypeSignature { BaseType: var referencedSource }
                    || !TryGetWritableCallLocation(transfer, referencedSource, out _, true, true, true))
                    return false;
                call.NativeReferences[index] = true;
                hasNativeReference = true;
            }
            else
            {
                // Value arguments are checked at depth nativeParameters - index - 1; for index 0
                // of 3 parameters that is depth 2.
                if (!NativeValueArgumentMatches(instruction, nativeParameters - index - 1, originalParameter))
                    return false;
                // A null literal passed for a generic parameter is rejected unless that parameter
                // is known to be a reference type.
                if (originalParameter is GenericParameterSignature generic && TryGetStackValue(instruction, nativeParameters - index - 1, out var argument) && argument.IsNull && !IsReferenceGeneric(generic))
                    return false;
            }
        }
        // Without any native-reference argument there is nothing for this plan to redirect, so no
        // use is produced.
        if (!hasNativeReference)
            return false;
        use = new() { Call = call };
        return true;
    }

    /// <summary>
    /// Recursively checks that a type argument can be carried into the generated method: generic
    /// parameters must index into both the source and target parameter lists.
    /// </summary>
    private bool HasScopedMethodArgument(TypeSignature argument)
    {
        if (!InteropDelegateContracts.CanBeArgument(argument, false) || argument is PinnedTypeSignature
            || InteropRestorationPlan.For(context).ContainsManagedOnlyStorage(argument)
            || InteropRestorationPlan.For(context).GetNativeIdentityRejection(argument) is not null)
            return false;

        // Only method and type scope parameters are accepted; any other parameter kind is
        // rejected.
        if (argument is GenericParameterSignature generic)
        {
            var scope = generic.ParameterType == GenericParameterType.Method;
            if (!scope && generic.ParameterType != GenericParameterType.Type)
                return false;
            var definition = scope ? sourceMethod!.GenericParameters : sourceMethod!.DeclaringType!.GenericParameters;
            var substitution = scope ? target.GenericParameters : ownerType!.NewType!.GenericParameters;
            // The unsigned cast also rejects negative indices, because they become large values.
            return (uint)generic.Index < (uint)definition.Count && (uint)generic.Index < (uint)substitution.Count;
        }
        if (argument is GenericInstanceTypeSignature instance)
            return instance.TypeArguments.All(HasScopedMethodArgument);
        if (argument is ArrayBaseTypeSignature array)
            return HasScopedMethodArgument(array.BaseType);
        // Generic instances and arrays were handled above; any other specification, such as a
        // by-ref or pointer, is rejected, while plain type references pass.
        return argument is not TypeSpecificationSignature;
    }

    /// <summary>
    /// Checks that a call to a mapped method keeps every by-ref argument of type self as a native
    /// value reference on both the callee and the stack.
    /// </summary>
    private bool PreservesNativeValueThisArguments(CilInstruction instruction, IMethodDescriptor method, TypeSignature self)
    {
        if (!InteropDelegateContracts.HasStandardConvention(method.Signature) || method.Resolve() is not { } methodDefinition)
            return false;
        var rawType = resolver.ResolveRaw(method.DeclaringType?.ToTypeSignature(), method.Signature!.HasThis)?.Resolve();
        var typeContext = context.TryGetAssemblyByName(methodDefinition.DeclaringModule!.Assembly!.Name!)?.TryGetTypeByName(methodDefinition.DeclaringType!.FullName);
        if (rawType is null || typeContext?.NewType != rawType || typeContext.OriginalType is null)
            return false;

        var methodContext = typeContext.TryGetMethodByUnityAssemblyMethod(methodDefinition);
        // A restored internal call is only a fallback when no mapped method context exists.
        var restoredInternalCall = methodContext is null ? typeContext.TryGetRestoredInternalCall(methodDefinition) : null;
        var targetMethod = methodContext?.NewMethod ?? restoredInternalCall?.Target;
        if (targetMethod is null || targetMethod.DeclaringType != rawType ||
            targetMethod.Signature!.ParameterTypes.Count != method.Signature!.ParameterTypes.Count)
            return false;

        // A mapped method needs a body, except a constructor on a generic instance type, and
        // always needs its method-info pointer field.
        if (methodContext is not null && ((methodContext.Rva == 0 && (!methodDefinition.IsConstructor || method.DeclaringType!.ToTypeSignature() is not GenericInstanceTypeSignature))
            || methodContext.NonGenericMethodInfoPointerField is null))
            return false;
        // The internal-call fallback is limited to non-generic static extern methods reached with
        // call, whose target is static, non-virtual and non-generic.
        if (restoredInternalCall is not null && (instruction.OpCode.Code != CilCode.Call || !methodDefinition.IsStatic
            || methodDefinition.IsConstructor || methodDefinition.IsVirtual || methodDefinition.IsAbstract
            || (methodDefinition.ImplAttributes & MethodImplAttributes.InternalCall) == 0 || method.Signature.HasThis
            || method.Signature.GenericParameterCount != 0 || methodDefinition.DeclaringType!.GenericParameters.Count != 0
            || !targetMethod.IsStatic || targetMethod.IsVirtual || targetMethod.Signature!.GenericParameterCount != 0))
            return false;
        // A constructor qualifies only through a plain call whose native value constructor
        // resolves to this same method context.
        if (methodDefinition.IsConstructor && (instruction.OpCode.Code != CilCode.Call || !TryGetNativeValueWrapper(method.DeclaringType!.ToTypeSignature(), out _)
            || !TryGetNativeValueConstructor(method, out _, out var constructedMethod) || !ReferenceEquals(constructedMethod, methodContext)))
            return false;
        // A callvirt to an overridable method on an unsealed type could dispatch elsewhere, so it
        // is rejected.
        if (instruction.OpCode.Code == CilCode.Callvirt && targetMethod.IsVirtual && !targetMethod.IsFinal && !typeContext.NewType!.IsSealed)
            return false;

        var genericContext = GenericContext.FromMethod(method);
        var result = method.Signature.ReturnType.InstantiateGenericTypes(genericContext);
        // By-ref, pointer, function-pointer and modified return types are rejected.
        if (result is ByReferenceTypeSignature or PointerTypeSignature or FunctionPointerTypeSignature or CustomModifierTypeSignature)
            return false;

        // Parameters that are not by-ref to self are not examined; each by-ref-to-self parameter
        // must be preserved by the callee and receive a by-ref self value from the stack.
        for (var index = 0; index < method.Signature.ParameterTypes.Count; index++)
            if (method.Signature.ParameterTypes[index].InstantiateGenericTypes(genericContext) is ByReferenceTypeSignature { BaseType: { } parameterSelf }
                && SignatureComparer.Default.Equals(parameterSelf, self))
            {
                if ((methodContext?.PreservesNativeValueReference(index) ?? restoredInternalCall.PreservesNativeValueReference(index))
                    && TryGetStackValue(instruction, method.Signature.ParameterTypes.Count - index - 1, out var argument)
                    && argument.Type is ByReferenceTypeSignature { BaseType: { } actualSelf }
                    && SignatureComparer.Default.Equals(actualSelf, self))
                    continue;

                return false;
            }

        return true;
    }
}
