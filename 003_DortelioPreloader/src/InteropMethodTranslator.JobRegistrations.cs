/*
 * Finds calls to JobsUtility.CreateJobReflectionData whose arguments are built by one fixed,
 * straight-line run of instructions, and records a replacement for each instruction of that run in
 * nativeJobInstructions. FindNativeJobRegistrations matches the run backwards from the call. It
 * asks TryGetJobRegistrationShape how many type and callback arguments to expect, then checks the
 * delegate with IsPrimaryJobDelegate and, inside the animation job producer, with
 * IsAnimationJobRegistration. The replacements re-emit the type loads against imported types, turn
 * the job-type and null-callback loads into nops, and send the call to an InteropNativeJobSupport
 * helper. TryTranslateNativeJobInstruction later reads the same map while emitting, so it only
 * finds what this scan recorded.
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
    /// A call that does not fully match the pattern is skipped, not reported. Only a failed
    /// ValidateManagedGenericUse or one of the two Fail paths ends the scan early with that result;
    /// otherwise it returns true.
    /// </summary>
    private bool FindNativeJobRegistrations(CilMethodBody source)
    {
        var code = source.Instructions;
        // Stays null until the first fully matched registration, so methods with no registration
        // never build the set.
        HashSet<CilInstruction>? boundaries = null;
        void AddBoundary(ICilLabel? label)
        {
            if (label is CilInstructionLabel { Instruction: { } target })
                boundaries!.Add(target);
        }

        for (var createIndex = 0; createIndex < code.Count; createIndex++)
        {
            var create = code[createIndex];
            // On success typeCount is 1 or 2, and optionalCallbacks is 0 or 2; the shape check
            // allows no other values.
            if (create.OpCode.Code != CilCode.Call ||
                create.Operand is not IMethodDescriptor createMethod ||
                !TryGetJobRegistrationShape(createMethod, out var typeCount, out var legacyJobType,
                    out var optionalCallbacks))
                continue;

            // Walk backwards over nops to the instructions that build the registration call's arguments.
            var cursor = createIndex;
            // Each call moves cursor back to the next instruction that is not a nop, and returns
            // null once it passes the start. After a full match cursor rests on the first argument
            // instruction, which the boundary check below relies on.
            CilInstruction? Previous()
            {
                do
                {
                    cursor--;
                    if (cursor < 0)
                        break;
                } while (code[cursor].OpCode.Code == CilCode.Nop);

                return cursor >= 0 ? code[cursor] : null;
            }

            var selectorLoads = new List<CilInstruction>();
            var valid = true;
            // Trailing callback arguments are pushed last, so they are met first going backwards.
            // Each must be a literal ldnull; for example, typeCount 1 has three object parameters,
            // and after the delegate that leaves two ldnull loads.
            for (var i = 0; i < optionalCallbacks; i++)
            {
                var optionalLoad = Previous();
                if (optionalLoad?.OpCode.Code != CilCode.Ldnull)
                {
                    valid = false;
                    break;
                }

                selectorLoads.Add(optionalLoad);
            }

            if (!valid)
                continue;

            // The instruction before the callbacks must be the constructor that builds the primary
            // delegate. It has to wrap a static managed callback with no native type and no bound
            // target.
            var primaryConstructor = Previous();
            if (primaryConstructor == null ||
                !delegateConstructors.TryGetValue(primaryConstructor, out var factory) ||
                factory.NativeType != null || !factory.ManagedCallback ||
                factory.Callback.Signature.HasThis || factory.BoundTargetBox != null)
                continue;

            // The ldftn must map to the same factory as the constructor, so the pointer and the
            // delegate describe one callback.
            var primaryToken = Previous();
            if (primaryToken?.OpCode.Code != CilCode.Ldftn ||
                !delegatePointers.TryGetValue(primaryToken, out var pointerFactory) ||
                !ReferenceEquals(factory, pointerFactory))
                continue;

            // A static callback's delegate target is always pushed as null.
            var primaryTarget = Previous();
            if (primaryTarget?.OpCode.Code != CilCode.Ldnull)
                continue;
            if (legacyJobType)
            {
                // The legacy job type must be an int constant; it is turned into a nop later, so
                // its value is never used.
                var jobType = Previous();
                if (jobType?.OpCode.Code != CilCode.Ldc_I4 || jobType.Operand is not int)
                    continue;
                selectorLoads.Add(jobType);
            }

            var typeArguments = new CilInstruction[typeCount];
            var typeLoads = new CilInstruction[typeCount];
            var payloadTypes = new TypeSignature[typeCount];
            var validShape = true;
            // Type arguments are pushed first and in order, so they are read last-to-first. Each
            // one is an ldtoken followed by a call to Type.GetTypeFromHandle, which is why the
            // call is met before its ldtoken.
            for (var i = typeCount - 1; i >= 0; i--)
            {
                typeLoads[i] = Previous()!;
                typeArguments[i] = Previous()!;
                if (typeLoads[i] == null || !IsTypeFromHandle(typeLoads[i]) ||
                    typeArguments[i]?.OpCode.Code != CilCode.Ldtoken ||
                    typeArguments[i].Operand is not ITypeDefOrRef typeArgument)
                {
                    validShape = false;
                    break;
                }

                currentInstruction = typeArguments[i];
                if (!ValidateManagedGenericUse(typeArgument.ToTypeSignature()))
                    return false;
                payloadTypes[i] = resolver.Resolve(typeArgument.ToTypeSignature())!;
                // A null resolved type rejects the match without failing the scan.
                if (payloadTypes[i] == null)
                {
                    validShape = false;
                    break;
                }
            }

            // The delegate's Invoke must take a ref to the first payload type.
            if (!validShape || !IsPrimaryJobDelegate(factory, payloadTypes[0]))
                continue;

            // Inside ProcessAnimationJobStruct`1 of AnimationModule a mismatched registration is
            // an error, not a skip. A legacy job-type form or any other callback or payload there
            // fails the whole scan.
            var animation = IsAnimationJobType(sourceMethod!.DeclaringType!,
                "UnityEngine.Animations.ProcessAnimationJobStruct`1");
            if (animation &&
                (legacyJobType ||
                 !IsAnimationJobRegistration(factory, payloadTypes)))
                return Fail("animation-job-registration-contract",
                    "The animation producer requires its exact restored Execute callback and payload.", create);

            // The boundary set is built once per method, on the first matching registration.
            if (boundaries == null)
            {
                // Instructions are keyed by identity, because two instructions can hold equal
                // opcodes and operands. The set collects every branch and switch target and every
                // exception-handler edge.
                boundaries = new HashSet<CilInstruction>(ReferenceEqualityComparer.Instance);
                foreach (var instruction in code)
                {
                    if (instruction.Operand is ICilLabel label)
                        AddBoundary(label);
                    else if (instruction.Operand is IReadOnlyList<ICilLabel> switchLabels)
                        foreach (var switchLabel in switchLabels)
                            AddBoundary(switchLabel);
                }

                foreach (var handler in source.ExceptionHandlers)
                {
                    AddBoundary(handler.TryStart);
                    AddBoundary(handler.TryEnd);
                    AddBoundary(handler.HandlerStart);
                    AddBoundary(handler.HandlerEnd);
                    AddBoundary(handler.FilterStart);
                }
            }

            // The check starts after the first argument instruction. A jump to that first
            // instruction runs the whole expression, but a jump into the middle would reach the
            // rewritten call with a different stack.
            for (var assemblyIndex = cursor + 1; assemblyIndex <= createIndex; assemblyIndex++)
                if (boundaries.Contains(code[assemblyIndex]))
                    return Fail("job-registration-control-flow",
                        "A branch or exception boundary enters a native job registration expression.",
                        code[assemblyIndex]);

            var runtimeImporter = imports.Module.DefaultImporter;
            for (var i = 0; i < typeCount; i++)
            {
                // Payload types are imported into the runtime module, so the emitted ldtoken
                // refers to types visible there.
                nativeJobInstructions.Add(typeArguments[i], new NativeJobInstruction(
                    CilOpCodes.Ldtoken, runtimeImporter.ImportType(payloadTypes[i].ToTypeDefOrRef())));
                nativeJobInstructions.Add(typeLoads[i], new NativeJobInstruction(
                    CilOpCodes.Call,
                    runtimeImporter.ImportMethod(typeof(Type).GetMethod("GetTypeFromHandle")!)));
            }

            // Removing these loads leaves only the types and the delegate on the stack, which
            // matches the helper's parameters.
            foreach (var load in selectorLoads)
                nativeJobInstructions.Add(load,
                    new NativeJobInstruction(CilOpCodes.Nop, null!));
            // The overload follows the type count; for example, typeCount 2 selects (Type, Type,
            // Delegate).
            var types = typeCount == 1
                ? new[] { typeof(Type), typeof(Delegate) }
                : new[] { typeof(Type), typeof(Type), typeof(Delegate) };
            var helper = animation
                ? nameof(InteropNativeJobSupport.CreateAnimationReflectionData)
                : nameof(InteropNativeJobSupport.CreateReflectionData);
            // Only the call is redirected. The ldnull, ldftn and constructor that build the
            // delegate are not in the map.
            nativeJobInstructions.Add(create, new NativeJobInstruction(CilOpCodes.Call,
                runtimeImporter.ImportMethod(typeof(InteropNativeJobSupport).GetMethod(helper, types)!)));
        }

        return true;
    }

    /// <summary>
    /// Accepts only a parameterless static GetJobReflectionData returning IntPtr on a one-parameter
    /// generic owner, with !0 as its single payload. Both the owner and its new type must constrain
    /// that parameter as a struct of the animation job type, and the callback must be the owner's
    /// Execute.
    /// </summary>
    private bool IsAnimationJobRegistration(
        DelegateFactory factory,
        TypeSignature[] payloadTypes)
    {
        var signature = sourceMethod!.Signature!;
        var owner = sourceMethod.DeclaringType!;
        if (!(sourceMethod.Name == "GetJobReflectionData" && sourceMethod.IsStatic &&
              InteropDelegateContracts.HasStandardConvention(signature) && !signature.HasThis &&
              signature.GenericParameterCount == 0 && signature.ParameterTypes.Count == 0 &&
              signature.ReturnType is CorLibTypeSignature { ElementType: ElementType.I } &&
              ownerType.OriginalType == null && factory.CallbackOwner == ownerType &&
              owner.GenericParameters.Count == 1 && ownerType.NewType.GenericParameters.Count == 1 &&
              payloadTypes.Length == 1 && IsAnimationPayload(payloadTypes[0])))
            return false;

        // This is how a C# struct constraint is encoded. Masking with SpecialConstraintMask
        // ignores variance bits but still requires exactly these two flags, so a class or other
        // extra special constraint fails.
        const GenericParameterAttributes structConstraint =
            GenericParameterAttributes.NotNullableValueTypeConstraint |
            GenericParameterAttributes.DefaultConstructorConstraint;
        if ((owner.GenericParameters[0].Attributes & GenericParameterAttributes.SpecialConstraintMask) !=
                structConstraint ||
            (ownerType.NewType.GenericParameters[0].Attributes & GenericParameterAttributes.SpecialConstraintMask) !=
                structConstraint ||
            !owner.GenericParameters[0].Constraints.Any(constraint =>
                IsAnimationJobType(constraint.Constraint, AnimationJobName)) ||
            !ownerType.NewType.GenericParameters[0].Constraints.Any(constraint =>
                IsAnimationJobType(constraint.Constraint, AnimationJobName)))
            return false;

        // The producer only accepts Execute(ref T, IntPtr, IntPtr, ref JobRanges, int) on the owner.
        var callback = factory.SourceCallback;
        // The callback cannot be a generic method instance, and its declaring type must be the
        // owner closed over its own !0.
        if (callback is not MethodSpecification &&
            callback.Name == "Execute" && callback.DeclaringType?.ToTypeSignature() is GenericInstanceTypeSignature closed &&
            SignatureComparer.Default.Equals(closed.GenericType, owner) && closed.TypeArguments.Count == 1 &&
            IsAnimationPayload(closed.TypeArguments[0]) &&
            callback.Signature is { } callbackSignature &&
            InteropDelegateContracts.HasStandardConvention(callbackSignature) &&
            !callbackSignature.HasThis && callbackSignature.GenericParameterCount == 0 &&
            callbackSignature.ReturnType.ElementType == ElementType.Void &&
            callbackSignature.ParameterTypes.Count == 5 &&
            callbackSignature.ParameterTypes[0] is ByReferenceTypeSignature callbackPayload &&
            IsAnimationPayload(callbackPayload.BaseType) &&
            callbackSignature.ParameterTypes[1] is CorLibTypeSignature { ElementType: ElementType.I } &&
            callbackSignature.ParameterTypes[2] is CorLibTypeSignature { ElementType: ElementType.I } &&
            callbackSignature.ParameterTypes[3] is ByReferenceTypeSignature jobRanges &&
            IsCoreJobType(jobRanges.BaseType.ToTypeDefOrRef(), "Unity.Jobs.LowLevel.Unsafe.JobRanges") &&
            callbackSignature.ParameterTypes[4] is CorLibTypeSignature { ElementType: ElementType.I4 })
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// The payload must be the first generic parameter of the type ("!0"), not a method parameter.
    /// </summary>
    private static bool IsAnimationPayload(TypeSignature type) =>
        type is GenericParameterSignature { ParameterType: GenericParameterType.Type, Index: 0 };

    /// <summary>
    /// Matches both the full name and the defining assembly, so a same-named type from another
    /// assembly is rejected.
    /// </summary>
    private static bool IsAnimationJobType(ITypeDescriptor? type, string name) =>
        type?.FullName == name &&
        InteropRestoredTypeSupport.GetAssemblyName(type.ToTypeSignature()) == "UnityEngine.AnimationModule";

    /// <summary>
    /// Example: (Type, JobType, object, object, object) gives typeCount 1, legacy true and
    /// optionalCallbacks 2, while (Type, Type, JobType, object) gives typeCount 2, legacy true and
    /// 0 callbacks.
    /// </summary>
    private static bool TryGetJobRegistrationShape(IMethodDescriptor method, out int typeCount,
        out bool legacyJobType, out int optionalCallbacks)
    {
        typeCount = 0;
        legacyJobType = false;
        optionalCallbacks = 0;
        if (method is MethodSpecification ||
            method.Name != "CreateJobReflectionData" ||
            !IsCoreJobType(method.DeclaringType, "Unity.Jobs.LowLevel.Unsafe.JobsUtility") ||
            !InteropDelegateContracts.HasStandardConvention(method.Signature!) ||
            method.Signature!.HasThis || method.Signature.GenericParameterCount != 0 ||
            method.Signature.ReturnType is not CorLibTypeSignature { ElementType: ElementType.I })
            return false;

        var parameters = method.Signature.ParameterTypes;
        // Counts at most two leading System.Type parameters; a first parameter of any other type
        // means this is not a registration.
        for (var i = 0; i < parameters.Count && i < 2 &&
                        InteropRestoredUnmanagedDelegateSupport
                            .IsSystemType(parameters[i].ToTypeDefOrRef(), "System.Type"); i++)
            typeCount++;
        if (typeCount == 0)
            return false;

        var index = typeCount;
        if (index < parameters.Count &&
            IsCoreJobType(parameters[index].ToTypeDefOrRef(), "Unity.Jobs.LowLevel.Unsafe.JobType"))
        {
            legacyJobType = true;
            index++;
        }

        var optional = parameters.Count - index;
        // Allowed tails are one or three objects. One type requires three; two types with a legacy
        // job type require exactly one.
        if (optional != 1 && optional != 3 || (typeCount == 1 && optional != 3) ||
            (typeCount == 2 && legacyJobType && optional != 1))
            return false;

        while (index < parameters.Count)
        {
            if (parameters[index] is not CorLibTypeSignature { ElementType: ElementType.Object })
                return false;
            index++;
        }

        // The first object parameter is the primary delegate, so only the rest are optional
        // callbacks.
        optionalCallbacks = optional - 1;
        return true;
    }

    /// <summary>
    /// Same name-plus-assembly match as above, against CoreModule.
    /// </summary>
    private static bool IsCoreJobType(ITypeDescriptor? type, string name) =>
        type?.FullName == name &&
        InteropRestoredTypeSupport.GetAssemblyName(type.ToTypeSignature()) == "UnityEngine.CoreModule";

    /// <summary>
    /// Invoke is checked as an instance method, as delegate Invoke methods are, after its signature
    /// is instantiated in the delegate's generic context so generic delegates compare against the
    /// concrete payload. The payload must be a generic parameter or a value type that is neither a
    /// corlib primitive nor an enum.
    /// </summary>
    private static bool IsPrimaryJobDelegate(DelegateFactory factory, TypeSignature payloadType)
    {
        // When there is no Invoke, invoke is null, so signature is null and the result is false.
        var invoke = factory.ManagedType.Resolve()?.Methods.SingleOrDefault(method => method.Name == "Invoke");
        var signature = invoke?.Signature?.InstantiateGenericTypes(GenericContext.FromType(factory.ManagedType));
        return signature is not null &&
               InteropDelegateContracts.HasStandardConvention(signature) && signature.HasThis &&
               signature.GenericParameterCount == 0 &&
               signature.ReturnType.ElementType == ElementType.Void &&
               signature.ParameterTypes.Count == 5 &&
               signature.ParameterTypes[0] is ByReferenceTypeSignature byReference &&
               SignatureComparer.Default.Equals(byReference.BaseType, payloadType) &&
               signature.ParameterTypes[1] is CorLibTypeSignature { ElementType: ElementType.I } &&
               signature.ParameterTypes[2] is CorLibTypeSignature { ElementType: ElementType.I } &&
               signature.ParameterTypes[3] is ByReferenceTypeSignature jobRanges &&
               IsCoreJobType(jobRanges.BaseType.ToTypeDefOrRef(), "Unity.Jobs.LowLevel.Unsafe.JobRanges") &&
               signature.ParameterTypes[4] is CorLibTypeSignature { ElementType: ElementType.I4 } &&
               (payloadType is GenericParameterSignature ||
                payloadType.IsValueType && payloadType is not CorLibTypeSignature &&
                payloadType.Resolve()?.IsEnum is not true);
    }

    /// <summary>
    /// Returns false with no output when the instruction has no recorded replacement. Otherwise it
    /// appends a new instruction with the recorded opcode and operand to body; the nop entries
    /// carry a null operand.
    /// </summary>
    private bool TryTranslateNativeJobInstruction(CilInstruction instruction,
        out CilInstruction translated)
    {
        translated = null!;
        if (!nativeJobInstructions.TryGetValue(instruction, out var native))
            return false;

        translated = new CilInstruction(native.OpCode, native.Operand);
        body.Add(translated);
        return true;
    }
}
