/*
 * Translates Unity's particle-system job scheduling extension methods (Schedule and ScheduleBatch)
 * by recognising one exact compiled body and emitting a short replacement that calls a managed
 * bridge in InteropNativeJobSupport. The signatures, locals and instruction stream of the original
 * body are checked against one of two fixed shapes, and any mismatch makes the method return false
 * before anything is written. Only after every check passes does it clear the target's locals and
 * append instructions to the shared body. It reads the sourceMethod, target, ownerType and imports
 * state kept elsewhere in the class.
 */
using System.Collections.Concurrent;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Returns true only when the whole replacement body has been emitted into body; a false result
    /// leaves body and the target's locals untouched.
    /// </summary>
    private bool TryTranslateParticleJobSchedule(CilMethodBody original)
    {
        TypeDefinition? declaringType = sourceMethod!.DeclaringType;
        string? name = sourceMethod.Name;
        // Gate on the declaring type, name, extension shape and body layout: one method generic
        // parameter, no exception handlers and exactly three locals, which the later checks index
        // as 0 to 2.
        if (!IsParticleJobType(declaringType,
                "UnityEngine.ParticleSystemJobs.IParticleSystemJobExtensions") ||
            name is not ("Schedule" or "ScheduleBatch") ||
            !InteropManagedJobContracts.IsExtensionMethod(sourceMethod, ownerType) ||
            !InteropDelegateContracts.HasStandardConvention(sourceMethod.Signature!)
            || sourceMethod.Signature!.HasThis ||
            sourceMethod.Signature.GenericParameterCount != 1 ||
            target.GenericParameters.Count != 1 ||
            original.ExceptionHandlers.Count != 0 ||
            original.LocalVariables.Count != 3) return false;
        // Three parameters (job, system, dependsOn) select the batch shape; the four-parameter
        // form adds an int between system and dependsOn, even when the name is ScheduleBatch.
        bool batch = sourceMethod.Signature.ParameterTypes.Count == 3;
        // Position of the dependsOn parameter, e.g. 2 in (job, system, dependsOn) and 3 in (job,
        // system, count, dependsOn); the replacement must have indexOffset + 1 parameters.
        int indexOffset = batch ? 2 : 3;
        MethodSignature source = sourceMethod.Signature;
        MethodSignature replacement = target.Signature!;
        // The replacement's second parameter is compared against the restored ParticleSystem type,
        // so that type must exist and be a class.
        InteropTypeContext? particleType = ownerType.AssemblyContext
            .TryGetTypeByName("UnityEngine.ParticleSystem");
        if (particleType?.OriginalType is null ||
            particleType.NewType.IsValueType ||
            particleType.NewType.IsInterface)
        {
            return false;
        }
        // Both signatures must agree: a job payload first, ParticleSystem second, JobHandle as the
        // return type and as the dependsOn parameter, and a target generic parameter constrained
        // to exactly struct plus new().
        if (replacement.ParameterTypes.Count != indexOffset + 1 || !target.IsStatic ||
            !InteropDelegateContracts.HasStandardConvention(replacement) ||
            replacement.HasThis || replacement.GenericParameterCount != 1 ||
            !JobPayload(source.ParameterTypes[0], false) ||
            !JobPayload(replacement.ParameterTypes[0], false) ||
            !IsParticleJobType(source.ParameterTypes[1].ToTypeDefOrRef(), "UnityEngine.ParticleSystem") ||
            !SignatureComparer.Default.Equals(replacement.ParameterTypes[1],
                particleType.NewType.ToTypeSignature()) ||
            !IsCoreJobType(source.ReturnType.ToTypeDefOrRef(),
                "Unity.Jobs.JobHandle") ||
            !IsCoreJobType(replacement.ReturnType.ToTypeDefOrRef(),
                "Unity.Jobs.JobHandle") ||
            !replacement.ReturnType.IsValueType ||
            !SignatureComparer.Default.Equals(source.ParameterTypes[indexOffset],
                source.ReturnType) || !SignatureComparer.Default.Equals(
                replacement.ParameterTypes[indexOffset], replacement.ReturnType) ||
            (target.GenericParameters[0].Attributes &
                GenericParameterAttributes.SpecialConstraintMask) !=
                (GenericParameterAttributes.NotNullableValueTypeConstraint |
                 GenericParameterAttributes.DefaultConstructorConstraint) ||
            (!batch && (source.ParameterTypes[2].ElementType != ElementType.I4 ||
                        replacement.ParameterTypes[2].ElementType != ElementType.I4)))
        {
            return false;
        }

        // Local 0 holds the schedule parameters; locals 1 and 2 both hold JobHandle values,
        // matching the stloc and ldloc operands checked below.
        if (!IsCoreJobType(original.LocalVariables[0].VariableType.ToTypeDefOrRef(), "Unity.Jobs.LowLevel.Unsafe.JobsUtility/JobScheduleParameters") ||
            !SignatureComparer.Default.Equals(original.LocalVariables[1].VariableType, source.ReturnType) ||
            !SignatureComparer.Default.Equals(original.LocalVariables[2].VariableType, source.ReturnType))
        {
            return false;
        }

        // Instructions whose opcode code is 0 (nop) are dropped so that padding does not shift the
        // fixed indices used below.
        CilInstruction[] instructions = original.Instructions
            .Where(instruction => instruction.OpCode.Code != 0)
            .ToArray();
        // Opcode shapes of the two accepted bodies; the non-batch one adds ldarg of the int, plus
        // ldc.i4 and conv.u, which push a zero pointer argument.
        CilCode[] pattern = batch
            ? [
                CilCode.Ldarga, CilCode.Ldarg, CilCode.Ldarg, CilCode.Call,
                CilCode.Call, CilCode.Stloc, CilCode.Ldloca, CilCode.Ldarg,
                CilCode.Callvirt, CilCode.Call, CilCode.Stloc,
                CilCode.Ldarg, CilCode.Ldloc, CilCode.Callvirt, CilCode.Ldloc,
                CilCode.Stloc, CilCode.Br, CilCode.Ldloc, CilCode.Ret]
            : [
                CilCode.Ldarga, CilCode.Ldarg, CilCode.Ldarg, CilCode.Call,
                CilCode.Call, CilCode.Stloc, CilCode.Ldloca, CilCode.Ldarg,
                CilCode.Ldarg, CilCode.Callvirt, CilCode.Ldc_I4, CilCode.Conv_U,
                CilCode.Call, CilCode.Stloc, CilCode.Ldarg, CilCode.Ldloc,
                CilCode.Callvirt, CilCode.Ldloc, CilCode.Stloc,
                CilCode.Br, CilCode.Ldloc, CilCode.Ret
            ];
        // Index of the GetManagedJobData callvirt: 8 in the batch shape, 9 in the other, because
        // the int ldarg comes first.
        int getterIndex = batch ? 8 : 9;
        // Index of the scheduling call; in the batch shape it is 9, so stloc is at 10,
        // SetManagedJobHandle at 13 and the br at 16 must jump to the ldloc at 17.
        int tailIndex = batch ? 9 : 12;
        // Checks operands as well as opcodes: which parameter or local each load and store uses,
        // that the branch targets the final ldloc, and, for the non-batch shape, that the constant
        // pushed is 0.
        if (instructions.Length != pattern.Length ||
            instructions.Where((instruction, index) => instruction.OpCode.Code != pattern[index]).Any() ||
            instructions[0].Operand != sourceMethod.Parameters[0] ||
            instructions[1].Operand != sourceMethod.Parameters[1] ||
            instructions[2].Operand != sourceMethod.Parameters[indexOffset] ||
            instructions[5].Operand != original.LocalVariables[0] ||
            instructions[6].Operand != original.LocalVariables[0] ||
            instructions[getterIndex - 1].Operand != sourceMethod.Parameters[1] ||
            instructions[tailIndex + 1].Operand != original.LocalVariables[1] ||
            instructions[tailIndex + 2].Operand != sourceMethod.Parameters[1] ||
            instructions[tailIndex + 3].Operand != original.LocalVariables[1] ||
            instructions[tailIndex + 5].Operand != original.LocalVariables[1] ||
            instructions[tailIndex + 6].Operand != original.LocalVariables[2] ||
            instructions[tailIndex + 8].Operand != original.LocalVariables[2] ||
            instructions[tailIndex + 7].Operand is not CilInstructionLabel label ||
            label.Instruction != instructions[tailIndex + 8] ||
            !batch && (instructions[7].Operand != sourceMethod.Parameters[2] ||
                       instructions[10].Operand is not 0))
            return false;
        // Selects the declaring type of GetReflectionData: the batch shape uses
        // IJobParticleSystemExtensions, and the four-parameter form uses the batch or plain
        // parallel-for extensions depending on the method name.
        string namespaceName = batch
            ? "IJobParticleSystemExtensions"
            : sourceMethod.Name == "ScheduleBatch"
                ? "IJobParticleSystemParallelForBatchExtensions"
                : "IJobParticleSystemParallelForExtensions";
        // Verifies each called member: the generic GetReflectionData returning a native int,
        // CreateScheduleParams taking the job, system, handle and native int, the instance
        // GetManagedJobData returning void*, SetManagedJobHandle taking the handle, and the
        // scheduler with its exact parameter list.
        if (instructions[3].Operand is not MethodSpecification jobGetter ||
            jobGetter.Name != "GetReflectionData" ||
            !IsParticleJobType(jobGetter.DeclaringType, $"UnityEngine.ParticleSystemJobs.{namespaceName}") ||
            !JobGenericCall(jobGetter) ||
            jobGetter.Method!.Signature!.ParameterTypes.Count != 0 ||
            jobGetter.Method.Signature.ReturnType.ElementType != ElementType.I ||
            instructions[4].Operand is not MethodSpecification creator ||
            creator.Name != "CreateScheduleParams" ||
            !IsParticleJobType(creator.DeclaringType, "UnityEngine.ParticleSystemJobs.ParticleSystemJobUtility") ||
            !JobGenericCall(creator) ||
            !SignatureComparer.Default.Equals(creator.Method!.Signature!.ReturnType,
                original.LocalVariables[0].VariableType) ||
            creator.Method.Signature.ParameterTypes.Count != 4 ||
            !JobPayload(creator.Method.Signature.ParameterTypes[0], true) ||
            !SignatureComparer.Default.Equals(creator.Method.Signature.ParameterTypes[1], source.ParameterTypes[1]) ||
            !SignatureComparer.Default.Equals(creator.Method.Signature.ParameterTypes[2], source.ReturnType) ||
            creator.Method.Signature.ParameterTypes[3].ElementType != ElementType.I ||
            instructions[getterIndex].Operand is not IMethodDescriptor getter ||
            getter is MethodSpecification ||
            getter.Name != "GetManagedJobData" ||
            !IsParticleJobType(getter.DeclaringType, "UnityEngine.ParticleSystem") ||
            !InteropDelegateContracts.HasStandardConvention(getter.Signature) ||
            !getter.Signature.HasThis || getter.Signature.GenericParameterCount != 0 ||
            getter.Signature.ParameterTypes.Count != 0 ||
            getter.Signature.ReturnType is not PointerTypeSignature { BaseType: CorLibTypeSignature { ElementType: ElementType.Void } } ||
            instructions[tailIndex + 4].Operand is not IMethodDescriptor binder ||
            binder is MethodSpecification ||
            binder.Name != "SetManagedJobHandle" ||
            !IsParticleJobType(binder.DeclaringType, "UnityEngine.ParticleSystem") ||
            !InteropDelegateContracts.HasStandardConvention(binder.Signature) ||
            !binder.Signature.HasThis || binder.Signature.GenericParameterCount != 0 ||
            binder.Signature.ReturnType.ElementType != ElementType.Void ||
            binder.Signature.ParameterTypes.Count != 1 ||
            !SignatureComparer.Default.Equals(binder.Signature.ParameterTypes[0], source.ReturnType) ||
            instructions[tailIndex].Operand is not IMethodDescriptor schedule ||
            schedule is MethodSpecification ||
            schedule.Name != (batch ? "ScheduleManagedJob" : "ScheduleParallelForDeferArraySize") ||
            !(batch ? IsParticleJobType(schedule.DeclaringType, "UnityEngine.ParticleSystem")
                : IsCoreJobType(schedule.DeclaringType, "Unity.Jobs.LowLevel.Unsafe.JobsUtility")) ||
            !InteropDelegateContracts.HasStandardConvention(schedule.Signature) ||
            schedule.Signature.HasThis || schedule.Signature.GenericParameterCount != 0 ||
            !SignatureComparer.Default.Equals(schedule.Signature.ReturnType, source.ReturnType) ||
            schedule.Signature.ParameterTypes.Count != (batch ? 2 : 4) ||
            schedule.Signature.ParameterTypes[0] is not ByReferenceTypeSignature scheduleParameterReference ||
            !SignatureComparer.Default.Equals(scheduleParameterReference.BaseType, original.LocalVariables[0].VariableType) ||
            (!SignatureComparer.Default.Equals(schedule.Signature.ParameterTypes[batch ? 1 : 2], getter.Signature.ReturnType) ||
             (!batch && (schedule.Signature.ParameterTypes[1].ElementType != ElementType.I4 ||
                         !SignatureComparer.Default.Equals(schedule.Signature.ParameterTypes[3], getter.Signature.ReturnType)))))
            return false;
        // The replacement needs the restored extension type and a counterpart of GetReflectionData
        // on it; without either, nothing is emitted.
        if (ownerType.AssemblyContext.TryGetTypeByName($"UnityEngine.ParticleSystemJobs.{namespaceName}") is not { } particleSystemJobType ||
            FindRestoredJobGetter(jobGetter, particleSystemJobType) is not { } restoredGetter)
            return false;
        // The new body only uses arguments and the stack, so the original three locals are
        // removed.
        target.CilMethodBody!.LocalVariables.Clear();
        // !!0, the target's own method type parameter, used to instantiate both calls.
        GenericParameterSignature genericParameter = new(imports.Module, GenericParameterType.Method, 0);
        ReferenceImporter importer = imports.Module.DefaultImporter;
        // The job is passed by address, as in the original ldarga.
        body.Add(CilOpCodes.Ldarga, target.Parameters[0]);
        // Calls the restored getter, by name and signature, on the restored type, instantiated
        // over the target's job type.
        body.Add(CilOpCodes.Call, importer.ImportMethod(
            new MemberReference(particleSystemJobType.NewType, restoredGetter.Name, restoredGetter.Signature)
                .MakeGenericInstanceMethod(genericParameter)));
        // Passes parameters 1 to indexOffset in order, e.g. system, count and dependsOn for the
        // four-parameter form.
        for (int index = 1; index <= indexOffset; index++)
            body.Add(CilOpCodes.Ldarg, target.Parameters[index]);
        // The batch shape goes to ScheduleParticleSystem and the other to
        // ScheduleParticleSystemParallelFor.
        string bridgeName = batch
            ? nameof(InteropNativeJobSupport.ScheduleParticleSystem)
            : nameof(InteropNativeJobSupport.ScheduleParticleSystemParallelFor);
        IMethodDefOrRef bridge = (IMethodDefOrRef)importer.ImportMethod(typeof(InteropNativeJobSupport).GetMethod(bridgeName)!);
        // The bridge is instantiated over the job type and the replacement's JobHandle type, and
        // its result is returned directly.
        body.Add(CilOpCodes.Call, bridge.MakeGenericInstanceMethod(genericParameter, replacement.ReturnType));
        body.Add(CilOpCodes.Ret);
        return true;
    }

    /// <summary>
    /// A type matches only when both its full name and its resolved assembly,
    /// UnityEngine.ParticleSystemModule, are correct; a null type never matches.
    /// </summary>
    private static bool IsParticleJobType(ITypeDescriptor? type, string name) =>
        type?.FullName == name &&
        InteropRestoredTypeSupport.GetAssemblyName(type.ToTypeSignature()) == "UnityEngine.ParticleSystemModule";
}
