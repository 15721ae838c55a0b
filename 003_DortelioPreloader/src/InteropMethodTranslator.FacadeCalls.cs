/*
 * Plans and emits the argument, receiver and result handling for a call whose source method maps
 * onto a rewritten native facade method, and separately recognises one fixed IL shape of Hash128
 * hashing. PlanMappedNativeCall compares the instantiated source and rewritten signatures with the
 * values tracked on the evaluation stack at currentInstruction, and returns a
 * NativeFacadeCallConversions plan, or null when no conversion is needed. EmitFacadeCallArguments
 * spills and reloads the stack using that plan. EmitFacadeCallResult casts the call's result and
 * keeps the spilled arguments alive. FindHash128ValueBuffer reads sourceMethod, target and the
 * original body, and returns the ComputeFromPtr call only when every shape check passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Returns false through Fail when any part of the call needs a conversion it cannot express.
    /// On success, plan stays null unless the result or some argument needs a reference conversion.
    /// Stack depths count from the top: for a three-parameter call, parameter 0 sits at depth 2,
    /// the last parameter at depth 0, and a receiver at depth 3.
    /// </summary>
    private bool PlanMappedNativeCall(
        CilOpCode code,
        IMethodDescriptor source,
        IMethodDescriptor rewritten,
        out NativeFacadeCallConversions? plan)
    {
        plan = null;
        // Shared with ArgumentCompatible, which adds argument entries with ??=. The result check
        // below runs first and may create this object, so entries added later land in that same
        // object rather than replacing it.
        NativeFacadeCallConversions? conversions = null;
        bool ResultFailure() => Fail(
            "native-facade-result-conversion",
            "The mapped native result needs an explicit representation conversion.",
            currentInstruction,
            null);

        // Decides whether the stack value at depth can be passed where rewrittenParameter is
        // expected, and records a reference conversion in conversions when a single cast will do.
        // Receivers follow different rules: an address may be stripped, and the numeric fallback
        // never applies.
        bool ArgumentCompatible(
            TypeSignature sourceParameter,
            TypeSignature rewrittenParameter,
            int depth,
            bool receiver)
        {
            // A receiver already converted for a constrained call is judged only by its converted
            // type.
            if (receiver
                && convertedConstrainedReceivers.TryGetValue(
                    currentInstruction!, out TypeSignature? constrainedReceiver))
            {
                return SignatureComparer.Default.Equals(constrainedReceiver, rewrittenParameter);
            }

            // An untracked stack slot cannot be proven compatible.
            if (!TryGetStackValue(currentInstruction!, depth, out StackValue value))
            {
                return false;
            }

            // A null literal carries no type, so only the kind of the rewritten parameter decides.
            if (value.IsNull)
            {
                return IsDelegateReferenceType(rewrittenParameter, true);
            }

            TypeSignature observedParameter = value.Type!;
            if (receiver)
            {
                // A receiver passed as the address of a proven native span's source type matches
                // when the source and rewritten parameters are that span's source type and
                // wrapper.
                NativeSpanBorrow? provenSpan = FindNativeSpanBorrow(source);
                if (provenSpan is { Root: not null }
                    && observedParameter is ByReferenceTypeSignature provenAddress
                    && SignatureComparer.Default.Equals(
                        provenAddress.BaseType, provenSpan.SourceType)
                    && SignatureComparer.Default.Equals(sourceParameter, provenSpan.SourceType)
                    && SignatureComparer.Default.Equals(rewrittenParameter, provenSpan.Wrapper))
                {
                    return true;
                }
            }

            // Value-type receivers arrive as addresses, so the address is stripped before
            // resolving. For a rewritten value type this is allowed only when the source maps from
            // a blittable struct whose new type is that rewritten type.
            if (receiver && observedParameter is ByReferenceTypeSignature receiverAddress
                && (sourceParameter.IsValueType
                    || (rewrittenParameter.IsValueType
                        && FindMappedSourceOwner(sourceParameter) is
                            { OriginalType.IsValueType: true,
                              ComputedTypeSpecifics:
                                  InteropTypeContext.TypeSpecifics.BlittableStruct } ownedValue
                        && ReferenceEquals(ownedValue.NewType, rewrittenParameter.Resolve()))))
            {
                observedParameter = receiverAddress.BaseType;
            }

            // A type with no interop representation fails the argument.
            TypeSignature? expectedParameter = resolver.Resolve(observedParameter);
            if (expectedParameter is null)
            {
                return false;
            }

            if (DelegateTypeCompatible(
                    observedParameter, sourceParameter, expectedParameter, rewrittenParameter))
            {
                return true;
            }

            // When both sides are void-pointer storage, any argument that resolves to a pointer or
            // to native int or uint is accepted. Receivers are excluded from this case.
            bool voidAddressCompatible = !receiver
                && IsStorageVoidPointer(sourceParameter)
                && IsStorageVoidPointer(rewrittenParameter);
            if (voidAddressCompatible)
            {
                bool sourcePointer = expectedParameter is PointerTypeSignature
                    || expectedParameter is CorLibTypeSignature expectedCorLib
                        && expectedCorLib.ElementType is
                            ElementType.I or ElementType.U;
                voidAddressCompatible = sourcePointer;
            }

            if (voidAddressCompatible)
            {
                return true;
            }

            bool objectArgument = SignatureComparer.Default.Equals(
                rewrittenParameter, context.CorLib.GetTypeByName("System.Object")
                    .NewType.ToTypeSignature());
            // A string passed as object matches only when both the observed and the resolved types
            // are string.
            bool exactObjectReference = objectArgument
                && observedParameter.ElementType == ElementType.String
                && expectedParameter.ElementType == ElementType.String;
            // A mapped interface whose new type is the resolved type, and whose resolved type is a
            // native array reference, may be passed as object.
            bool nativeInterfaceReference = objectArgument
                && FindMappedSourceOwner(observedParameter) is
                    { OriginalType.IsInterface: true } interfaceOwner
                && ReferenceEquals(interfaceOwner.NewType, expectedParameter.Resolve())
                && IsNativeArrayReference(expectedParameter);
            // An array whose element is a native array reference may be passed as object or as
            // System.Array.
            bool arrayHierarchy = observedParameter is ArrayBaseTypeSignature
                && (objectArgument || SignatureComparer.Default.Equals(
                    rewrittenParameter, context.CorLib.GetTypeByName("System.Array")
                        .NewType.ToTypeSignature()))
                && TryGetAddressElement(observedParameter, out TypeSignature? arrayElement)
                && IsNativeArrayReference(arrayElement);
            if (exactObjectReference || nativeInterfaceReference || arrayHierarchy
                || CanWrapBoxedBase(value, sourceParameter, rewrittenParameter)
                || CanWrapNativeInterfaceArgument(
                    currentInstruction!, depth, sourceParameter, rewrittenParameter))
            {
                // Every case accepted here records the rewritten parameter at this depth, and
                // EmitFacadeCallArguments casts to it with CastReference after reloading.
                conversions ??= new NativeFacadeCallConversions();
                conversions.Arguments.Add(depth, rewrittenParameter);
                return true;
            }

            // Fallback for plain values: a non-receiver passes when its resolved type and the
            // rewritten type map to the same numeric stack value.
            StackValue observed = NumericStackValue(expectedParameter);
            return !receiver && observed.Type is not null
                && SameStackValue(observed, NumericStackValue(rewrittenParameter));
        }

        GenericContext sourceContext = GenericContext.FromMethod(source);
        GenericContext rewrittenContext = GenericContext.FromMethod(rewritten);
        // Generic parameters are instantiated from each method's own context, so the two
        // signatures compare like for like.
        TypeSignature sourceResult = source.Signature!.ReturnType
            .InstantiateGenericTypes(sourceContext);
        TypeSignature? resultInterop = resolver.Resolve(sourceResult);
        TypeSignature rewrittenResult = rewritten.Signature!.ReturnType
            .InstantiateGenericTypes(rewrittenContext);
        if (resultInterop is null)
        {
            return ResultFailure();
        }

        // A mismatched result is accepted only for a planned native span result or a native vector
        // carrier. The carrier case records the resolved type so that EmitFacadeCallResult can
        // castclass to it.
        if (!SignatureComparer.Default.Equals(resultInterop, rewrittenResult)
            && !IsPlannedNativeSpanResult(source, rewritten))
        {
            if (!IsNativeVectorCarrier(sourceResult, resultInterop, rewrittenResult))
            {
                return ResultFailure();
            }

            conversions = new NativeFacadeCallConversions { Result = resultInterop };
        }

        // Each parameter must resolve and must either match the rewritten type or be a vector
        // carrier. Its stack value must then also pass ArgumentCompatible.
        for (int index = 0; index < source.Signature!.ParameterTypes.Count; index++)
        {
            TypeSignature sourceParameter = source.Signature!.ParameterTypes[index]
                .InstantiateGenericTypes(sourceContext);
            TypeSignature? interopParameter = resolver.Resolve(sourceParameter);
            TypeSignature rewrittenParameter = rewritten.Signature!
                .ParameterTypes[index].InstantiateGenericTypes(rewrittenContext);
            if (interopParameter is null
                || (!SignatureComparer.Default.Equals(interopParameter, rewrittenParameter)
                    && !IsNativeVectorCarrier(sourceParameter, interopParameter, rewrittenParameter))
                || !ArgumentCompatible(
                    sourceParameter,
                    rewrittenParameter,
                    source.Signature!.ParameterTypes.Count - index - 1,
                    false))
            {
                return Fail(
                    "native-facade-argument-conversion",
                    "The mapped native argument needs an explicit representation conversion.",
                    currentInstruction,
                    null);
            }
        }

        // The receiver is checked after all arguments, at the depth just below them. A newobj has
        // no receiver on the stack.
        if (code.Code != CilCode.Newobj && source.Signature!.HasThis
            && !ArgumentCompatible(
                source.DeclaringType!.ToTypeSignature(),
                rewritten.DeclaringType!.ToTypeSignature(),
                source.Signature!.ParameterTypes.Count,
                true))
        {
            return Fail(
                "native-facade-receiver-conversion",
                "The mapped native receiver needs an explicit representation conversion.",
                currentInstruction, null);
        }

        // Spills cover every depth from the top down to the deepest converted argument, because
        // the values above it must be moved to reach it. For example, conversions at depths 0 and
        // 2 give three spill slots.
        if (conversions is { Arguments.Count: > 0 })
        {
            int maximumDepth = 0;
            foreach (int depth in conversions.Arguments.Keys)
            {
                if (depth > maximumDepth)
                {
                    maximumDepth = depth;
                }
            }

            conversions.Spills = new CilLocalVariable[maximumDepth + 1];
            for (int depth = 0; depth <= maximumDepth; depth++)
            {
                // Addresses, pointers and function pointers cannot be stored and reloaded here,
                // and an unknown slot has no type to give a local.
                if (!TryGetStackValue(currentInstruction!, depth, out StackValue value)
                    || value.Type is ByReferenceTypeSignature
                        or PointerTypeSignature
                        or FunctionPointerTypeSignature)
                {
                    return Fail(
                        "native-facade-conversion-stack",
                        "A reference conversion cannot spill an unknown value or native alias.",
                        currentInstruction, null);
                }

                // A null slot keeps a null spill entry; emission pops it and reloads it with
                // ldnull.
                if (value.IsNull)
                {
                    continue;
                }

                TypeSignature? element = resolver.Resolve(value.Type);
                if (element is null
                    || !InteropDelegateContracts.CanBeArgument(element, false))
                {
                    return Fail(
                        "native-facade-conversion-stack",
                        "The reference conversion stack has no spillable representation.",
                        currentInstruction, null);
                }

                // Each non-null slot gets a local of its resolved type from AddArrayLocal.
                conversions.Spills[depth] = AddArrayLocal(element);
            }
        }

        plan = conversions;
        return true;
    }

    /// <summary>
    /// True when a value known to be a boxed mapped value type, typed as object on the stack and
    /// not rejected for native identity, can be passed as System.ValueType. It can instead be
    /// passed as System.Enum when the boxed owner is an enum, following the source parameter's
    /// intrinsic constraint.
    /// </summary>
    private bool CanWrapBoxedBase(
        StackValue value,
        TypeSignature sourceParameter,
        TypeSignature rewrittenParameter)
    {
        if (value.BoxedType is null
            || value.Type?.ElementType != ElementType.Object
            || InteropRestorationPlan.For(context)
                .GetNativeIdentityRejection(value.BoxedType) is not null
            || FindMappedSourceOwner(value.BoxedType)?.OriginalType is not { IsValueType: true } boxedOwner)
        {
            return false;
        }

        Type? intrinsic = InteropRestoredGenericSupport.GetIntrinsicConstraint(sourceParameter);
        string? name = intrinsic == typeof(ValueType)
            ? "System.ValueType"
            : intrinsic == typeof(Enum) && boxedOwner.IsEnum
                ? "System.Enum"
                : null;
        return name is not null
            && SignatureComparer.Default.Equals(
                rewrittenParameter, context.CorLib.GetTypeByName(name)
                    .NewType.ToTypeSignature());
    }

    /// <summary>
    /// Recognises a single-dimension zero-based array whose rewritten form is Il2CppArrayBase of
    /// the resolved element type. ProvesManagedBase must also link the resolved vector type to that
    /// carrier.
    /// </summary>
    private bool IsNativeVectorCarrier(
        TypeSignature source,
        TypeSignature vector,
        TypeSignature carrier)
    {
        return source is SzArrayTypeSignature
            && carrier is GenericInstanceTypeSignature managedArray
            && SignatureComparer.Default.Equals(
                managedArray.GenericType, imports.Il2CppArrayBase.ToTypeDefOrRef())
            && managedArray.TypeArguments.Count == 1
            && SignatureComparer.Default.Equals(
                resolver.Resolve(((TypeSpecificationSignature)source).BaseType),
                managedArray.TypeArguments[0])
            && ProvesManagedBase(vector, carrier, new HashSet<string>(), 0, true);
    }

    /// <summary>
    /// Emits the spill-and-reload sequence and returns its first instruction, or null when nothing
    /// was spilled. Depth 0 is stored first, then reloads run from the deepest slot upward so the
    /// original order returns. With three slots: stloc s0, stloc s1, stloc s2, then ldloc s2, ldloc
    /// s1, ldloc s0.
    /// </summary>
    private CilInstruction? EmitFacadeCallArguments(NativeFacadeCallConversions? plan)
    {
        if (plan?.Spills is null)
        {
            return null;
        }

        CilInstruction? first = null;
        for (int depth = 0; depth < plan.Spills.Length; depth++)
        {
            CilInstruction instruction = plan.Spills[depth] is null
                ? body.Add(CilOpCodes.Pop)
                : body.Add(CilOpCodes.Stloc, plan.Spills[depth]!);
            first ??= instruction;
        }

        for (int depth = plan.Spills.Length - 1; depth >= 0; depth--)
        {
            if (plan.Spills[depth] is null)
            {
                body.Add(CilOpCodes.Ldnull);
            }
            else
            {
                body.Add(CilOpCodes.Ldloc, plan.Spills[depth]!);
            }

            // Depths with a recorded conversion get CastReference, instantiated over the rewritten
            // parameter type, right after their reload.
            if (plan.Arguments.TryGetValue(depth, out TypeSignature? parameter))
            {
                body.Add(CilOpCodes.Call, ((IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(
                    typeof(InteropGenericValueSupport).GetMethod(nameof(InteropGenericValueSupport.CastReference))!)
                ).MakeGenericInstanceMethod(parameter));
            }
        }

        return first;
    }

    /// <summary>
    /// Casts the call's result to the resolved type when the plan recorded one, then keeps each
    /// converted argument's spill local alive. Converted depths always hold a non-null local,
    /// because null values return before any conversion is recorded.
    /// </summary>
    private void EmitFacadeCallResult(NativeFacadeCallConversions? plan)
    {
        if (plan is null)
        {
            return;
        }

        if (plan.Result is not null)
        {
            body.Add(CilOpCodes.Castclass, plan.Result.ToTypeDefOrRef());
        }

        foreach (int depth in plan.Arguments.Keys)
        {
            EmitAddressKeepAlive(plan.Spills![depth]!);
        }
    }

    /// <summary>
    /// Matches UnityEngine.Hash128 Compute&lt;T&gt;(ref T), which must be static and return
    /// Hash128, or Append&lt;T&gt;(ref T), which must be an instance method returning void. Either
    /// must come from UnityEngine.CoreModule, be plain IL, not be synchronized and have no
    /// handlers. Returns the ComputeFromPtr call instruction, or null when any check fails.
    /// </summary>
    private CilInstruction? FindHash128ValueBuffer(CilMethodBody original)
    {
        bool toSpan = sourceMethod!.Name == "Append";
        MethodSignature signature = sourceMethod.Signature!;
        TypeSignature owner = sourceMethod.DeclaringType!.ToTypeSignature();
        if ((sourceMethod.Name != "Compute" && !toSpan)
            || sourceMethod.IsStatic == toSpan
            || owner.FullName != "UnityEngine.Hash128"
            || !owner.IsValueType
            || sourceMethod.DeclaringModule!.Assembly!.Name != "UnityEngine.CoreModule"
            || sourceMethod.DeclaringType.GenericParameters.Count != 0
            || sourceMethod.GenericParameters.Count != 1
            || !InteropDelegateContracts.HasStandardConvention(signature)
            || signature.GenericParameterCount != 1
            || signature.ParameterTypes.Count != 1
            || signature.ParameterTypes[0] is not ByReferenceTypeSignature
                { BaseType: GenericParameterSignature
                    { ParameterType: GenericParameterType.Method, Index: 0 } } valueAddress
            || (toSpan
                ? signature.ReturnType.ElementType != ElementType.Void
                : !SignatureComparer.Default.Equals(signature.ReturnType, owner))
            || original.ExceptionHandlers.Count != 0
            || original.LocalVariables.Count != (toSpan ? 2 : 4)
            || (sourceMethod.ImplAttributes
                & (MethodImplAttributes.CodeTypeMask | MethodImplAttributes.Synchronized)) != 0)
        {
            return null;
        }

        // Nops are dropped so the remaining opcodes can be matched one to one against a fixed
        // sequence. All positions below index this filtered array.
        CilInstruction[] source = [.. original.Instructions
            .Where(instruction => instruction.OpCode.Code != CilCode.Nop)];
        CilCode[] expectedSource = toSpan
            ?
            [
                CilCode.Ldarg, CilCode.Stloc, CilCode.Ldloc, CilCode.Conv_U,
                CilCode.Stloc, CilCode.Ldloc, CilCode.Call, CilCode.Ldc_I4,
                CilCode.Ldc_I4, CilCode.Call, CilCode.Ldarg, CilCode.Call,
                CilCode.Ldc_I4, CilCode.Conv_U, CilCode.Stloc, CilCode.Ret
            ]
            :
            [
                CilCode.Ldarg, CilCode.Stloc, CilCode.Ldloc, CilCode.Conv_U,
                CilCode.Stloc, CilCode.Ldloca, CilCode.Initobj, CilCode.Ldloc,
                CilCode.Call, CilCode.Ldc_I4, CilCode.Ldc_I4, CilCode.Call,
                CilCode.Ldloca, CilCode.Call, CilCode.Ldloc, CilCode.Stloc,
                CilCode.Br, CilCode.Ldloc, CilCode.Ret
            ];
        if (source.Length != expectedSource.Length
            || source.Where((instruction, index) => instruction.OpCode.Code != expectedSource[index])
                .Any())
        {
            return null;
        }

        // LocalIs checks a local's declared type; LocalAt checks that every listed instruction
        // uses that local as its operand.
        bool LocalIs(int index, TypeSignature type)
        {
            return SignatureComparer.Default.Equals(
                original.LocalVariables[index].VariableType, type);
        }

        bool LocalAt(int index, params int[] positions)
        {
            foreach (int position in positions)
            {
                if (!ReferenceEquals(source[position].Operand, original.LocalVariables[index]))
                {
                    return false;
                }
            }

            return true;
        }

        CorLibTypeFactory factory = sourceMethod.DeclaringModule.CorLibTypeFactory;
        // The two shapes share a prefix, but Compute inserts an ldloca/initobj pair that shifts
        // later positions by two. The conversion, size and ComputeFromPtr calls therefore sit at
        // 6, 9 and 11 for Append, and at 8, 11 and 13 for Compute.
        int conversionIndex = toSpan ? 6 : 8;
        int writeIndex = toSpan ? 9 : 11;
        int argumentIndex = toSpan ? 11 : 13;
        // Both shapes pin the argument in local 1 and convert it to void* in local 0. They then
        // pass it through IntPtr's explicit operator, push constants 0 and 1 and a size call for
        // T, and call ComputeFromPtr on Hash128 with the IntPtr, three ints and a Hash128
        // reference.
        if (!LocalIs(0, factory.Void.MakePointerType())
            || !LocalIs(1, valueAddress.MakePinnedType())
            || !LocalAt(0, 4, toSpan ? 5 : 7)
            || !LocalAt(1, 1, 2)
            || source[0].Operand != sourceMethod.Parameters[0]
            || source[conversionIndex].Operand is not IMethodDescriptor conversion
            || conversion.Name != "op_Explicit"
            || !InteropRestoredUnmanagedDelegateSupport.IsSystemType(
                conversion.DeclaringType, "System.IntPtr")
            || !SignatureComparer.Default.Equals(
                conversion.Signature,
                MethodSignature.CreateStatic(factory.IntPtr, factory.Void.MakePointerType()))
            || source[conversionIndex + 1].Operand is not 0
            || source[conversionIndex + 2].Operand is not 1
            || source[writeIndex].Operand is not IMethodDescriptor valueSize
            || !IsValueSizeIntrinsic(valueSize, valueAddress.BaseType)
            || source[argumentIndex].Operand is not IMethodDescriptor compute
            || compute.Name != "ComputeFromPtr"
            || !SignatureComparer.Default.Equals(
                compute.DeclaringType, (ITypeDescriptor)sourceMethod.DeclaringType)
            || !SignatureComparer.Default.Equals(
                compute.Signature,
                MethodSignature.CreateStatic(
                    factory.Void,
                    factory.IntPtr,
                    factory.Int32,
                    factory.Int32,
                    factory.Int32,
                    owner.MakeByReferenceType())))
        {
            return null;
        }

        // Append passes this as the Hash128 reference and stores 0 into local 1 before returning.
        if (toSpan && (source[10].Operand != sourceMethod.Parameters.ThisParameter
            || source[12].Operand is not 0 || !LocalAt(1, 14)))
        {
            return null;
        }

        // Compute builds the result in local 2 after initobj and passes its address. It then
        // copies the result to local 3 and branches to the load of local 3 just before ret.
        if (!toSpan
            && (!LocalIs(2, owner)
                || !LocalIs(3, owner)
                || !LocalAt(2, 5, 12, 14)
                || !LocalAt(3, 15, 17)
                || source[6].Operand is not ITypeDefOrRef initialized
                || !SignatureComparer.Default.Equals(
                    initialized, (ITypeDefOrRef)sourceMethod.DeclaringType)
                || source[16].Operand is not CilInstructionLabel { Instruction: { } label }
                || !ReferenceEquals(label, source[17])))
        {
            return null;
        }

        // The target method must mirror the source with resolved types, and Hash128's resolved
        // type must have a stack address layout.
        TypeSignature? resolved = resolver.Resolve(owner);
        if (resolved is null
            || !HasStackAddressLayout(owner,
                resolved, new HashSet<TypeDefinition>()) || target.IsStatic != sourceMethod.IsStatic
            || target.GenericParameters.Count != 1
            || target.Signature!.GenericParameterCount != 1
            || target.Signature.ParameterTypes.Count != 1
            || !SignatureComparer.Default.Equals(
                target.Signature.ParameterTypes[0], resolver.Resolve(valueAddress))
            || !(toSpan
                ? target.Signature.ReturnType.ElementType == ElementType.Void
                    && SignatureComparer.Default.Equals(
                        target.Parameters.ThisParameter!.ParameterType,
                        resolved.MakeByReferenceType())
                : SignatureComparer.Default.Equals(
                    target.Signature.ReturnType, resolved)))
        {
            return null;
        }

        // This is index 13 for Compute and index 11 for Append.
        return source[argumentIndex];
    }
}
