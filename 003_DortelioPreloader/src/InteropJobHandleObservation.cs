/*
 * Two classes support generated interop wrappers for Unity job APIs. InteropJobHandleObservation
 * checks that a UnityEngine.CoreModule JobHandle method matches one of a fixed set of shapes, then
 * appends IL to the wrapper body in two steps. Before the native call it captures the input
 * handles into a scope local, and only when NativeJobHandles reports tracked handles. After a
 * successful call it either completes that scope or hands it the address of the combined result
 * handle. InteropManagedJobContracts recognizes generic job-scheduling extension methods by their
 * interface and job-struct contracts, and copies the extension attribute onto generated methods.
 */
using System;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Il2CppInterop.Runtime.Injection;

namespace Dortelio.Preloader;

internal sealed class InteropJobHandleObservation
{
    /// <summary>
    /// How the handles are reached: through the instance receiver, individual handle addresses, a
    /// pointer-and-count buffer, or a NativeArray/NativeSlice container.
    /// </summary>
    private enum Inputs { Receiver, Locations, Buffer, Container }
    private const string HandleName = "Unity.Jobs.JobHandle";
    private readonly MethodDefinition original, target;
    private readonly InteropRuntimeReferences imports;
    private readonly CilInstructionCollection body;
    /// <summary>
    /// inputCount counts the identity parameters and excludes a trailing out handle; outputIndex is
    /// that out parameter's index, or -1 when the handle comes back as the return value.
    /// </summary>
    private readonly Inputs inputs;
    private readonly int inputCount, outputIndex;
    /// <summary>
    /// True for completing calls, whose scope is completed after the call rather than given a
    /// result handle.
    /// </summary>
    private readonly bool completes;
    private readonly CilLocalVariable scope;
    /// <summary>
    /// Filled by RecordDirectArgument; entries stay null for arguments never recorded.
    /// </summary>
    private readonly CilLocalVariable[] directArguments;

    /// <summary>
    /// Only TryCreate calls this, after it has validated the method. The scope local is allocated
    /// here, so each observation owns one local in the target body.
    /// </summary>
    private InteropJobHandleObservation(MethodDefinition original, MethodDefinition target, InteropRuntimeReferences imports, InteropNativeValueArgumentPins pins, Inputs inputs, int inputCount, int outputIndex, bool completes)
    {
        this.original = original;
        this.target = target;
        this.imports = imports;
        this.inputs = inputs;
        this.inputCount = inputCount;
        this.outputIndex = outputIndex;
        this.completes = completes;
        body = target.CilMethodBody!.Instructions;
        scope = pins.CreateJobScope();
        directArguments = new CilLocalVariable?[original.Parameters.Count]!;
    }

    /// <summary>
    /// Returns null unless the original method and its wrapper match a supported shape. directCall
    /// excludes instance methods and container inputs, because those paths need the argument-array
    /// or receiver emitters.
    /// </summary>
    internal static InteropJobHandleObservation? TryCreate(
        MethodDefinition original,
        MethodDefinition target,
        InteropTypeContext owner,
        InteropRuntimeReferences imports,
        InteropNativeValueArgumentPins pins,
        bool directCall = false)
    {
        // Both the declaring assembly and the type name must match, so a same-named type from
        // another assembly is rejected.
        bool core = original.DeclaringModule!.Assembly!.Name == "UnityEngine.CoreModule";
        if (!core || original.DeclaringType!.FullName != HandleName || original.GenericParameters.Count != 0 ||
            !InteropDelegateContracts.HasStandardConvention(original.Signature!) ||
            original.Signature!.GenericParameterCount != 0 ||
            original.Signature.HasThis != !original.IsStatic ||
            (directCall && !original.IsStatic) || !HandleLayout(owner.NewType!)) return null;
        var inputs = original.Signature.ParameterTypes;
        int count = inputs.Count;
        // `value` here means the method returns void.
        bool value = original.Signature.ReturnType.ElementType == ElementType.Void;
        bool outHandle = IsHandle(original.Signature.ReturnType);
        // The wrapper's return must match: a handle result needs a handle return, and a void
        // original needs a void wrapper.
        if ((outHandle && !IsHandle(target.Signature!.ReturnType)) ||
            (value && target.Signature!.ReturnType.ElementType != ElementType.Void)) return null;
        Inputs kind;
        // By default every parameter is an input handle and there is no out parameter.
        int identityCount = count, outIndex = -1;
        bool directContainer = false;
        if (original.IsStatic)
        {
            // These completing calls take only handle references, for example CompleteAll(ref a,
            // ref b) with count 2, so they are captured as locations and then completed.
            if ((original.Name == "ScheduleBatchedJobsAndComplete" && count == 1 || original.Name == "CompleteAll" && (count == 2 || count == 3)) && value && inputs.All(IsHandleReference)) { kind = Inputs.Locations; directContainer = true; }
            else if (original.Name == "ScheduleBatchedJobsAndCompleteAll" && value && count == 2 && IsBuffer(inputs[0], inputs[1])) { kind = Inputs.Buffer; directContainer = true; }
            else if (count == 1 && IsContainer(inputs[0]) && ((original.Name == "CombineDependencies" && outHandle) || (original.Name == "CompleteAll" && value && ((GenericInstanceTypeSignature)inputs[0]).GenericType!.FullName == "Unity.Collections.NativeArray`1")))
            {
                // Container capture is emitted only through the argument-array path, so direct
                // calls are refused.
                if (directCall)
                {
                    return null;
                }
                kind = Inputs.Container;
                // CompleteAll over a NativeArray returns void and completes; CombineDependencies
                // returns a handle and stays non-completing.
                directContainer = value;
            }
            else if ((original.Name == "CombineDependencies" && outHandle && count is 2 or 3 && inputs.All(IsHandle)) ||
                ((original.Name == "CombineDependenciesInternal2" && count == 2 || original.Name == "CombineDependenciesInternal3" && count == 3) && outHandle && inputs.All(IsHandleReference)))
                kind = Inputs.Locations;
            else if (original.Name == "CombineDependenciesInternalPtr" && outHandle && count == 2 && IsBuffer(inputs[0], inputs[1]))
                kind = Inputs.Buffer;
            else if (value && count >= 3 && IsHandleReference(inputs[count - 1]) && original.Parameters[count - 1].Definition!.IsOut)
            {
                // For CombineDependenciesInternal3_Injected, count is 4: outIndex is 3, and the
                // first three parameters are captured.
                outIndex = count - 1; identityCount = outIndex;
                if ((original.Name == "CombineDependenciesInternal2_Injected" && count == 3 ||
                     original.Name == "CombineDependenciesInternal3_Injected" && count == 4) && inputs.Take(outIndex).All(IsHandleReference)) kind = Inputs.Locations;
                else if (original.Name == "CombineDependenciesInternalPtr_Injected" && count == 3 && IsBuffer(inputs[0], inputs[1])) kind = Inputs.Buffer;
                else return null;
            }
            else return null;
        }
        else
        {
            // Complete() on a handle instance is the only supported instance method.
            if (original.Name != "Complete" || count != 0 || !value) return null;
            kind = Inputs.Receiver;
            directContainer = true;
        }
        // An out parameter among the captured inputs would be read before the call has written it.
        if (original.Parameters.Take(identityCount).Any(parameter => parameter.Definition!.IsOut)) return null;
        return new(original, target, imports, pins, kind, identityCount, outIndex, directContainer);
    }

    /// <summary>
    /// Matches by full name and by the resolved assembly of the type's scope.
    /// </summary>
    private static bool IsCoreType(ITypeDefOrRef? type, string name) => type != null && type.FullName == name && type.Scope?.GetAssembly()?.Name == "UnityEngine.CoreModule";
    private static bool IsHandle(TypeSignature type) => type is TypeDefOrRefSignature value && value.IsValueType && IsCoreType(value.Type, HandleName);
    /// <summary>
    /// Accepts only `ref JobHandle`-style by-reference signatures of the CoreModule handle.
    /// </summary>
    private static bool IsHandleReference(TypeSignature type) => type is ByReferenceTypeSignature value && IsHandle(value.BaseType);
    /// <summary>
    /// A void* followed by an int32 count.
    /// </summary>
    private static bool IsBuffer(TypeSignature pointer, TypeSignature count) => pointer is PointerTypeSignature { BaseType.ElementType: ElementType.Void } && count.ElementType == ElementType.I4;
    /// <summary>
    /// Exactly one type argument, which must be JobHandle.
    /// </summary>
    private static bool IsContainer(TypeSignature type) => type is GenericInstanceTypeSignature { TypeArguments: [var argument] } generic && IsHandle(argument) &&
        (IsCoreType(generic.GenericType, "Unity.Collections.NativeArray`1") || IsCoreType(generic.GenericType, "Unity.Collections.NativeSlice`1"));

    /// <summary>
    /// Accepts only a value type with exactly two instance fields: an unsigned 64-bit jobGroup at
    /// offset 0 and an int32 version at offset 8.
    /// </summary>
    private static bool HandleLayout(TypeDefinition type)
    {
        if (!type.IsValueType || !type.IsExplicitLayout || type.FullName != HandleName) return false;
        var fields = type.Fields.Where(field => !field.IsStatic).ToArray();
        return fields.Length == 2 && fields.Any(field => field.Name == "jobGroup" && field.FieldOffset == 0 && field.Signature!.FieldType.ElementType == ElementType.U8) &&
            fields.Any(field => field.Name == "version" && field.FieldOffset == 8 && field.Signature!.FieldType.ElementType == ElementType.I4);
    }

    /// <summary>
    /// For the argument-array path, each parameter address is read from the pointer array.
    /// emitReceiver must push the receiver's address for Complete().
    /// </summary>
    internal void CaptureInvocation(CilLocalVariable arguments, Action emitReceiver) => Capture(index =>
    {
        EmitArgumentAddress(arguments, index);
    }, emitReceiver);

    /// <summary>
    /// Call this while the argument value is on the stack: dup plus stloc keeps a copy in a new
    /// local and leaves the original for the native call.
    /// </summary>
    internal void RecordDirectArgument(int index, TypeSignature nativeType)
    {
        var local = new CilLocalVariable(nativeType);
        target.CilMethodBody!.LocalVariables.Add(local);
        directArguments[index] = local;
        body.Add(CilOpCodes.Dup);
        body.Add(CilOpCodes.Stloc, local);
    }

    /// <summary>
    /// Relies on RecordDirectArgument having stored every input, and the out index when there is
    /// one.
    /// </summary>
    internal void CaptureDirectInvocation() => Capture(EmitDirectAddress, null);

    /// <summary>
    /// Emits capture code that runs only when the tracked-handle count is non-zero. Otherwise the
    /// scope local keeps its initial value, and Succeeded skips its call on that.
    /// </summary>
    private void Capture(Action<int> emitAddress, Action? emitReceiver)
    {
        var skip = new CilInstructionLabel();
        body.Add(CilOpCodes.Call, imports.Module!.DefaultImporter.ImportMethod(typeof(NativeJobHandles).GetProperty("TrackedHandleCount")!.GetMethod!));
        body.Add(CilOpCodes.Brfalse, skip);
        if (inputs == Inputs.Receiver)
        {
            // The receiver is a single handle, so it is captured as a buffer of length 1.
            emitReceiver!();
            body.Add(CilOpCodes.Ldc_I4_1);
            EmitRuntimeCall("CaptureBuffer");
        }
        else if (inputs == Inputs.Locations)
        {
            // CaptureLocations always takes three pointers. With two inputs, for example, the code
            // pushes the addresses of arguments 0 and 1 followed by a null pointer.
            for (int index = 0; index < 3; index++)
            {
                if (index < inputCount)
                {
                    emitAddress(index);
                }
                else { body.Add(CilOpCodes.Ldc_I4_0); body.Add(CilOpCodes.Conv_I); }
            }
            EmitRuntimeCall("CaptureLocations");
        }
        else if (inputs == Inputs.Buffer)
        {
            // The buffer pointer argument is itself the address, so it is passed as is.
            emitAddress(0);
            emitAddress(1);
            // The second address points at the int32 count, and ldind.i4 loads the count value.
            body.Add(CilOpCodes.Ldind_I4);
            EmitRuntimeCall("CaptureBuffer");
        }
        else
        { emitAddress(0); body.Add(CilOpCodes.Call, ((IMethodDefOrRef)imports.Module!.DefaultImporter.ImportMethod(typeof(InteropNativeJobContainers).GetMethod(nameof(InteropNativeJobContainers.Capture))!)).MakeGenericInstanceMethod(target.Parameters[0].ParameterType)); }
        // Each branch leaves one value on the stack, and it is stored into the scope local.
        body.Add(CilOpCodes.Stloc, scope);
        skip.Instruction = body.Add(CilOpCodes.Nop);
    }

    /// <summary>
    /// The result address is either the out argument's slot or the address of the local holding the
    /// returned handle.
    /// </summary>
    internal void InvocationSucceeded(CilLocalVariable arguments, CilLocalVariable result) => Succeeded(() =>
    {
        if (outputIndex >= 0)
        {
            EmitArgumentAddress(arguments, outputIndex);
        }
        else
        { body.Add(CilOpCodes.Ldloca, result); body.Add(CilOpCodes.Conv_I); }
    });

    internal void DirectInvocationSucceeded(CilLocalVariable result) => Succeeded(() =>
    {
        if (outputIndex >= 0) EmitDirectAddress(outputIndex);
        else { body.Add(CilOpCodes.Ldloca, result); body.Add(CilOpCodes.Conv_I); }
    });

    /// <summary>
    /// Runs only after a successful call. A null or zero scope, meaning nothing was captured, skips
    /// the call.
    /// </summary>
    private void Succeeded(Action emitResult)
    {
        var skip = new CilInstructionLabel();
        body.Add(CilOpCodes.Ldloc, scope);
        body.Add(CilOpCodes.Brfalse, skip);
        body.Add(CilOpCodes.Ldloc, scope);
        // Complete takes only the scope; CombinedBuffer also takes a pointer to the result handle.
        if (!completes) emitResult();
        body.Add(CilOpCodes.Callvirt, imports.Module!.DefaultImporter.ImportMethod(typeof(NativeJobHandles.Scope).GetMethod(completes ? "Complete" : "CombinedBuffer")!));
        skip.Instruction = body.Add(CilOpCodes.Nop);
    }

    /// <summary>
    /// By-reference and pointer arguments already hold an address, so their local is loaded
    /// directly. Value arguments get the address of their recorded copy.
    /// </summary>
    private void EmitDirectAddress(int index)
    {
        var type = original.Parameters[index].ParameterType;
        body.Add(type is ByReferenceTypeSignature || type is PointerTypeSignature ? CilOpCodes.Ldloc : CilOpCodes.Ldloca, directArguments[index]);
        body.Add(CilOpCodes.Conv_I);
    }

    /// <summary>
    /// Assumes the arguments local points to an array of pointer-sized entries, one per parameter,
    /// each holding that argument's address.
    /// </summary>
    private void EmitArgumentAddress(CilLocalVariable arguments, int index)
    {
        body.Add(CilOpCodes.Ldloc, arguments);
        // The offset is index × sizeof(IntPtr); index 2 in a 64-bit process reads the entry at
        // byte 16.
        if (index != 0) { body.Add(CilOpCodes.Ldc_I4, index); body.Add(CilOpCodes.Sizeof, imports.Module!.CorLibTypeFactory.IntPtr.ToTypeDefOrRef()); body.Add(CilOpCodes.Mul); body.Add(CilOpCodes.Add); }
        body.Add(CilOpCodes.Ldind_I);
    }

    private void EmitRuntimeCall(string name) => body.Add(CilOpCodes.Call, imports.Module!.DefaultImporter.ImportMethod(typeof(NativeJobHandles).GetMethod(name)!));
}

internal static class InteropManagedJobContracts
{
    /// <summary>
    /// Accepts only static methods with a body, a single generic parameter, and no existing mapping
    /// in the owner context, whose declaring type and name match a known job contract.
    /// </summary>
    internal static bool IsExtensionMethod(MethodDefinition method, InteropTypeContext owner)
    {
        if (!method.IsStatic || method.GenericParameters.Count != 1 || !method.HasMethodBody || owner.TryGetMethodByUnityAssemblyMethod(method) != null) return false;
        string? assemblyName = method.DeclaringModule!.Assembly!.Name;
        // Maps a method to an (interface, job-struct container) pair of full names. Tuples with a
        // null first item mean the method is not supported.
        var contract = assemblyName switch
        {
            "UnityEngine.CoreModule" when method.DeclaringType!.FullName == "UnityEngine.Jobs.IJobParallelForTransformExtensions" && ((string?)method.Name is "GetReflectionData" or "Schedule" or "ScheduleByRef" or "ScheduleReadOnly" or "ScheduleReadOnlyByRef") => ("UnityEngine.Jobs.IJobParallelForTransform", "UnityEngine.Jobs.IJobParallelForTransformExtensions/TransformParallelForLoopStruct`1"),
            "UnityEngine.CoreModule" when (string?)method.Name is "GetReflectionData" or "Run" or "RunByRef" or "Schedule" or "ScheduleByRef" or "ScheduleParallel" or "ScheduleParallelByRef" => method.DeclaringType!.FullName switch
            {
                "Unity.Jobs.IJobExtensions" => ("Unity.Jobs.IJob", "Unity.Jobs.IJobExtensions/JobStruct`1"),
                "Unity.Jobs.IJobForExtensions" => ("Unity.Jobs.IJobFor", "Unity.Jobs.IJobForExtensions/ForJobStruct`1"),
                "Unity.Jobs.IJobParallelForExtensions" => ("Unity.Jobs.IJobParallelFor", "Unity.Jobs.IJobParallelForExtensions/ParallelForJobStruct`1"),
                _ => ((string?)null, (string?)null),
            },
            "UnityEngine.ParticleSystemModule" => ParticleContract(method),
            _ => ((string?)null, (string?)null),
        };
        if (contract.Item1 is null) return false;
        var managedContract = owner.AssemblyContext!.TryGetTypeByName(contract.Item1);
        var nativeContract = owner.AssemblyContext.TryGetTypeByName(contract.Item2!);
        // Both types must resolve with no OriginalType. The interface must be an interface, and
        // the container must have exactly one generic parameter.
        if (managedContract is not { OriginalType: null, NewType.IsInterface: true } || nativeContract is not { OriginalType: null, NewType.GenericParameters.Count: 1 }) return false;
        var parameter = method.GenericParameters[0];
        // The special constraints must be exactly the value-type plus default-constructor pair,
        // and one constraint must name the contract interface from the same assembly.
        return (parameter.Attributes & GenericParameterAttributes.SpecialConstraintMask) == (GenericParameterAttributes.NotNullableValueTypeConstraint | GenericParameterAttributes.DefaultConstructorConstraint) &&
            parameter.Constraints.Any(constraint => constraint.Constraint?.FullName == contract.Item1 &&
                InteropRestoredTypeSupport.GetAssemblyName(constraint.Constraint!.ToTypeSignature()) == assemblyName);
    }

    private static (string? Interface, string? Container) ParticleContract(MethodDefinition method)
    {
        // The parameter count tells the overloads apart: Schedule with 3 parameters is the
        // single-job form, and with 4 it is the parallel-for form.
        string? contract = (method.DeclaringType!.FullName, (string?)method.Name, method.Signature!.ParameterTypes.Count) switch
        {
            ("UnityEngine.ParticleSystemJobs.IParticleSystemJobExtensions", "Schedule", 3) => "IJobParticleSystem",
            ("UnityEngine.ParticleSystemJobs.IParticleSystemJobExtensions", "Schedule", 4) => "IJobParticleSystemParallelFor",
            ("UnityEngine.ParticleSystemJobs.IParticleSystemJobExtensions", "ScheduleBatch", 4) => "IJobParticleSystemParallelForBatch",
            ("UnityEngine.ParticleSystemJobs.IJobParticleSystemExtensions", "GetReflectionData", 0) => "IJobParticleSystem",
            ("UnityEngine.ParticleSystemJobs.IJobParticleSystemParallelForExtensions", "GetReflectionData", 0) => "IJobParticleSystemParallelFor",
            ("UnityEngine.ParticleSystemJobs.IJobParticleSystemParallelForBatchExtensions", "GetReflectionData", 0) => "IJobParticleSystemParallelForBatch",
            _ => null,
        };
        return contract switch
        {
            "IJobParticleSystem" => ("UnityEngine.ParticleSystemJobs." + contract, "UnityEngine.ParticleSystemJobs.ParticleSystemJobStruct`1"),
            "IJobParticleSystemParallelFor" => ("UnityEngine.ParticleSystemJobs." + contract, "UnityEngine.ParticleSystemJobs.ParticleSystemParallelForJobStruct`1"),
            "IJobParticleSystemParallelForBatch" => ("UnityEngine.ParticleSystemJobs." + contract, "UnityEngine.ParticleSystemJobs.ParticleSystemParallelForBatchJobStruct`1"),
            _ => (null, null),
        };
    }

    /// <summary>
    /// Adds the ExtensionAttribute to the target method when the source method has one. The
    /// declaring type receives it as well if it lacks it, because compilers look for the attribute
    /// on both before treating the method as an extension.
    /// </summary>
    internal static void PreserveExtensionAttribute(MethodDefinition source, MethodDefinition target)
    {
        if (!source.CustomAttributes.Any(attribute => attribute.Constructor?.DeclaringType?.FullName == "System.Runtime.CompilerServices.ExtensionAttribute")) return;
        var constructor = (ICustomAttributeType)target.DeclaringModule!.DefaultImporter.ImportMethod(typeof(System.Runtime.CompilerServices.ExtensionAttribute).GetConstructor(Type.EmptyTypes)!);
        target.CustomAttributes.Add(new(constructor));
        if (!target.DeclaringType!.CustomAttributes.Any(attribute => attribute.Constructor?.DeclaringType?.FullName == "System.Runtime.CompilerServices.ExtensionAttribute"))
            target.DeclaringType.CustomAttributes.Add(new(constructor));
    }
}
