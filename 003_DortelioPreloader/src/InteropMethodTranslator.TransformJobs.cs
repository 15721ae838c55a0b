/*
 * Recognizes compiled bodies of the transform-job schedule extension methods and rewrites them as
 * a call through InteropNativeJobSupport, and separately pairs field or array address instructions
 * with the instruction that immediately uses the address. TryTranslateTransformJobSchedule checks
 * signatures, the exact instruction sequence and each call operand, and returns false on any
 * mismatch before it writes to the target body. FindAddressOperations uses GetAddressBoundaries to
 * reject pairs split by a branch target or handler edge. ValidateAddressConsumer and the
 * blittability helpers decide which pairs go into the shared addressOperations and
 * addressConsumers maps.
 */
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Serialized;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Matches only the four Schedule variants with exactly two locals and no handlers, then
    /// replaces the target body with: job argument, restored job getter on T, transform array
    /// address, remaining arguments, helper call, return.
    /// </summary>
    private bool TryTranslateTransformJobSchedule(CilMethodBody original)
    {
        // The two flags are independent, so the four names cover every combination of read-only
        // and by-reference.
        bool isReadOnly = (string?)sourceMethod.Name is "ScheduleReadOnly" or "ScheduleReadOnlyByRef";
        bool isByReference = (string?)sourceMethod.Name is "ScheduleByRef" or "ScheduleReadOnlyByRef";
        bool isManagedJobExtension = IsCoreJobType(sourceMethod.DeclaringType,
            "UnityEngine.Jobs.IJobParallelForTransformExtensions") &&
            (string?)sourceMethod.Name is "Schedule" or "ScheduleByRef" or "ScheduleReadOnly" or "ScheduleReadOnlyByRef" &&
            InteropManagedJobContracts.IsExtensionMethod(sourceMethod, ownerType) &&
            InteropDelegateContracts.HasStandardConvention(sourceMethod.Signature) &&
            !sourceMethod.Signature.HasThis && sourceMethod.Signature.GenericParameterCount == 1 &&
            target.GenericParameters.Count == 1 && original.ExceptionHandlers.Count == 0 &&
            original.LocalVariables.Count == 2;
        if (!isManagedJobExtension)
            return false;

        // Counts the parameters after the job: transforms and dependsOn (2), or transforms, batch
        // size and dependsOn (3). The last one, at index payloadCount, is the JobHandle
        // dependency, which is why the signature must have payloadCount + 1 parameters.
        int payloadCount = isReadOnly ? 3 : 2;
        MethodSignature source = sourceMethod.Signature;
        MethodSignature rewritten = target.Signature;
        // The rewritten second parameter must equal this context's new type, so the lookup has to
        // succeed and yield a non-generic value type.
        InteropTypeContext transformType = ownerType.AssemblyContext
            .TryGetTypeByName("UnityEngine.Jobs.TransformAccessArray");
        // Both signatures must agree on shape: job payload first, TransformAccessArray second,
        // JobHandle as the last parameter and as the return type, an int batch size for read-only,
        // and a generic parameter constrained exactly to struct plus new().
        if (!(transformType?.OriginalType is not null && transformType.NewType.IsValueType &&
            transformType.NewType.GenericParameters.Count == 0 &&
            source.ParameterTypes.Count == payloadCount + 1 &&
            rewritten.ParameterTypes.Count == payloadCount + 1 && target.IsStatic &&
            InteropDelegateContracts.HasStandardConvention(rewritten) &&
            !rewritten.HasThis && rewritten.GenericParameterCount == 1 &&
            JobPayload(source.ParameterTypes[0], isByReference) &&
            JobPayload(rewritten.ParameterTypes[0], isByReference) &&
            source.ParameterTypes[1] is TypeDefOrRefSignature transformSignature &&
            transformSignature.IsValueType &&
            IsCoreJobType(transformSignature.Type, "UnityEngine.Jobs.TransformAccessArray") &&
            SignatureComparer.Default.Equals(rewritten.ParameterTypes[1],
                transformType.NewType.ToTypeSignature()) &&
            source.ReturnType is TypeDefOrRefSignature sourceHandle &&
            sourceHandle.IsValueType && IsCoreJobType(sourceHandle.Type, "Unity.Jobs.JobHandle") &&
            rewritten.ReturnType is TypeDefOrRefSignature rewrittenHandle &&
            rewrittenHandle.IsValueType && IsCoreJobType(rewrittenHandle.Type, "Unity.Jobs.JobHandle") &&
            SignatureComparer.Default.Equals(source.ParameterTypes[payloadCount], source.ReturnType) &&
            SignatureComparer.Default.Equals(rewritten.ParameterTypes[payloadCount],
                rewritten.ReturnType) &&
            (target.GenericParameters[0].Attributes &
                GenericParameterAttributes.SpecialConstraintMask) ==
                (GenericParameterAttributes.NotNullableValueTypeConstraint |
                GenericParameterAttributes.DefaultConstructorConstraint) &&
            (!isReadOnly || source.ParameterTypes[2].ElementType == ElementType.I4 &&
            rewritten.ParameterTypes[2].ElementType == ElementType.I4)))
        {
            return false;
        }

        // Local 0 holds the JobScheduleParameters struct built before scheduling, and local 1
        // holds the returned handle.
        CilLocalVariable parameters = original.LocalVariables[0];
        CilLocalVariable handle = original.LocalVariables[1];
        if (!IsCoreJobType(parameters.VariableType.ToTypeDefOrRef(),
            "Unity.Jobs.LowLevel.Unsafe.JobsUtility/JobScheduleParameters") ||
            !SignatureComparer.Default.Equals(handle.VariableType, source.ReturnType))
        {
            return false;
        }

        // Nops (opcode 0) are dropped so that padding does not change the positions checked below.
        CilInstruction[] instructions = original.Instructions.Where(instruction =>
            instruction.OpCode.Code != 0).ToArray();
        // Read-only trace: build params from the job address, reflection data, dependsOn and the
        // constant; load the transforms address; get its pointer; load the batch size; schedule;
        // store the handle; branch to its reload; return. The other variant lacks the batch-size
        // load, so it has 15 codes instead of 16.
        CilCode[] pattern = isReadOnly
            ? new[]
            {
                CilCode.Ldloca, isByReference ? CilCode.Ldarg : CilCode.Ldarga, CilCode.Call,
                CilCode.Call, CilCode.Ldarg, CilCode.Ldc_I4, CilCode.Call, CilCode.Ldloca,
                CilCode.Ldarga, CilCode.Call, CilCode.Ldarg, CilCode.Call, CilCode.Stloc,
                CilCode.Br, CilCode.Ldloc, CilCode.Ret
            }
            : new[]
            {
                CilCode.Ldloca, isByReference ? CilCode.Ldarg : CilCode.Ldarga, CilCode.Call,
                CilCode.Call, CilCode.Ldarg, CilCode.Ldc_I4, CilCode.Call, CilCode.Ldloca,
                CilCode.Ldarga, CilCode.Call, CilCode.Call, CilCode.Stloc, CilCode.Br,
                CilCode.Ldloc, CilCode.Ret
            };
        // The length must match first so that pattern[index] is always in range inside the
        // element-wise comparison.
        if (instructions.Length != pattern.Length || instructions.Where((instruction, index) =>
            instruction.OpCode.Code != pattern[index]).Any())
        {
            return false;
        }

        // Position of the JobsUtility schedule call: 11 when the extra batch-size load precedes
        // it, otherwise 10. The next three slots are stloc, br and ldloc.
        int transformIndex = isReadOnly ? 11 : 10;
        // Ties each load to the right operand: both ldloca to the parameters local, the job and
        // dependsOn loads to their parameters, the constant to 1, and the transforms address to
        // parameter 1. The branch must land on the following ldloc of the handle.
        if (instructions[0].Operand != parameters || instructions[7].Operand != parameters ||
            instructions[1].Operand != sourceMethod.Parameters[0] ||
            instructions[4].Operand != sourceMethod.Parameters[payloadCount] ||
            instructions[5].Operand is not 1 || instructions[8].Operand != sourceMethod.Parameters[1] ||
            instructions[transformIndex + 1].Operand != handle ||
            instructions[transformIndex + 2].Operand is not CilInstructionLabel afterLabel ||
            afterLabel.Instruction != instructions[transformIndex + 3] ||
            instructions[transformIndex + 3].Operand != handle ||
            (isReadOnly && instructions[10].Operand != sourceMethod.Parameters[2]))
        {
            return false;
        }

        // Slot 2 must be a generic UnsafeUtility.AddressOf taking the job by reference and
        // returning void*. Slot 3 must be a parameterless generic GetReflectionData on the
        // method's own declaring type returning a native int.
        if (instructions[2].Operand is not MethodSpecification fieldAddress ||
            fieldAddress.Name != "AddressOf" ||
            !IsCoreJobType(fieldAddress.DeclaringType, "Unity.Collections.LowLevel.Unsafe.UnsafeUtility") ||
            !JobGenericCall(fieldAddress) ||
            fieldAddress.Method.Signature.ParameterTypes.Count != 1 ||
            !JobPayload(fieldAddress.Method.Signature.ParameterTypes[0], true) ||
            fieldAddress.Method.Signature.ReturnType is not PointerTypeSignature
            {
                BaseType: CorLibTypeSignature { ElementType: ElementType.Void }
            } ||
            instructions[3].Operand is not MethodSpecification reflectionData ||
            reflectionData.Name != "GetReflectionData" ||
            !SignatureComparer.Default.Equals(reflectionData.DeclaringType,
                (ITypeDefOrRef)sourceMethod.DeclaringType) || !JobGenericCall(reflectionData) ||
            reflectionData.Method.Signature!.ParameterTypes.Count != 0 ||
            reflectionData.Method.Signature.ReturnType.ElementType != ElementType.I)
        {
            return false;
        }

        // The constructor's pointer parameter must have the same type as AddressOf's return, and
        // its third parameter must be the same JobHandle type. The constant checked above is
        // therefore passed as the ScheduleMode argument.
        if (instructions[6].Operand is not IMethodDescriptor parameterConstructor ||
            parameterConstructor is MethodSpecification || parameterConstructor.Name != ".ctor" ||
            !IsCoreJobType(parameterConstructor.DeclaringType,
                "Unity.Jobs.LowLevel.Unsafe.JobsUtility/JobScheduleParameters") ||
            !InteropDelegateContracts.HasStandardConvention(parameterConstructor.Signature) ||
            !parameterConstructor.Signature.HasThis ||
            parameterConstructor.Signature.GenericParameterCount != 0 ||
            parameterConstructor.Signature.ReturnType.ElementType != ElementType.Void ||
            parameterConstructor.Signature.ParameterTypes.Count != 4 ||
            !SignatureComparer.Default.Equals(parameterConstructor.Signature.ParameterTypes[0],
                fieldAddress.Method.Signature.ReturnType) ||
            parameterConstructor.Signature.ParameterTypes[1].ElementType != ElementType.I ||
            !SignatureComparer.Default.Equals(parameterConstructor.Signature.ParameterTypes[2],
                source.ReturnType) ||
            !IsCoreJobType(parameterConstructor.Signature.ParameterTypes[3].ToTypeDefOrRef(),
                "Unity.Jobs.LowLevel.Unsafe.ScheduleMode"))
        {
            return false;
        }

        // This instance call turns the transform array's address, loaded just before it, into the
        // native int that the schedule call takes.
        if (instructions[9].Operand is not IMethodDescriptor transformReadOnly ||
            transformReadOnly is MethodSpecification ||
            transformReadOnly.Name != "GetTransformAccessArrayForSchedule" ||
            !IsCoreJobType(transformReadOnly.DeclaringType, "UnityEngine.Jobs.TransformAccessArray") ||
            !InteropDelegateContracts.HasStandardConvention(transformReadOnly.Signature) ||
            !transformReadOnly.Signature.HasThis ||
            transformReadOnly.Signature.GenericParameterCount != 0 ||
            transformReadOnly.Signature.ParameterTypes.Count != 0 ||
            transformReadOnly.Signature.ReturnType.ElementType != ElementType.I)
        {
            return false;
        }

        // The schedule call must take the parameters local by reference, then a native int, plus
        // an int for the read-only variant, and return the same JobHandle type.
        if (instructions[transformIndex].Operand is not IMethodDescriptor scheduleMethod ||
            scheduleMethod is MethodSpecification ||
            scheduleMethod.Name != (isReadOnly ? "ScheduleParallelForTransformReadOnly" : "ScheduleParallelForTransform") ||
            !IsCoreJobType(scheduleMethod.DeclaringType, "Unity.Jobs.LowLevel.Unsafe.JobsUtility") ||
            !InteropDelegateContracts.HasStandardConvention(scheduleMethod.Signature) ||
            scheduleMethod.Signature.HasThis || scheduleMethod.Signature.GenericParameterCount != 0 ||
            !SignatureComparer.Default.Equals(scheduleMethod.Signature.ReturnType,
                source.ReturnType) ||
            scheduleMethod.Signature.ParameterTypes.Count != (isReadOnly ? 3 : 2) ||
            scheduleMethod.Signature.ParameterTypes[0] is not ByReferenceTypeSignature javaSchedule ||
            !SignatureComparer.Default.Equals(javaSchedule.BaseType, parameters.VariableType) ||
            scheduleMethod.Signature.ParameterTypes[1].ElementType != ElementType.I ||
            (isReadOnly && scheduleMethod.Signature.ParameterTypes[2].ElementType != ElementType.I4))
        {
            return false;
        }

        // Without the restored job getter for this reflection-data call there is nothing to emit,
        // so translation stops with the target still untouched.
        MethodDefinition jobGetter = FindRestoredJobGetter(reflectionData, null);
        if (jobGetter is null)
            return false;

        // The emitted body uses no locals, so the ones already on the target are cleared.
        target.CilMethodBody!.LocalVariables.Clear();
        // T refers to the target method's first generic parameter, which becomes the job type for
        // both emitted generic calls.
        GenericParameterSignature t = new(imports.Module, GenericParameterType.Method, 0);
        ReferenceImporter importer = imports.Module.DefaultImporter;
        // Mirrors the original load: the ByRef variants already receive an address, while the
        // by-value variants need the argument's address.
        body.Add(isByReference ? CilOpCodes.Ldarg : CilOpCodes.Ldarga, target.Parameters[0]);
        // The getter is referenced on the owner's new type by name and signature, then
        // instantiated with T.
        body.Add(CilOpCodes.Call, importer.ImportMethod(new MemberReference(ownerType.NewType,
            jobGetter.Name, jobGetter.Signature).MakeGenericInstanceMethod(t)));
        body.Add(CilOpCodes.Ldarga, target.Parameters[1]);
        // Trace: for Schedule, payloadCount 2 loads only Parameters[2], dependsOn. For
        // ScheduleReadOnly, payloadCount 3 loads the batch size and then dependsOn, in signature
        // order.
        for (int index = 2; index <= payloadCount; index++)
            body.Add(CilOpCodes.Ldarg, target.Parameters[index]);

        string method = isReadOnly ? "ScheduleTransformReadOnly" : "ScheduleTransform";
        // The helper's generic arguments are T, the rewritten transform array type and the
        // rewritten JobHandle type.
        IMethodDefOrRef helper = (IMethodDefOrRef)importer.ImportMethod(typeof(
            InteropNativeJobSupport).GetMethod(method)!);
        body.Add(CilOpCodes.Call, helper.MakeGenericInstanceMethod(t,
            rewritten.ParameterTypes[1], rewritten.ReturnType));
        body.Add(CilOpCodes.Ret);
        return true;
    }

    /// <summary>
    /// Scans the body for a field or element address that is consumed by the very next instruction,
    /// or by a stobj one simple value push later. Each accepted pair is recorded under both
    /// producer and consumer before scoped references are processed.
    /// </summary>
    private void FindAddressOperations(CilMethodBody original)
    {
        HashSet<CilInstruction> boundaries = GetAddressBoundaries(original);
        CilInstructionCollection instructions = original.Instructions;

        // The condition keeps index + 1 in range, so every producer has a next instruction to
        // inspect.
        for (int index = 0; index + 1 < instructions.Count; index++)
        {
            CilInstruction producer = instructions[index];
            // The fixed-array buffer's producer is handled separately and is left out of this
            // scan.
            if (producer == fixedArrayBuffer?.Producer)
                continue;

            if (producer.OpCode.Code != CilCode.Ldflda && producer.OpCode.Code != CilCode.Ldsflda &&
                producer.OpCode.Code != CilCode.Ldelema)
            {
                continue;
            }

            // A prefixed producer is skipped, because the prefix applies to it and cannot be
            // carried over.
            if (index > 0 && IsAddressPrefix(instructions[index - 1].OpCode.Code))
                continue;

            int consumerIndex = index + 1;
            CilInstruction consumer = instructions[consumerIndex];
            // Example: ldflda f; ldc.i4 5; stobj T pairs the address with the stobj, moving
            // consumerIndex past the pushed value.
            if (IsAddressStoreValue(consumer) && consumerIndex + 1 < instructions.Count &&
                instructions[consumerIndex + 1].OpCode.Code == CilCode.Stobj)
            {
                consumer = instructions[consumerIndex + 1]; consumerIndex++;
            }
            else if (consumer.OpCode.Code is not (CilCode.Ldobj or CilCode.Ldfld or CilCode.Initobj))
            {
                continue;
            }

            // If an instruction after the producer is a jump target or handler edge, another path
            // could reach the consumer with a different stack, so the pair is dropped. The
            // producer itself may be a boundary.
            bool crossesBoundary = false;
            for (int scan = index + 1; scan <= consumerIndex; scan++)
                crossesBoundary |= boundaries.Contains(instructions[scan]);
            if (crossesBoundary)
                continue;

            if (producer.OpCode.Code == CilCode.Ldelema)
            {
                if (!TryGetArrayAddress(producer, out AddressOperation arrayOperation))
                    continue;
                arrayOperation.Consumer = consumer;
                if (ValidateAddressConsumer(arrayOperation))
                {
                    addressOperations.Add(producer, arrayOperation);
                    addressConsumers.Add(consumer, arrayOperation);
                    // Jumping to the consumer means the loop's increment resumes after it, so the
                    // instructions inside an accepted pair are not rescanned.
                    index = consumerIndex;
                }
                continue;
            }

            // The preceding instruction is offered as context only when no path can reach the
            // producer from elsewhere.
            CilInstruction? valuePrefix = index > 0 && !boundaries.Contains(producer) ? instructions[index - 1] : null;
            if (!TryGetFieldAddress(producer, valuePrefix, out AddressOperation operation, false))
                continue;

            operation.Consumer = consumer;
            if (!ValidateAddressConsumer(operation))
                continue;

            addressOperations.Add(producer, operation);
            addressConsumers.Add(consumer, operation);
            index = consumerIndex;
        }

        FindScopedReferenceOperations(original);
    }

    /// <summary>
    /// These prefix opcodes are separate instructions that modify the instruction after them.
    /// </summary>
    private static bool IsAddressPrefix(CilCode code)
    {
        return code is CilCode.Constrained or CilCode.Volatile or CilCode.Unaligned or
            CilCode.Tailcall or CilCode.Readonly;
    }

    /// <summary>
    /// Collects every instruction that control can enter other than by falling through: branch and
    /// switch targets plus exception-region starts and ends. Labels without a resolved instruction
    /// are ignored.
    /// </summary>
    private static HashSet<CilInstruction> GetAddressBoundaries(CilMethodBody original)
    {
        // Reference equality keys the set by instruction identity rather than by any overridden
        // equality.
        HashSet<CilInstruction> boundaries = new(ReferenceEqualityComparer.Instance);

        void AddBoundary(ICilLabel? label)
        {
            if (label is CilInstructionLabel { Instruction: { } instruction })
                boundaries.Add(instruction);
        }

        foreach (CilInstruction instruction in original.Instructions)
        {
            if (instruction.Operand is ICilLabel label)
            {
                AddBoundary(label);
            }
            else if (instruction.Operand is IReadOnlyList<ICilLabel> switchTargets)
            {
                foreach (ICilLabel target in switchTargets)
                    AddBoundary(target);
            }
        }

        foreach (CilExceptionHandler exceptionHandler in original.ExceptionHandlers)
        {
            AddBoundary(exceptionHandler.TryStart);
            AddBoundary(exceptionHandler.TryEnd);
            AddBoundary(exceptionHandler.HandlerStart);
            AddBoundary(exceptionHandler.HandlerEnd);
            AddBoundary(exceptionHandler.FilterStart);
        }

        return boundaries;
    }

    private static bool IsAddressStoreValue(CilInstruction instruction)
    {
        return instruction.OpCode.Code is CilCode.Ldnull or CilCode.Ldc_I4 or
            CilCode.Ldc_I8 or CilCode.Ldc_R4 or CilCode.Ldc_R8 or
            CilCode.Ldarg or CilCode.Ldloc;
    }

    /// <summary>
    /// Accepts a pair only when the consumer's operand type and the address on the stack both match
    /// SourceElement, a needed accessor exists, and for writes the location is writable and the
    /// stored value fits.
    /// </summary>
    private bool ValidateAddressConsumer(AddressOperation operation)
    {
        CilInstruction consumer = operation.Consumer;
        // Native aggregate locations may only be read through ldfld, never loaded, stored or
        // initialized as a whole.
        if (consumer.OpCode.Code != CilCode.Ldfld && IsNativeAggregateLocation(operation))
            return false;

        // ldfld needs a value-type element, an instance field declared on exactly that element,
        // and a field type that itself resolves to an address element. An unresolved field is
        // rejected because Resolve()?.IsStatic is then null.
        if (consumer.OpCode.Code == CilCode.Ldfld)
        {
            if (!InteropTypeReferences.IsValueType(operation.SourceElement) ||
                consumer.Operand is not IFieldDescriptor field || field.Signature is null ||
                field.Resolve()?.IsStatic != false ||
                !SignatureComparer.Default.Equals(field.DeclaringType!.ToTypeSignature(),
                    operation.SourceElement) ||
                !TryGetAddressElement(field.Signature.FieldType.InstantiateGenericTypes(
                    GenericContext.FromField(field)), out _))
            {
                return false;
            }
        }
        else if (consumer.Operand is not ITypeDefOrRef consumedType ||
            !SignatureComparer.Default.Equals(consumedType.ToTypeSignature(), operation.SourceElement))
        {
            return false;
        }

        // For stobj the address sits below the value, at depth 1; for ldobj, ldfld and initobj it
        // is on top.
        if (!TryGetStackValue(consumer, consumer.OpCode.Code == CilCode.Stobj ? 1 : 0,
            out StackValue address) || address.Type is not ByReferenceTypeSignature address_type ||
            !SignatureComparer.Default.Equals(address_type.BaseType, operation.SourceElement))
        {
            return false;
        }

        // Field addresses go through an accessor, the setter for writes and the getter for reads,
        // so a missing one rules the pair out. Array addresses need neither.
        if (!operation.IsArray)
        {
            IMethodDescriptor? accessor = operation.IsWrite ? operation.Setter : operation.Getter;
            if (accessor is null)
                return false;
        }

        // Reads need no value check. Everything below applies only to stores and initobj.
        if (!operation.IsWrite)
            return true;
        if (operation.ReadOnly)
            return false;

        // A value-type element can be written through its address only when it is blittable.
        if (InteropTypeReferences.IsValueType(operation.SourceElement) && !IsBlittableAddressValue(operation))
            return false;

        if (consumer.OpCode.Code == CilCode.Initobj)
            return true;
        // The value stored by stobj sits on top of the stack.
        if (!TryGetStackValue(consumer, 0, out StackValue value))
            return false;
        // A null store fits only a reference-type element.
        if (value.IsNull)
            return !InteropTypeReferences.IsValueType(operation.SourceElement);
        if (SignatureComparer.Default.Equals(value.Type, operation.SourceElement))
            return true;
        if (!InteropTypeReferences.IsValueType(operation.SourceElement) &&
            IsReferenceStoreValue(value, operation))
        {
            return true;
        }

        // As a last resort, a value of another type is allowed when the element has an array
        // storage type and both reduce to the same numeric stack value.
        return ArrayStorageType(operation.SourceElement) is not null &&
            SameStackValue(NumericStackValue(value.Type), NumericStackValue(operation.SourceElement));
    }

    private bool IsBlittableAddressValue(AddressOperation operation)
    {
        return IsBlittableAddressValue(operation.SourceElement, operation.Element);
    }

    /// <summary>
    /// CorLib primitives count as blittable when they have an array storage type. Other types are
    /// resolved to their definition and must be computed as BlittableStruct, and the rewritten type
    /// must in any case be a value type.
    /// </summary>
    private bool IsBlittableAddressValue(TypeSignature source, TypeSignature rewritten)
    {
        if (!rewritten.IsValueType)
            return false;
        if (source is CorLibTypeSignature)
            return ArrayStorageType(source) is not null;

        TypeDefinition? resolved = resolver.ResolveRaw(source, true)?.Resolve();
        return resolved is not null && context.GetContextForNewType(resolved).ComputedTypeSpecifics ==
            InteropTypeContext.TypeSpecifics.BlittableStruct;
    }
}
