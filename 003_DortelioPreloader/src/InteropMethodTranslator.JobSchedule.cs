/*
 * Recognizes the compiled body of a Unity job scheduling extension method (IJobExtensions,
 * IJobForExtensions or IJobParallelForExtensions in UnityEngine.CoreModule) and rewrites the
 * target method to call an InteropNativeJobSupport scheduler instead. TryTranslateJobSchedule
 * first validates both signatures. It then requires the source IL, with nops removed, to match one
 * fixed instruction sequence, and checks each called method. Only after every check passes does it
 * look up the restored reflection-data getter through FindRestoredJobGetter and emit a new body,
 * so every false return happens before the target is touched. JobPayload and JobGenericCall are
 * the shared tests that a type or a generic call is built on the method's own first generic
 * parameter.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using System.Linq;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Returns false on the first mismatch; returns true only after the target body has been
    /// rewritten.
    /// </summary>
    private bool TryTranslateJobSchedule(CilMethodBody original)
    {
        // A method already returned by TryGetMethodByUnityAssemblyMethod for sourceMethod also
        // ends translation here.
        if (!InteropManagedJobContracts.IsExtensionMethod(sourceMethod, ownerType) ||
            sourceMethod.DeclaringModule.Assembly.Name != "UnityEngine.CoreModule" ||
            sourceMethod.DeclaringType.FullName is not ("Unity.Jobs.IJobExtensions" or
                "Unity.Jobs.IJobForExtensions" or "Unity.Jobs.IJobParallelForExtensions") ||
            ownerType.TryGetMethodByUnityAssemblyMethod(sourceMethod) is not null)
        {
            return false;
        }

        // The two required locals are later checked to be the JobScheduleParameters struct and the
        // JobHandle result.
        if ((string)sourceMethod.Name is not ("Schedule" or "ScheduleByRef" or "ScheduleParallel" or
            "ScheduleParallelByRef") || !sourceMethod.IsStatic ||
            !InteropDelegateContracts.HasStandardConvention(sourceMethod.Signature) ||
            sourceMethod.Signature.HasThis ||
            sourceMethod.Signature.GenericParameterCount != 1 ||
            sourceMethod.GenericParameters.Count != 1 ||
            target.GenericParameters.Count != 1 ||
            original.ExceptionHandlers.Count != 0 || original.LocalVariables.Count != 2)
        {
            return false;
        }

        bool runner = sourceMethod.DeclaringType.FullName == "Unity.Jobs.IJobExtensions";
        bool forJob = sourceMethod.DeclaringType.FullName == "Unity.Jobs.IJobForExtensions";
        // IJobParallelForExtensions has no ScheduleParallel forms, so the parallel names are
        // accepted only on IJobForExtensions.
        bool parallel = (string)sourceMethod.Name is "ScheduleParallel" or "ScheduleParallelByRef";
        if (parallel && !forJob)
        {
            return false;
        }
        bool hasBatch = runner || (forJob && !parallel);
        bool byRef = (string)sourceMethod.Name is "ScheduleByRef" or "ScheduleParallelByRef";
        // The JobHandle argument comes after the job and any int arguments. For example,
        // IJobParallelForExtensions.Schedule(job, int, int, JobHandle) gives handleIndex 3 and
        // argumentCount 4. IJobForExtensions.Schedule(job, int, JobHandle) gives 2, and
        // IJobExtensions.Schedule(job, JobHandle) gives 1.
        int handleIndex = runner ? 1 : hasBatch ? 2 : 3;
        int argumentCount = handleIndex + 1;
        MethodSignature sourceSignature = sourceMethod.Signature!;
        MethodSignature targetSignature = target.Signature!;
        // The target's handle parameter must be the same type as its return type, and its generic
        // parameter must carry both the struct and new() constraints.
        if (sourceSignature.ParameterTypes.Count != argumentCount ||
            targetSignature.ParameterTypes.Count != argumentCount ||
            !target.IsStatic ||
            !InteropDelegateContracts.HasStandardConvention(targetSignature) ||
            targetSignature.HasThis ||
            targetSignature.GenericParameterCount != 1 ||
            !IsCoreJobType(sourceSignature.ReturnType.ToTypeDefOrRef(), "Unity.Jobs.JobHandle") ||
            !IsCoreJobType(targetSignature.ReturnType.ToTypeDefOrRef(), "Unity.Jobs.JobHandle") ||
            !targetSignature.ReturnType.IsValueType ||
            !JobPayload(sourceSignature.ParameterTypes[0], byRef) ||
            !JobPayload(targetSignature.ParameterTypes[0], byRef) ||
            !IsCoreJobType(sourceSignature.ParameterTypes[handleIndex].ToTypeDefOrRef(),
                "Unity.Jobs.JobHandle") || !SignatureComparer.Default.Equals(
                targetSignature.ParameterTypes[handleIndex],
                targetSignature.ReturnType) ||
            (target.GenericParameters[0].Attributes &
                (GenericParameterAttributes.NotNullableValueTypeConstraint |
                 GenericParameterAttributes.DefaultConstructorConstraint)) !=
            (GenericParameterAttributes.NotNullableValueTypeConstraint |
             GenericParameterAttributes.DefaultConstructorConstraint))
        {
            return false;
        }
        // Every parameter between the job and the handle must be Int32 in both signatures. For
        // IJobExtensions the loop does not run.
        for (int p = 1; p < handleIndex; p++)
        {
            if (sourceSignature.ParameterTypes[p].ElementType != ElementType.I4 ||
                targetSignature.ParameterTypes[p].ElementType != ElementType.I4)
            {
                return false;
            }
        }

        CilLocalVariable parameters = original.LocalVariables[0];
        CilLocalVariable handle = original.LocalVariables[1];
        if (!IsCoreJobType(parameters.VariableType.ToTypeDefOrRef(),
                "Unity.Jobs.LowLevel.Unsafe.JobsUtility/JobScheduleParameters") ||
            !IsCoreJobType(handle.VariableType.ToTypeDefOrRef(), "Unity.Jobs.JobHandle"))
        {
            return false;
        }
        // Removing nops first lets bodies that differ only in nop padding match the same pattern.
        CilInstruction[] instructions = original.Instructions
            .Where(instruction => instruction.OpCode.Code != CilCode.Nop).ToArray();
        // The sequence loads the parameters local, loads the job, calls AddressOf and
        // GetReflectionData, loads the handle argument and a constant, and calls the constructor.
        // It then loads the local again, optionally loads two int arguments, calls the scheduler,
        // stores the handle, branches, and returns the loaded handle.
        CilCode[] pattern = runner
            ? [CilCode.Ldloca, 0, CilCode.Call, CilCode.Call,
                CilCode.Ldarg, CilCode.Ldc_I4, CilCode.Call, CilCode.Ldloca,
                CilCode.Call, CilCode.Stloc, CilCode.Br,
                CilCode.Ldloc, CilCode.Ret]
            : [CilCode.Ldloca, 0, CilCode.Call, CilCode.Call,
                CilCode.Ldarg, CilCode.Ldc_I4, CilCode.Call, CilCode.Ldloca,
                CilCode.Ldarg, CilCode.Ldarg, CilCode.Call, CilCode.Stloc, CilCode.Br,
                CilCode.Ldloc, CilCode.Ret];
        // The 0 placeholder becomes Ldarg for ByRef forms, where the job parameter is already a
        // reference, and Ldarga otherwise.
        pattern[1] = byRef ? CilCode.Ldarg : CilCode.Ldarga;
        // Position of the scheduler call: 8 without the two extra int loads, 10 with them.
        int batchIndex = runner ? 8 : 10;
        // The constant feeds the constructor's ScheduleMode argument and must be 2 when hasBatch
        // is set and 1 otherwise. The store and the reload must use the handle local, and the
        // branch must land on that reload. For IJobForExtensions.Schedule both int loads must read
        // parameter 1; for the other non-IJobExtensions forms they read parameters 1 and 2.
        if (instructions.Length != pattern.Length || instructions.Where((instruction, index) =>
                instruction.OpCode.Code != pattern[index]).Any() ||
            instructions[0].Operand != parameters || instructions[7].Operand != parameters ||
            instructions[1].Operand != sourceMethod.Parameters[0] ||
            instructions[4].Operand != sourceMethod.Parameters[handleIndex] ||
            instructions[5].Operand is not int recordedBatchSize ||
            recordedBatchSize != (hasBatch ? 2 : 1) ||
            instructions[batchIndex + 1].Operand != handle ||
            instructions[batchIndex + 3].Operand != handle ||
            instructions[batchIndex + 2].Operand is not CilInstructionLabel label ||
            label.Instruction != instructions[batchIndex + 3] ||
            (!runner && (instructions[8].Operand != sourceMethod.Parameters[1] ||
                instructions[9].Operand != sourceMethod.Parameters[hasBatch ? 1 : 2])))
        {
            return false;
        }

        // AddressOf must be a UnsafeUtility generic call on the job type that takes ref T and
        // returns void*. GetReflectionData must be declared on the same extension type, take no
        // parameters and return IntPtr.
        if (instructions[2].Operand is not MethodSpecification addressOf ||
            addressOf.Name != "AddressOf" ||
            !IsCoreJobType(addressOf.DeclaringType,
                "Unity.Collections.LowLevel.Unsafe.UnsafeUtility") ||
            !JobGenericCall(addressOf) || addressOf.Method!.Signature!.ParameterTypes.Count != 1 ||
            !JobPayload(addressOf.Method.Signature.ParameterTypes[0], true) ||
            addressOf.Method.Signature.ReturnType is not PointerTypeSignature pointer ||
            pointer.BaseType is not CorLibTypeSignature voidType ||
            voidType.ElementType != ElementType.Void ||
            instructions[3].Operand is not MethodSpecification getter ||
            getter.Name != "GetReflectionData" ||
            !SignatureComparer.Default.Equals(getter.DeclaringType,
                sourceMethod.DeclaringType) ||
            !JobGenericCall(getter) || getter.Method!.Signature!.ParameterTypes.Count != 0 ||
            getter.Method.Signature.ReturnType.ElementType != ElementType.I)
        {
            return false;
        }

        // The constructor must be the non-generic JobScheduleParameters instance constructor
        // taking the AddressOf pointer, an IntPtr, a JobHandle and a ScheduleMode.
        if (instructions[6].Operand is not IMethodDescriptor constructor ||
            constructor is MethodSpecification || constructor.Name != ".ctor" ||
            !IsCoreJobType(constructor.DeclaringType,
                "Unity.Jobs.LowLevel.Unsafe.JobsUtility/JobScheduleParameters") ||
            !InteropDelegateContracts.HasStandardConvention(constructor.Signature) ||
            !constructor.Signature!.HasThis || constructor.Signature.GenericParameterCount != 0 ||
            constructor.Signature.ReturnType.ElementType != ElementType.Void ||
            constructor.Signature.ParameterTypes.Count != 4 ||
            !SignatureComparer.Default.Equals(constructor.Signature.ParameterTypes[0],
                addressOf.Method.Signature.ReturnType) ||
            constructor.Signature.ParameterTypes[1].ElementType != ElementType.I ||
            !IsCoreJobType(constructor.Signature.ParameterTypes[2].ToTypeDefOrRef(),
                "Unity.Jobs.JobHandle") ||
            !IsCoreJobType(constructor.Signature.ParameterTypes[3].ToTypeDefOrRef(),
                "Unity.Jobs.LowLevel.Unsafe.ScheduleMode"))
        {
            return false;
        }

        // The scheduler is JobsUtility.Schedule(ref JobScheduleParameters) for IJobExtensions, or
        // ScheduleParallelFor with two extra Int32 parameters otherwise.
        if (instructions[batchIndex].Operand is not IMethodDescriptor batch ||
            batch is MethodSpecification ||
            batch.Name != (runner ? "Schedule" : "ScheduleParallelFor") ||
            !IsCoreJobType(batch.DeclaringType, "Unity.Jobs.LowLevel.Unsafe.JobsUtility") ||
            !InteropDelegateContracts.HasStandardConvention(batch.Signature) ||
            batch.Signature!.HasThis || batch.Signature.GenericParameterCount != 0 ||
            !IsCoreJobType(batch.Signature.ReturnType.ToTypeDefOrRef(),
                "Unity.Jobs.JobHandle") ||
            batch.Signature.ParameterTypes.Count != (runner ? 1 : 3) ||
            batch.Signature.ParameterTypes[0] is not ByReferenceTypeSignature batchParameters ||
            !SignatureComparer.Default.Equals(batchParameters.BaseType, parameters.VariableType) ||
            (!runner && (batch.Signature.ParameterTypes[1].ElementType != ElementType.I4 ||
                batch.Signature.ParameterTypes[2].ElementType != ElementType.I4)))
        {
            return false;
        }
        // Without a matching restored getter there is nothing to call, so the translation gives up
        // before touching the target.
        MethodDefinition managedGetter = FindRestoredJobGetter(getter);
        if (managedGetter is null)
        {
            return false;
        }

        // The emitted sequence keeps values on the stack and declares no locals.
        target.CilMethodBody!.LocalVariables.Clear();
        // Stands for the target's own first generic parameter (!!0), used to instantiate both
        // emitted calls.
        GenericParameterSignature genericPayload =
            new(imports.Module, GenericParameterType.Method, 0);
        ReferenceImporter reference = imports.Module.DefaultImporter;
        // The job reference stays on the stack beneath the getter's IntPtr result. Together with
        // the remaining arguments, these form the argument list of the support method.
        body.Add(byRef ? CilOpCodes.Ldarg : CilOpCodes.Ldarga, target.Parameters[0]);
        body.Add(CilOpCodes.Call, reference.ImportMethod(
            new MemberReference(ownerType.NewType, managedGetter.Name,
                managedGetter.Signature!)
                .MakeGenericInstanceMethod(genericPayload)));
        // Forwards the int arguments and the JobHandle unchanged, in their original order.
        for (int p = 1; p < argumentCount; p++)
        {
            body.Add(CilOpCodes.Ldarg, target.Parameters[p]);
        }
        // IJobExtensions maps to Schedule, IJobForExtensions.Schedule to ScheduleFor, and every
        // remaining accepted form to ScheduleParallelFor.
        string batchName = runner ? nameof(InteropNativeJobSupport.Schedule) :
            hasBatch ? nameof(InteropNativeJobSupport.ScheduleFor) :
            nameof(InteropNativeJobSupport.ScheduleParallelFor);
        IMethodDefOrRef batchTarget = (IMethodDefOrRef)reference.ImportMethod(
            typeof(InteropNativeJobSupport).GetMethod(batchName)!);
        // Instantiated with the job type and the target's JobHandle return type, which was checked
        // earlier to equal the handle parameter type.
        body.Add(CilOpCodes.Call, batchTarget.MakeGenericInstanceMethod(
            genericPayload, targetSignature.ReturnType));
        body.Add(CilOpCodes.Ret);
        return true;
    }

    /// <summary>
    /// Returns the restored managed counterpart of a GetReflectionData call, or null. getterOwner
    /// defaults to the current owner type.
    /// </summary>
    private MethodDefinition FindRestoredJobGetter(MethodSpecification getter,
        InteropTypeContext getterOwner = null)
    {
        getterOwner ??= ownerType;
        MethodDefinition unityGetter = getter.Method.Resolve();
        if (unityGetter is null || !InteropManagedJobContracts.IsExtensionMethod(unityGetter, getterOwner))
        {
            return null;
        }
        // The expected shape is static, with one generic parameter and no parameters, returning
        // IntPtr.
        MethodSignature expected = MethodSignature.CreateStatic(
            imports.Module.CorLibTypeFactory.IntPtr, 1);
        MethodDefinition candidate = getterOwner.TryGetRestoredManagedMethod(unityGetter);
        if (candidate is null || candidate.GenericParameters.Count != 1 ||
            !SignatureComparer.Default.Equals(candidate.Signature, expected))
        {
            return null;
        }
        // The candidate is called with the target's generic parameter, so its attributes must be
        // equal. Each restored constraint must also appear among the caller's, with the same
        // constraint count on both sides.
        GenericParameter caller = target.GenericParameters[0];
        GenericParameter restored = candidate.GenericParameters[0];
        if (caller.Attributes != restored.Attributes ||
            caller.Constraints.Count != restored.Constraints.Count ||
            !restored.Constraints.All(constraint => caller.Constraints.Any(
                candidate => SignatureComparer.Default.Equals(candidate.Constraint,
                    constraint.Constraint))))
        {
            return null;
        }
        return candidate;
    }

    /// <summary>
    /// True when the signature is the method's first generic parameter (!!0). When reference is
    /// set, the signature must instead be a by-ref to !!0, which is unwrapped before the test.
    /// </summary>
    private static bool JobPayload(TypeSignature signature, bool reference)
    {
        if (reference)
        {
            if (signature is not ByReferenceTypeSignature byReference)
            {
                return false;
            }
            signature = byReference.BaseType;
        }
        return signature is GenericParameterSignature { ParameterType: GenericParameterType.Method, Index: 0 };
    }

    /// <summary>
    /// True for a static, standard-convention generic method with one generic parameter,
    /// instantiated with exactly the caller's own !!0.
    /// </summary>
    private static bool JobGenericCall(MethodSpecification method)
    {
        return InteropDelegateContracts.HasStandardConvention(method.Method!.Signature!) &&
            !method.Method.Signature!.HasThis &&
            method.Method.Signature.GenericParameterCount == 1 &&
            method.Signature!.TypeArguments.Count == 1 &&
            JobPayload(method.Signature.TypeArguments[0], false);
    }
}
