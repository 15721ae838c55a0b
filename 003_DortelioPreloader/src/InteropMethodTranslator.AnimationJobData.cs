/*
 * Checks that an AnimationScriptPlayable method named Create, CreateHandle, GetJobData or
 * SetJobData, and its generated counterpart, fit one exact shape, then rewrites the generated
 * GetJobData or SetJobData body. TranslateAnimationJobData calls
 * ValidateAnimationScriptPlayableMethod, which checks signatures, generic constraints, visibility,
 * the restored IAnimationJob and ProcessAnimationJobStruct`1 types, 64-bit blittable layouts and
 * the single m_Handle field. For the getter and setter it also matches the original IL, including
 * the GetHandle body it calls. On success the validator hands back the generated m_Handle field,
 * and the emitter uses it to build IL that passes the handle's address to
 * InteropNativeAnimationSupport.Read or Write.
 */
using System;
using System.Linq;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Returns true and the generated m_Handle field when every check passes; otherwise returns
    /// false with a reason, which is reset to null on success. The reason text is set before each
    /// group of checks, so a failure reports the message of the group it fell in.
    /// </summary>
    internal static bool ValidateAnimationScriptPlayableMethod(
        MethodDefinition original,
        MethodDefinition target,
        InteropTypeContext owner,
        InteropUnstripTypeResolver resolver,
        out FieldDefinition handleField,
        out string reason)
    {
        handleField = null;
        reason = "The original or generated AnimationScriptPlayable method does not match the supported contract.";
        // The original must be a real IL body on a non-generic struct with one method type
        // parameter. The target must be declared on the generated type, with the same name and
        // staticness, and a return type equal to the original's once resolved into the new
        // assembly.
        if (!IsAnimationScriptPlayableMethod(original) ||
            !original.HasMethodBody ||
            original.IsAbstract ||
            original.IsPInvokeImpl ||
            original.ImplAttributes != MethodImplAttributes.IL ||
            !original.DeclaringType.IsValueType ||
            original.DeclaringType.GenericParameters.Count != 0 ||
            !HasAnimationMethodSignature(original) ||
            original.GenericParameters.Count != 1 ||
            !HasAnimationJobConstraints(original.GenericParameters[0]) ||
            target?.DeclaringType != owner.NewType ||
            target.Name != original.Name ||
            target.IsStatic != original.IsStatic ||
            !HasAnimationMethodSignature(target) ||
            target.GenericParameters.Count != 1 ||
            !SignatureComparer.Default.Equals(target.Signature.ReturnType, resolver.Resolve(original.Signature.ReturnType)))
        {
            return false;
        }

        // HasAnimationMethodSignature gave both methods the same fixed parameter count for their
        // shared name, so indexing the target by the original's count stays in range.
        for (var i = 0; i < original.Signature.ParameterTypes.Count; i++)
        {
            if (!SignatureComparer.Default.Equals(target.Signature.ParameterTypes[i], resolver.Resolve(original.Signature.ParameterTypes[i])))
            {
                return false;
            }
        }

        // Create and CreateHandle are the static factories. GetJobData and SetJobData are the
        // instance accessors whose bodies get rewritten.
        var mutable = (string)original.Name is "Create" or "CreateHandle";
        // CreateHandle must be private and the other three public. The factories must be neither
        // virtual nor final, and the accessors both virtual and final. The target must copy the
        // original's virtual and final flags exactly.
        if (original.IsPrivate != (original.Name == "CreateHandle") ||
            original.IsPublic != (original.Name != "CreateHandle") ||
            original.IsVirtual == mutable ||
            original.IsFinal == mutable ||
            target.IsVirtual != original.IsVirtual ||
            target.IsFinal != original.IsFinal)
        {
            return false;
        }

        var job = owner.AssemblyContext.TryGetTypeByName(AnimationJobName);
        var processJob = owner.AssemblyContext.TryGetTypeByName("UnityEngine.Animations.ProcessAnimationJobStruct`1");
        // Both helper types must exist only in the generated assembly (no OriginalType):
        // IAnimationJob as an interface, and ProcessAnimationJobStruct`1 with one type parameter
        // carrying the same job constraints.
        if (job?.OriginalType is not null || job?.NewType.IsInterface != true || processJob is null || processJob.OriginalType is not null || processJob.NewType.GenericParameters.Count != 1 || !HasAnimationJobConstraints(processJob.NewType.GenericParameters[0]))
        {
            reason = "The restored IAnimationJob contract and animation producer are required.";
            return false;
        }

        const string versionReason = "AnimationScriptPlayable and its versioned handle require the exact generated blittable layout.";
        reason = versionReason;
        var namespaces = owner.AssemblyContext.GlobalContext;
        var handle = namespaces.TryGetTypeByName("UnityEngine.CoreModule", AnimationHandleName);
        var graph = namespaces.TryGetTypeByName("UnityEngine.CoreModule", AnimationGraphName);
        // The playable itself and its handle must be 16-byte blittable structs. The graph layout
        // is needed only by the factories, because only they take the graph as a parameter.
        if (!HasAnimationValueLayout(owner, 16) || !HasAnimationHandleLayout(handle) || (mutable && !HasAnimationHandleLayout(graph)))
        {
            return false;
        }

        var originalFields = original.DeclaringType.Fields.Where(field => !field.IsStatic).ToArray();
        var targetFields = owner.NewType.Fields.Where(field => !field.IsStatic).ToArray();
        // Both the original and the generated struct must hold exactly one instance field,
        // m_Handle. The generated one sits at offset 0 and has the generated handle type, so the
        // struct's address is also the handle's address.
        if (originalFields.Length != 1 ||
            originalFields[0].Name != "m_Handle" ||
            !IsCoreJobType(originalFields[0].Signature?.FieldType.ToTypeDefOrRef(), AnimationHandleName) ||
            targetFields.Length != 1 ||
            targetFields[0].Name != "m_Handle" ||
            targetFields[0].FieldOffset != 0 ||
            !SignatureComparer.Default.Equals(
                targetFields[0].Signature?.FieldType,
                handle.NewType.ToTypeSignature()))
        {
            return false;
        }

        // Only the accessors have their original IL matched. The factories pass here without a
        // body check.
        if (!mutable && !MatchesAnimationJobDataBody(original.CilMethodBody))
        {
            reason = "Only the exact Unity animation job type-check and data-copy body is supported.";
            return false;
        }

        handleField = targetFields[0];
        reason = null;
        return true;
    }

    /// <summary>
    /// Checks the calling convention, the single method type parameter, and that HasThis agrees
    /// with staticness. It then applies a fixed parameter and return shape per method name; any
    /// other name fails.
    /// </summary>
    private static bool HasAnimationMethodSignature(MethodDefinition method)
    {
        var signature = method.Signature;
        if (signature is null ||
            !InteropDelegateContracts.HasStandardConvention(signature) ||
            signature.GenericParameterCount != 1 ||
            signature.HasThis == method.IsStatic)
        {
            return false;
        }

        var parameters = signature.ParameterTypes;
        return (string)method.Name switch
        {
            "Create" => method.IsStatic && parameters.Count == 3 && IsAnimationJobType(signature.ReturnType.ToTypeDefOrRef(), AnimationPlayableName) && IsCoreJobType(parameters[0].ToTypeDefOrRef(), AnimationGraphName) && IsAnimationMethodPayload(parameters[1]) && parameters[2].ElementType == ElementType.I4,
            "CreateHandle" => method.IsStatic && parameters.Count == 2 && IsCoreJobType(signature.ReturnType.ToTypeDefOrRef(), AnimationHandleName) && IsCoreJobType(parameters[0].ToTypeDefOrRef(), AnimationGraphName) && parameters[1].ElementType == ElementType.I4,
            "GetJobData" => !method.IsStatic && parameters.Count == 0 && IsAnimationMethodPayload(signature.ReturnType),
            "SetJobData" => !method.IsStatic && parameters.Count == 1 && signature.ReturnType.ElementType == ElementType.Void && IsAnimationMethodPayload(parameters[0]),
            _ => false,
        };
    }

    private static bool HasAnimationJobConstraints(GenericParameter parameter)
    {
        // C# `where T : struct, IAnimationJob` emits exactly these two flags plus two constraints:
        // the job interface and System.ValueType. Any extra constraint or flag fails.
        return parameter.Attributes == (GenericParameterAttributes.NotNullableValueTypeConstraint | GenericParameterAttributes.DefaultConstructorConstraint) &&
            parameter.Constraints.Count == 2 &&
            parameter.Constraints.Any(constraint => IsAnimationJobType(constraint.Constraint, AnimationJobName)) &&
            parameter.Constraints.Any(constraint => InteropRestoredGenericSupport.GetIntrinsicConstraint(constraint.Constraint?.ToTypeSignature()) == typeof(ValueType));
    }

    private static bool HasAnimationValueLayout(InteropTypeContext type, uint size)
    {
        // Holds only in a 64-bit process. A missing ClassLayout passes. If one is present, its
        // size must be 0 or `size`, and its packing 0 or 8, because `&&` binds tighter than `||`
        // here.
        return IntPtr.Size == 8 &&
            type?.OriginalType is not null &&
            type.NewType.IsValueType &&
            !type.NewType.IsEnum &&
            type.NewType.IsExplicitLayout &&
            type.NewType.GenericParameters.Count == 0 &&
            type.ComputedTypeSpecifics == InteropTypeContext.TypeSpecifics.BlittableStruct &&
            (type.NewType.ClassLayout is null || (type.NewType.ClassLayout.ClassSize == 0 || type.NewType.ClassLayout.ClassSize == size) &&
            (type.NewType.ClassLayout.PackingSize == 0 || type.NewType.ClassLayout.PackingSize == 8));
    }

    /// <summary>
    /// Requires exactly two instance fields: a native-int m_Handle at offset 0 and a uint m_Version
    /// at offset 8, which together fill the 16 bytes. Since the two names differ, each field
    /// satisfies one clause.
    /// </summary>
    private static bool HasAnimationHandleLayout(InteropTypeContext type)
    {
        if (!HasAnimationValueLayout(type, 16))
        {
            return false;
        }

        var fields = type.NewType.Fields.Where(field => !field.IsStatic).ToArray();
        return fields.Length == 2 &&
            fields.Any(field => field.Name == "m_Handle" && field.FieldOffset == 0 && field.Signature?.FieldType is CorLibTypeSignature { ElementType: ElementType.I }) &&
            fields.Any(field => field.Name == "m_Version" && field.FieldOffset == 8 && field.Signature?.FieldType is CorLibTypeSignature { ElementType: ElementType.U4 });
    }

    /// <summary>
    /// Replaces the generated accessor body. GetJobData becomes `Read&lt;T&gt;(&amp;handleCopy)`
    /// returning its result, and SetJobData becomes `Write&lt;T&gt;(&amp;handleCopy, &amp;job)`,
    /// with T being the method's own type parameter.
    /// </summary>
    private bool TranslateAnimationJobData()
    {
        if (!ValidateAnimationScriptPlayableMethod(sourceMethod, target, ownerType, resolver, out var handleField, out var contractReason) ||
            !HasAnimationJobConstraints(target.GenericParameters[0]))
        {
            // When validation passed but the target's constraints did not, contractReason is null,
            // so the fallback message names the target constraints.
            return Fail("animation-job-contract", contractReason ?? "The target job constraints were not restored.", null, null);
        }

        // Any earlier locals are dropped, so this handle-typed local is the body's only local, and
        // InitializeLocals zeroes it.
        var local = new CilLocalVariable(handleField.Signature.FieldType);
        target.CilMethodBody.LocalVariables.Clear();
        target.CilMethodBody.LocalVariables.Add(local);
        target.CilMethodBody.InitializeLocals = true;
        // The handle is copied out of `this` into the local. The address that conv.i turns into a
        // native int then points at that stack local rather than at the struct behind the managed
        // `this` pointer.
        body.Add(CilOpCodes.Ldarg_0);
        body.Add(CilOpCodes.Ldfld, imports.Module.DefaultImporter.ImportField(handleField));
        body.Add(CilOpCodes.Stloc, local);
        body.Add(CilOpCodes.Ldloca, local);
        body.Add(CilOpCodes.Conv_I);
        // For SetJobData, the address of the job argument becomes the second call argument, after
        // the handle pointer.
        var set = sourceMethod.Name == "SetJobData";
        if (set)
        {
            body.Add(CilOpCodes.Ldarga, target.Parameters[0]);
        }

        // The generic method is closed over method type parameter 0 (!!0), so the job type flows
        // from the target's own T into Read or Write.
        var method = imports.Module.DefaultImporter.ImportMethod(typeof(InteropNativeAnimationSupport).GetMethod(set ? "Write" : "Read"))
            .MakeGenericInstanceMethod(new GenericParameterSignature(imports.Module, GenericParameterType.Method, 0));
        body.Add(CilOpCodes.Call, method);
        body.Add(CilOpCodes.Ret);
        return true;
    }

    /// <summary>
    /// Matches the accessor IL after dropping nops, with opcodes compared through
    /// AnimationInstructionCode against long-form patterns. SetJobData has one local, the handle.
    /// GetJobData has three: the payload at 0, the handle at 1 and the return temp at 2.
    /// </summary>
    private static bool MatchesAnimationJobDataBody(CilMethodBody original)
    {
        var sourceMethod = original.Owner;
        var set = sourceMethod.Name == "SetJobData";
        if (original.ExceptionHandlers.Count != 0 ||
            original.LocalVariables.Count != (set ? 1 : 3))
        {
            return false;
        }

        var output = original.LocalVariables[set ? 0 : 1];
        if (!IsCoreJobType(output.VariableType.ToTypeDefOrRef(), AnimationHandleName) ||
            !set && (!IsAnimationMethodPayload(original.LocalVariables[0].VariableType) || !IsAnimationMethodPayload(original.LocalVariables[2].VariableType)))
        {
            return false;
        }

        var instructions = original.Instructions.Where(instruction => instruction.OpCode.Code != CilCode.Nop).ToArray();
        // Setter: this, CheckJobTypeValidity<T>, &job, this, GetHandle, store and address the
        // handle, GetJobData, IntPtr-to-void* conversion, CopyStructureToPtr<T>, ret. The getter
        // has the same prefix without &job, then copies into local 0 via CopyPtrToStructure<T>,
        // moves it to local 2, and branches to the load that returns it.
        var pattern = set
            ? new[] { CilCode.Ldarg, CilCode.Call, CilCode.Ldarga, CilCode.Ldarg, CilCode.Call, CilCode.Stloc, CilCode.Ldloca, CilCode.Call, CilCode.Call, CilCode.Call, CilCode.Ret }
            : new[] { CilCode.Ldarg, CilCode.Call, CilCode.Ldarg, CilCode.Call, CilCode.Stloc, CilCode.Ldloca, CilCode.Call, CilCode.Call, CilCode.Ldloca, CilCode.Call, CilCode.Ldloc, CilCode.Stloc, CilCode.Br, CilCode.Ldloc, CilCode.Ret };
        // The length test runs first, so the pattern index lookup and the fixed instruction
        // indices below cannot go out of range.
        if (instructions.Length != pattern.Length ||
            instructions.Where((instruction, index) => AnimationInstructionCode(instruction) != pattern[index]).Any() ||
            !IsAnimationThis(instructions[0], sourceMethod) ||
            !IsAnimationThis(instructions[set ? 3 : 2], sourceMethod) ||
            !IsAnimationLocal(instructions[set ? 5 : 4], output, set ? 0 : 1) ||
            !IsAnimationLocal(instructions[set ? 6 : 5], output, set ? 0 : 1))
        {
            return false;
        }

        // In the setter, the ldarga must address the method's first parameter. In the getter,
        // locals 0 and 2 must be used at the exact positions above, and the branch must land on
        // the instruction right after it.
        if (set)
        {
            if (!ReferenceEquals(instructions[2].Operand, sourceMethod.Parameters[0]))
            {
                return false;
            }
        }
        else if (!IsAnimationLocal(instructions[8], original.LocalVariables[0], 0) ||
            !IsAnimationLocal(instructions[10], original.LocalVariables[0], 0) ||
            !IsAnimationLocal(instructions[11], original.LocalVariables[2], 2) ||
            !IsAnimationLocal(instructions[13], original.LocalVariables[2], 2) ||
            instructions[12].Operand is not CilInstructionLabel { Instruction: { } } retCheck ||
            !ReferenceEquals(retCheck.Instruction, instructions[13]))
        {
            return false;
        }

        // Checks every call operand in turn: the generic validity check on the playable, GetHandle
        // on the playable (its body matched too), GetJobData on the handle returning IntPtr, the
        // static IntPtr-to-void* explicit conversion, and the UnsafeUtility copy. For the copy,
        // the by-ref payload is parameter 0 when setting and parameter 1 when getting, with the
        // void* in the other slot.
        if (instructions[1].Operand is MethodSpecification check &&
            check.Name == "CheckJobTypeValidity" &&
            IsAnimationJobType(check.DeclaringType, AnimationPlayableName) &&
            IsAnimationPayloadCall(check, true) &&
            check.Method.Signature.ReturnType.ElementType == ElementType.Void &&
            check.Method.Signature.ParameterTypes.Count == 0 &&
            instructions[set ? 4 : 3].Operand is IMethodDescriptor getHandle and not MethodSpecification &&
            getHandle.Name == "GetHandle" &&
            IsAnimationJobType(getHandle.DeclaringType, AnimationPlayableName) &&
            IsAnimationInstanceGetter(getHandle, output.VariableType) &&
            MatchesAnimationHandleGetter(getHandle.Resolve()) &&
            instructions[set ? 7 : 6].Operand is IMethodDescriptor getJobData and not MethodSpecification &&
            getJobData.Name == "GetJobData" &&
            IsCoreJobType(getJobData.DeclaringType, AnimationHandleName) &&
            IsAnimationInstanceGetter(getJobData, sourceMethod.DeclaringModule.CorLibTypeFactory.IntPtr) &&
            instructions[set ? 8 : 7].Operand is IMethodDescriptor conversion and not MethodSpecification &&
            conversion.Name == "op_Explicit" &&
            SignatureComparer.Default.Equals(conversion.DeclaringType, sourceMethod.DeclaringModule.CorLibTypeFactory.IntPtr.Type) &&
            InteropDelegateContracts.HasStandardConvention(conversion.Signature) &&
            !conversion.Signature.HasThis &&
            conversion.Signature.GenericParameterCount == 0 &&
            conversion.Signature.ParameterTypes.Count == 1 &&
            conversion.Signature.ParameterTypes[0] is CorLibTypeSignature { ElementType: ElementType.I } &&
            IsAnimationVoidPointer(conversion.Signature.ReturnType) &&
            instructions[9].Operand is MethodSpecification copy &&
            copy.Name == (set ? "CopyStructureToPtr" : "CopyPtrToStructure") &&
            IsCoreJobType(copy.DeclaringType, "Unity.Collections.LowLevel.Unsafe.UnsafeUtility") &&
            IsAnimationPayloadCall(copy, false) &&
            copy.Method.Signature.ReturnType.ElementType == ElementType.Void &&
            copy.Method.Signature.ParameterTypes.Count == 2 &&
            copy.Method.Signature.ParameterTypes[set ? 0 : 1] is ByReferenceTypeSignature payload &&
            IsAnimationMethodPayload(payload.BaseType) &&
            IsAnimationVoidPointer(copy.Method.Signature.ParameterTypes[set ? 1 : 0]))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Accepts only a GetHandle body that loads this.m_Handle into its single local, branches to
    /// the next instruction, reloads it and returns. A null or body-less resolution fails.
    /// </summary>
    private static bool MatchesAnimationHandleGetter(MethodDefinition method)
    {
        if (method?.CilMethodBody is not { } body ||
            body.ExceptionHandlers.Count != 0 ||
            body.LocalVariables.Count != 1 ||
            !SignatureComparer.Default.Equals(body.LocalVariables[0].VariableType, method.Signature.ReturnType))
        {
            return false;
        }

        var instructions = body.Instructions.Where(instruction => instruction.OpCode.Code != CilCode.Nop).ToArray();
        return instructions.Length == 6 &&
            AnimationInstructionCode(instructions[0]) == CilCode.Ldarg &&
            IsAnimationThis(instructions[0], method) &&
            instructions[1].OpCode.Code == CilCode.Ldfld &&
            instructions[1].Operand is IFieldDescriptor field &&
            field.Name == "m_Handle" &&
            SignatureComparer.Default.Equals(field.DeclaringType, method.DeclaringType) &&
            SignatureComparer.Default.Equals(field.Signature.FieldType, method.Signature.ReturnType) &&
            AnimationInstructionCode(instructions[2]) == CilCode.Stloc &&
            IsAnimationLocal(instructions[2], body.LocalVariables[0], 0) &&
            AnimationInstructionCode(instructions[3]) == CilCode.Br &&
            instructions[3].Operand is CilInstructionLabel { Instruction: { } target } &&
            ReferenceEquals(target, instructions[4]) &&
            AnimationInstructionCode(instructions[4]) == CilCode.Ldloc &&
            IsAnimationLocal(instructions[4], body.LocalVariables[0], 0) &&
            instructions[5].OpCode.Code == CilCode.Ret;
    }
}
