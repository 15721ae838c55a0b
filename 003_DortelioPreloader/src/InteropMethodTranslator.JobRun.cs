/*
 * Recognizes the compiled body of Unity's IJob, IJobFor and IJobParallelFor Run and RunByRef
 * extension methods and rewrites the target as a direct call into InteropNativeJobSupport. The
 * check runs in stages: source and target signatures, then the two locals, then a nop-free
 * instruction list matched opcode by opcode against a fixed pattern, then the operands of each
 * call. Every mismatch returns false before the target is touched; only once all checks pass are
 * the target's locals cleared and new instructions appended to body. The static predicates at the
 * top classify single instructions and signatures for this kind of matching.
 */
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator {
	/// <summary>
	/// Folds macro and short forms into their long opcode, so ldloc.2 and ldloc.s both yield Ldloc;
	/// ldarg.1 through ldarg.3 are not folded and come back unchanged, like any unlisted code.
	/// </summary>
	private static CilCode AnimationInstructionCode(
		CilInstruction instruction
	)
		=> instruction.OpCode.Code switch {
			CilCode.Ldarg_0 or CilCode.Ldarg_S => CilCode.Ldarg,
			CilCode.Ldarga_S => CilCode.Ldarga,
			CilCode.Ldloc_0 or CilCode.Ldloc_1
				or CilCode.Ldloc_2 or CilCode.Ldloc_3
				or CilCode.Ldloc_S => CilCode.Ldloc,
			CilCode.Stloc_0 or CilCode.Stloc_1
				or CilCode.Stloc_2 or CilCode.Stloc_3
				or CilCode.Stloc_S => CilCode.Stloc,
			CilCode.Ldloca_S => CilCode.Ldloca,
			CilCode.Br_S => CilCode.Br,
			_ => instruction.OpCode.Code
		};

	/// <summary>
	/// Any ldarg.0 counts as this without checking that the method is an instance method; other
	/// forms count only when their operand is the method's this parameter object.
	/// </summary>
	private static bool IsAnimationThis(
		CilInstruction instruction,
		MethodDefinition method
	)
		=> instruction.OpCode.Code == CilCode.Ldarg_0 ||
			ReferenceEquals(
				instruction.Operand,
				method.Parameters.ThisParameter
			);

	/// <summary>
	/// Matches by operand identity, or for ldloc.0–3 and stloc.0–3, which carry no operand, by the
	/// index built into the opcode; e.g. stloc.2 with index 2 gives true, stloc.2 with index 1
	/// gives false.
	/// </summary>
	private static bool IsAnimationLocal(
		CilInstruction instruction,
		CilLocalVariable local,
		int index
	)
		=> ReferenceEquals(instruction.Operand, local) ||
			instruction.OpCode.Code switch {
				CilCode.Ldloc_0 or CilCode.Stloc_0 => index == 0,
				CilCode.Ldloc_1 or CilCode.Stloc_1 => index == 1,
				CilCode.Ldloc_2 or CilCode.Stloc_2 => index == 2,
				CilCode.Ldloc_3 or CilCode.Stloc_3 => index == 3,
				_ => false
			};

	/// <summary>
	/// Accepts only a parameterless, non-generic instance method with the standard convention whose
	/// return type equals result under SignatureComparer.
	/// </summary>
	private static bool IsAnimationInstanceGetter(
		IMethodDescriptor method,
		TypeSignature result
	)
		=> InteropDelegateContracts.HasStandardConvention(method.Signature) &&
			method.Signature!.HasThis &&
			method.Signature.GenericParameterCount == 0 &&
			method.Signature.ParameterTypes.Count == 0 &&
			SignatureComparer.Default.Equals(
				method.Signature.ReturnType,
				result
			);

	/// <summary>
	/// hasThis must match exactly, so a static method fails where an instance one is expected and
	/// the reverse; the single type argument must be the caller's own first method generic
	/// parameter.
	/// </summary>
	private static bool IsAnimationPayloadCall(
		MethodSpecification method,
		bool hasThis
	)
		=> InteropDelegateContracts.HasStandardConvention(
				method.Method!.Signature
			) && method.Method.Signature!.HasThis == hasThis &&
			method.Method.Signature.GenericParameterCount == 1 &&
			method.Signature.TypeArguments.Count == 1 &&
			IsAnimationMethodPayload(method.Signature.TypeArguments[0]);

	/// <summary>
	/// Only method-level index 0 qualifies; a type-level !0 or a method-level !!1 is rejected.
	/// </summary>
	private static bool IsAnimationMethodPayload(
		TypeSignature type
	)
		=> type is GenericParameterSignature generic &&
			generic.ParameterType == GenericParameterType.Method &&
			generic.Index == 0;

	/// <summary>
	/// True only for void*; any other pointer or non-pointer type is false.
	/// </summary>
	private static bool IsAnimationVoidPointer(TypeSignature type)
		=> type is PointerTypeSignature pointer &&
			pointer.BaseType is CorLibTypeSignature {
				ElementType: ElementType.Void
			};

	/// <summary>
	/// Reads the sourceMethod, target, ownerType, imports and body fields, which must already be
	/// set; writes to body only when it is about to return true.
	/// </summary>
	private bool TryTranslateJobRun(
		CilMethodBody original
	) {
		if (!InteropManagedJobContracts.IsExtensionMethod(
				sourceMethod!,
				ownerType
			) ||
			sourceMethod!.DeclaringModule!.Assembly!.Name !=
				"UnityEngine.CoreModule")
			return false;
		var declaring = sourceMethod.DeclaringType!.FullName;
		// Two locals and no exception handlers are required because the pattern below accounts for
		// exactly the scheduling parameters and the job handle.
		if ((declaring != "Unity.Jobs.IJobExtensions" &&
				declaring != "Unity.Jobs.IJobForExtensions" &&
				declaring != "Unity.Jobs.IJobParallelForExtensions") ||
			(sourceMethod.Name != "Run" && sourceMethod.Name != "RunByRef") ||
			!sourceMethod.IsStatic ||
			!InteropDelegateContracts.HasStandardConvention(
				sourceMethod.Signature
			) || sourceMethod.Signature!.HasThis ||
			sourceMethod.Signature.GenericParameterCount != 1 ||
			sourceMethod.GenericParameters.Count != 1 ||
			target.GenericParameters.Count != 1 ||
			sourceMethod.Signature.ReturnType.ElementType !=
				ElementType.Void ||
			original.ExceptionHandlers.Count != 0 ||
			original.LocalVariables.Count != 2)
			return false;
		// True for both IJobFor and IJobParallelFor, whose Run takes an extra int and schedules
		// through ScheduleParallelFor.
		bool scheduleForFor = declaring != "Unity.Jobs.IJobExtensions";
		// RunByRef already receives the job by reference, so its address is loaded with ldarg
		// rather than ldarga.
		bool byRef = sourceMethod.Name == "RunByRef";
		var source = sourceMethod.Signature;
		var signature = target.Signature!;
		// The target's generic parameter must carry both the struct and new() constraints; other
		// constraint flags are masked off and ignored.
		if (source!.ParameterTypes.Count != (scheduleForFor ? 2 : 1) ||
			signature.ParameterTypes.Count !=
				source.ParameterTypes.Count ||
			!target.IsStatic ||
			!InteropDelegateContracts.HasStandardConvention(signature) ||
			signature.HasThis ||
			signature.GenericParameterCount != 1 ||
			signature.ReturnType.ElementType != ElementType.Void ||
			!JobPayload(source.ParameterTypes[0], byRef) ||
			!JobPayload(signature.ParameterTypes[0], byRef) ||
			(target.GenericParameters[0].Attributes &
				(GenericParameterAttributes.NotNullableValueTypeConstraint |
				GenericParameterAttributes.DefaultConstructorConstraint)) !=
				(GenericParameterAttributes.NotNullableValueTypeConstraint |
				GenericParameterAttributes.DefaultConstructorConstraint) ||
			(scheduleForFor &&
				(source.ParameterTypes[1].ElementType != ElementType.I4 ||
				signature.ParameterTypes[1].ElementType != ElementType.I4)))
			return false;
		// Local 0 must be JobScheduleParameters and local 1 JobHandle, in that order.
		var parameters = original.LocalVariables[0];
		var handle = original.LocalVariables[1];
		if (!IsCoreJobType(
				parameters.VariableType.ToTypeDefOrRef(),
				"Unity.Jobs.LowLevel.Unsafe.JobsUtility/JobScheduleParameters"
			) ||
			!IsCoreJobType(
				handle.VariableType.ToTypeDefOrRef(),
				"Unity.Jobs.JobHandle"
			)) return false;
		// Nops are dropped so they do not disturb the pattern; every index used below refers to
		// this filtered array.
		var instructions = original.Instructions
			.Where(instruction => instruction.OpCode.Code != CilCode.Nop)
			.ToArray();
		// Sequence: take the job's address, get reflection data, default-initialize a JobHandle,
		// push ScheduleMode 0, construct the parameters, schedule them and pop the returned
		// handle.
		CilCode[] pattern = scheduleForFor
			? [
				CilCode.Ldloca,
				byRef ? CilCode.Ldarg : CilCode.Ldarga,
				CilCode.Call,
				CilCode.Call,
				CilCode.Ldloca,
				CilCode.Initobj,
				CilCode.Ldloc,
				CilCode.Ldc_I4,
				CilCode.Call,
				CilCode.Ldloca,
				CilCode.Ldarg,
				CilCode.Ldarg,
				CilCode.Call,
				CilCode.Pop,
				CilCode.Ret
			]
			: [
				CilCode.Ldloca,
				byRef ? CilCode.Ldarg : CilCode.Ldarga,
				CilCode.Call,
				CilCode.Call,
				CilCode.Ldloca,
				CilCode.Initobj,
				CilCode.Ldloc,
				CilCode.Ldc_I4,
				CilCode.Call,
				CilCode.Ldloca,
				CilCode.Call,
				CilCode.Pop,
				CilCode.Ret
			];
		// Beyond opcodes, the operands must line up: both ldloca target the parameters local, the
		// handle local is initialized and loaded, the mode is literal 0, and in the For variants
		// both int arguments to the schedule call come from parameter 1.
		if (instructions.Length != pattern.Length ||
			instructions.Where((instruction, index) =>
				instruction.OpCode.Code != pattern[index]).Any() ||
			!ReferenceEquals(instructions[0].Operand, parameters) ||
			!ReferenceEquals(instructions[9].Operand, parameters) ||
			!ReferenceEquals(instructions[1].Operand, sourceMethod.Parameters[0]) ||
			instructions[5].Operand is not ITypeDefOrRef initialized ||
			!IsCoreJobType(initialized, "Unity.Jobs.JobHandle") ||
			!ReferenceEquals(instructions[4].Operand, handle) ||
			!ReferenceEquals(instructions[6].Operand, handle) ||
			instructions[7].Operand is not int ||
			(int)instructions[7].Operand! != 0 ||
			(scheduleForFor &&
				(!ReferenceEquals(instructions[10].Operand, sourceMethod.Parameters[1]) ||
				!ReferenceEquals(instructions[11].Operand, sourceMethod.Parameters[1]))) ||
			instructions[2].Operand is not MethodSpecification address ||
			address.Name != "AddressOf" ||
			!IsCoreJobType(
				address.DeclaringType!,
				"Unity.Collections.LowLevel.Unsafe.UnsafeUtility"
			) ||
			!JobGenericCall(address) ||
			address.Method!.Signature!.ParameterTypes.Count != 1 ||
			!JobPayload(address.Method.Signature.ParameterTypes[0], true) ||
			address.Method.Signature.ReturnType is not PointerTypeSignature
				{ BaseType: CorLibTypeSignature { ElementType: ElementType.Void } } ||
			instructions[3].Operand is not MethodSpecification mode ||
			mode.Name != "GetReflectionData" ||
			!SignatureComparer.Default.Equals(
				mode.DeclaringType!,
				sourceMethod.DeclaringType!
			) || !JobGenericCall(mode) ||
			mode.Method!.Signature!.ParameterTypes.Count != 0 ||
			mode.Method.Signature.ReturnType.ElementType != ElementType.I)
			return false;
		// The constructor at index 8 must take (void*, native int, JobHandle, ScheduleMode), with
		// its first parameter identical to AddressOf's return type.
		if (instructions[8].Operand is not IMethodDescriptor constructor ||
			constructor is MethodSpecification ||
			constructor.Name != ".ctor" ||
			!IsCoreJobType(
				constructor.DeclaringType!,
				"Unity.Jobs.LowLevel.Unsafe.JobsUtility/JobScheduleParameters"
			) || !InteropDelegateContracts.HasStandardConvention(
				constructor.Signature
			) || !constructor.Signature!.HasThis ||
			constructor.Signature.GenericParameterCount != 0 ||
			constructor.Signature.ReturnType.ElementType != ElementType.Void ||
			constructor.Signature.ParameterTypes.Count != 4 ||
			!SignatureComparer.Default.Equals(
				constructor.Signature.ParameterTypes[0],
				address.Method.Signature.ReturnType
			) || constructor.Signature.ParameterTypes[1].ElementType != ElementType.I ||
			!IsCoreJobType(
				constructor.Signature.ParameterTypes[2].ToTypeDefOrRef(),
				"Unity.Jobs.JobHandle"
			) || !IsCoreJobType(
				constructor.Signature.ParameterTypes[3].ToTypeDefOrRef(),
				"Unity.Jobs.LowLevel.Unsafe.ScheduleMode"
			))
			return false;
		// The schedule call sits at index 12 in the longer pattern and 10 in the shorter, and its
		// first parameter must be a reference to the parameters local's type.
		if (instructions[scheduleForFor ? 12 : 10].Operand
				is not IMethodDescriptor job ||
			job is MethodSpecification ||
			job.Name != (scheduleForFor ? "ScheduleParallelFor" : "Schedule") ||
			!IsCoreJobType(job.DeclaringType, "Unity.Jobs.LowLevel.Unsafe.JobsUtility") ||
			!InteropDelegateContracts.HasStandardConvention(job.Signature) ||
			job.Signature!.HasThis || job.Signature.GenericParameterCount != 0 ||
			!IsCoreJobType(job.Signature.ReturnType.ToTypeDefOrRef(), "Unity.Jobs.JobHandle") ||
			job.Signature.ParameterTypes.Count != (scheduleForFor ? 3 : 1) ||
			job.Signature.ParameterTypes[0] is not ByReferenceTypeSignature
				parameterReference ||
			!SignatureComparer.Default.Equals(
				parameterReference.BaseType,
				parameters.VariableType
			) || (scheduleForFor &&
				(job.Signature.ParameterTypes[1].ElementType != ElementType.I4 ||
				job.Signature.ParameterTypes[2].ElementType != ElementType.I4)))
			return false;
		// Without a restored getter matching the GetReflectionData call there is nothing to call,
		// so the translation aborts before any change is made.
		var restored = FindRestoredJobGetter(mode, null);
		if (restored is null) return false;
		// The rewritten body declares no locals, so those copied from the source are removed.
		target.CilMethodBody!.LocalVariables.Clear();
		// The target's own !!0, used to instantiate both emitted calls so the payload type flows
		// through unchanged.
		var genericPayload = new GenericParameterSignature(
			imports.Module,
			GenericParameterType.Method,
			0
		);
		var targetImporter = imports.Module.DefaultImporter;
		body.Add(
			byRef ? CilOpCodes.Ldarg : CilOpCodes.Ldarga,
			target.Parameters[0]
		);
		// The getter is referenced on ownerType.NewType by the restored method's name and
		// signature rather than by the restored definition itself.
		body.Add(
			CilOpCodes.Call,
			targetImporter.ImportMethod(
				new MemberReference(
					ownerType.NewType,
					restored.Name,
					restored.Signature
				).MakeGenericInstanceMethod(genericPayload)
			)
		);
		// For the For variants the int parameter is passed once, not twice as in the scheduling
		// code.
		if (scheduleForFor) body.Add(CilOpCodes.Ldarg, target.Parameters[1]);
		// The helper is looked up by name through reflection, Run or RunParallelFor, and imported
		// into the target module.
		IMethodDefOrRef nativeRun =
			(IMethodDefOrRef)targetImporter.ImportMethod(
				typeof(InteropNativeJobSupport).GetMethod(
					scheduleForFor ? "RunParallelFor" : "Run"
				)!
			);
		body.Add(
			CilOpCodes.Call,
			nativeRun.MakeGenericInstanceMethod(genericPayload)
		);
		// Nothing is returned, matching the source's void signature; the scheduled handle had been
		// popped in the source too.
		body.Add(CilOpCodes.Ret);
		return true;
	}
}
