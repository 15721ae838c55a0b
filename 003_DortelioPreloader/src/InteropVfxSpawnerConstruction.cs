/*
 * Recognizes one exact compiled form of Unity's VFXSpawnerState and, when it matches, hands back
 * the generated wrapper's public (IntPtr) constructor, so the parameterless source constructor can
 * be expressed through that pointer constructor. TryGetPointerConstructor runs the checks in
 * order: the source type and module identity, the members it reaches by fixed metadata token, the
 * three fields and their mappings, and the instruction sequences of the constructor, handle
 * constructor, Release, Finalize and Dispose. The last check is the shape of the generated host
 * constructor. The private helpers compare opcode sequences after dropping nops and match call,
 * field and branch operands against resolved definitions. Any mismatch returns false.
 */
using System;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

// VFXSpawnerState's parameterless constructor passes the handle from Internal_Create
// to the internal (IntPtr, bool) constructor, which stores m_Ptr and the ownership flag.
// The source module, metadata tokens and member shapes must all match exactly before
// the generated wrapper's pointer constructor is returned.
internal static class InteropVfxSpawnerConstruction
{
	private const string ModuleName = "UnityEngine.VFXModule";
	private const string OwnerName = "UnityEngine.VFX.VFXSpawnerState";

	/// <summary>
	/// A null type fails here, because its FullName evaluates to null and the assembly name is
	/// never read.
	/// </summary>
	internal static bool IsOwner(TypeDefinition type) =>
		type?.FullName == OwnerName
		&& type.DeclaringModule.Assembly!.Name == ModuleName;

	/// <summary>
	/// Reads only. It changes neither the source module nor the generated type, and reports success
	/// only when the source, the owner's original type and the generated NewType all fit the
	/// expected VFXSpawnerState shape.
	/// </summary>
	internal static bool TryGetPointerConstructor(
		MethodDefinition source,
		InteropTypeContext owner,
		InteropRuntimeReferences imports,
		InteropUnstripTypeResolver resolver,
		out MethodDefinition pointerConstructor)
	{
		// Cleared first so that every early false return leaves the out value null.
		pointerConstructor = null;
		// A null source yields a null type, which IsOwner rejects before anything is dereferenced.
		var sourceType = source?.DeclaringType;
		// One guard covers source identity (module MVID, type and constructor tokens, attributes,
		// top level, non-generic, Object base, a single IDisposable, three fields) and a
		// parameterless void constructor with no locals or handlers. It also requires the original
		// type to be a sealed non-generic class and NewType to be a sealed Il2CppSystem.Object
		// subclass in imports.Module that the resolver maps the source type to. Neither the source
		// constructor nor any parameterless NewType constructor may be mapped or present yet.
		if (!IsOwner(sourceType) || sourceType.DeclaringModule!.Mvid != new Guid("f5a4ec05-7e52-44a2-a253-4bb50ede2990")
			|| sourceType.MetadataToken.ToInt32() != 0x2000018
			|| sourceType.Attributes != (TypeAttributes.Public | TypeAttributes.SequentialLayout | TypeAttributes.Sealed | TypeAttributes.BeforeFieldInit)
			|| sourceType.ClassLayout is not null || sourceType.DeclaringType is not null
			|| sourceType.GenericParameters.Count != 0 || !IsSystemType(sourceType.BaseType, "System.Object")
			|| sourceType.Interfaces.Count != 1 || !IsSystemType(sourceType.Interfaces[0].Interface, "System.IDisposable")
			|| sourceType.Fields.Count != 3
			|| source.MetadataToken.ToInt32() != 0x600008A
			|| !HasSourceMethod(source, ".ctor", MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RuntimeSpecialName, false, sourceType.DeclaringModule!.CorLibTypeFactory.Void)
			|| source.CilMethodBody!.LocalVariables.Count != 0 || source.CilMethodBody.ExceptionHandlers.Count != 0
			|| owner.OriginalType is null || owner.OriginalType.IsValueType || owner.OriginalType.IsInterface
			|| owner.OriginalType.IsAbstract || !owner.OriginalType.IsSealed || !IsOwner(owner.OriginalType)
			|| owner.OriginalType.DeclaringType is not null || owner.OriginalType.GenericParameters.Count != 0
			|| owner.OriginalType.BaseType?.FullName != "System.Object" || owner.OriginalType.Interfaces.Count != 1
			|| owner.OriginalType.Interfaces[0].Interface?.FullName != "System.IDisposable"
			|| owner.OriginalType.Fields.Count != 3 || owner.ClassPointerFieldRef == null
			|| owner.ComputedTypeSpecifics != InteropTypeContext.TypeSpecifics.ReferenceType
			|| owner.NewType.FullName != OwnerName || owner.NewType.DeclaringType is not null
			|| !owner.NewType.IsSealed || owner.NewType.IsValueType || owner.NewType.IsInterface
			|| owner.NewType.GenericParameters.Count != 0
			|| owner.NewType.DeclaringModule != imports.Module
			|| owner.NewType.BaseType?.FullName != "Il2CppSystem.Object"
			|| resolver.ResolveRaw(sourceType.ToTypeSignature(), true)?.Resolve() != owner.NewType
			|| owner.TryGetMethodByUnityAssemblyMethod(source) != null
			|| owner.NewType.Methods.Any(method => method.Name == ".ctor" && method.Signature!.ParameterTypes.Count == 0))
			return false;
		// Expected signatures for source members are built from the source module's own corlib, so
		// they compare equal to that module's references.
		var types = sourceType.DeclaringModule!.CorLibTypeFactory;
		// FindMethod returns null for a missing token, and HasSourceMethod or the explicit null
		// test on native then fails the check.
		var handleConstructor = FindMethod(sourceType, 0x600008B);
		var native = FindMethod(sourceType, 0x600008C);
		var release = FindMethod(sourceType, 0x6000091);
		var nativeFinalizer = FindMethod(sourceType, 0x6000092);
		var disposeThunk = FindMethod(sourceType, 0x6000093);
		// HasSourceMethod always adds HideBySig to the expected flags, so Release must be
		// Private|HideBySig and the handle constructor Assembly|HideBySig plus the special-name
		// flags. Internal_Create is checked by hand instead, since it must be an internal call
		// with no CIL body.
		if (!HasSourceMethod(handleConstructor, ".ctor", MethodAttributes.Assembly | MethodAttributes.SpecialName | MethodAttributes.RuntimeSpecialName, false, types.Void, types.IntPtr, types.Boolean)
			|| !HasSourceMethod(release, "Release", MethodAttributes.Private, false, types.Void)
			|| !HasSourceMethod(nativeFinalizer, "Finalize", MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.HideBySig, false, types.Void)
			|| !HasSourceMethod(disposeThunk, "Dispose", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot, false, types.Void)
			|| native is null || native.Name != "Internal_Create" || native.Attributes != (MethodAttributes.Assembly | MethodAttributes.HideBySig | MethodAttributes.Static) || native.ImplAttributes != MethodImplAttributes.InternalCall || native.CilMethodBody is not null || native.GenericParameters.Count != 0 || native.CustomAttributes.Count != 0
			|| !SignatureComparer.Default.Equals(native.Signature, MethodSignature.CreateStatic(types.IntPtr))) return false;
		// Declaration order matters: the field at index i must carry token 0x400011A + i, so
		// m_WrapEventAttribute at index 2 must be 0x400011C.
		string[] fields = ["m_Ptr", "m_Owner", "m_WrapEventAttribute"];
		for (int index = 0; index < fields.Length; index++)
		{
			// Indexing is safe because the type was already required to have exactly three fields.
			var field = sourceType.Fields[index];
			// Each field must be a private field with no constant, RVA, offset, marshalling or
			// attributes. Its types must be native int, bool, and a reference type
			// VFXEventAttribute declared in the same module.
			if (field.MetadataToken.ToInt32() != 0x400011A + index ||
				field.Name != fields[index] ||
				field.Attributes != FieldAttributes.Private ||
				field.Signature is null || field.Signature.HasThis || field.Constant is not null ||
				field.FieldRva is not null || field.FieldOffset is not null || field.HasFieldMarshal ||
				field.MarshalDescriptor is not null || field.CustomAttributes.Count != 0 ||
				(index == 0 && (field.Signature.FieldType is not CorLibTypeSignature { ElementType: ElementType.I })) ||
				(index == 1 && (field.Signature.FieldType is not CorLibTypeSignature { ElementType: ElementType.Boolean })) ||
				(index > 1 && (field.Signature.FieldType is not TypeDefOrRefSignature { IsValueType: false } ||
					field.Signature.FieldType.FullName != "UnityEngine.VFX.VFXEventAttribute" ||
					field.Signature.FieldType.Resolve()?.DeclaringModule != sourceType.DeclaringModule))) return false;
			// A field passes only if the owner maps it with a pointer field and matching
			// attributes and type name, and its type resolves. NewType must also not already hold
			// a field under either the source name or the unmangled name.
			var mapped = owner.TryGetFieldByUnityAssemblyField(field);
			if (mapped?.PointerField != null && mapped.DeclaringType == owner && mapped.OriginalField.DeclaringType == owner.OriginalType &&
				mapped.OriginalField.Attributes == field.Attributes && mapped.OriginalField.Signature?.FieldType.FullName == field.Signature.FieldType.FullName &&
				resolver.Resolve(field.Signature.FieldType) != null && !owner.NewType.Fields.Any(candidate => candidate.Name == field.Name || candidate.Name == mapped.UnmangledName)) continue;
			return false;
		}
		// Nops are dropped so that the fixed opcode sequences below match with or without them in
		// the body.
		var code = WithoutNops(source);
		var handleCode = WithoutNops(handleConstructor);
		// The source constructor must be exactly this(Internal_Create(), true). The handle
		// constructor must call object's constructor and then store its IntPtr in m_Ptr and its
		// bool in m_Owner. The cleanup bodies must match, and each of the four instance methods
		// needs a native-backed mapping.
		if (!HasOpcodes(code, CilCode.Ldarg_0, CilCode.Call, CilCode.Ldc_I4_1, CilCode.Call, CilCode.Ret) ||
			!Calls(code[1], native) || !Calls(code[3], handleConstructor) ||
			handleConstructor.CilMethodBody!.LocalVariables.Count != 0 || handleConstructor.CilMethodBody.ExceptionHandlers.Count != 0 ||
			!HasOpcodes(handleCode, CilCode.Ldarg_0, CilCode.Call, CilCode.Ldarg_0, CilCode.Ldarg_1, CilCode.Stfld, CilCode.Ldarg_0, CilCode.Ldarg_2, CilCode.Stfld, CilCode.Ret) ||
			!CallsSystem(handleCode[1], "System.Object", ".ctor", true, types.Void) || !UsesField(handleCode[4], sourceType.Fields[0]) || !UsesField(handleCode[7], sourceType.Fields[1]) ||
			!HasCleanupBodies(sourceType, release, nativeFinalizer, disposeThunk) || !HasNativeMethod(handleConstructor, owner, resolver) ||
			!HasNativeMethod(release, owner, resolver) || !HasNativeMethod(nativeFinalizer, owner, resolver) || !HasNativeMethod(disposeThunk, owner, resolver)) return false;
		// The null-forgiving operator holds because HasNativeMethod(nativeFinalizer) above only
		// succeeds when this lookup is non-null.
		var nativeFinalizerMethod = owner.TryGetMethodByUnityAssemblyMethod(nativeFinalizer);
		// A second instance Finalize on the original type would leave the finalizer mapping
		// ambiguous, so it fails.
		if (!nativeFinalizerMethod!.OriginalMethod.IsVirtual || owner.OriginalType.Methods.Count(method => method.Name == "Finalize" && !method.IsStatic) != 1) return false;
		// Built from imports.Module's corlib because the host constructor lives in the generated
		// module, not the Unity source module.
		var signature = MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Void, imports.Module.CorLibTypeFactory.IntPtr);
		var ownerConstructors = owner.NewType.Methods.Where(method => method.Name == ".ctor" && SignatureComparer.Default.Equals(method.Signature, signature)).ToArray();
		// Exactly one instance void(IntPtr) constructor may exist. It must be public, non-generic
		// and IL-bodied with no locals or handlers, and the pattern binds it to host.
		if (ownerConstructors.Length != 1 || ownerConstructors[0] is not {IsPublic:true,IsStatic:false,IsVirtual:false,IsAbstract:false,IsConstructor:true,IsPInvokeImpl:false,ImplAttributes:MethodImplAttributes.IL,GenericParameters.Count:0,CilMethodBody:not null} host || host.CilMethodBody.LocalVariables.Count != 0 || host.CilMethodBody.ExceptionHandlers.Count != 0) return false;
		var hostCode = WithoutNops(host);
		// The host must only forward its pointer to NewType's base (IntPtr) constructor through a
		// plain, non-instantiated method reference.
		if (!HasOpcodes(hostCode, CilCode.Ldarg_0, CilCode.Ldarg_1, CilCode.Call, CilCode.Ret) || hostCode[2].Operand is not IMethodDescriptor hostBase ||
			hostBase is MethodSpecification || hostBase.Name != ".ctor" || !SignatureComparer.Default.Equals(hostBase.DeclaringType, owner.NewType.BaseType) || !SignatureComparer.Default.Equals(hostBase.Signature, signature)) return false;
		pointerConstructor = host;
		return true;
	}

	/// <summary>
	/// Checks three bodies. Release must read "if (m_Ptr != IntPtr.Zero &amp;&amp; m_Owner)
	/// Internal_Destroy(m_Ptr); m_Ptr = IntPtr.Zero; m_WrapEventAttribute = null;" in its compiled
	/// form, which uses one bool local. Finalize must be try { Release(); } finally {
	/// base.Finalize(); }. Dispose must call Release() and then GC.SuppressFinalize(this).
	/// </summary>
	private static bool HasCleanupBodies(TypeDefinition type, MethodDefinition release, MethodDefinition finalizer, MethodDefinition dispose)
	{
		var types = type.DeclaringModule!.CorLibTypeFactory;
		var releaseCode = WithoutNops(release);
		// Indices refer to the nop-free array. For example, [4] brfalse.s must reach [8] ldc.i4.0,
		// which is the false value of the && when m_Ptr is zero, and [11] must skip the destroy
		// call by landing on [15].
		if (!release.CilMethodBody!.InitializeLocals || release.CilMethodBody.LocalVariables.Count != 1 ||
			release.CilMethodBody.LocalVariables[0].VariableType is not CorLibTypeSignature { ElementType: ElementType.Boolean } ||
			release.CilMethodBody.ExceptionHandlers.Count != 0 ||
			!HasOpcodes(releaseCode, CilCode.Ldarg_0, CilCode.Ldfld, CilCode.Ldsfld, CilCode.Call, CilCode.Brfalse_S, CilCode.Ldarg_0, CilCode.Ldfld, CilCode.Br_S, CilCode.Ldc_I4_0, CilCode.Stloc_0, CilCode.Ldloc_0, CilCode.Brfalse_S,
				CilCode.Ldarg_0, CilCode.Ldfld, CilCode.Call, CilCode.Ldarg_0, CilCode.Ldsfld, CilCode.Stfld, CilCode.Ldarg_0, CilCode.Ldnull, CilCode.Stfld, CilCode.Ret) ||
			!UsesField(releaseCode[1], type.Fields[0]) || !UsesField(releaseCode[6], type.Fields[1]) || !UsesField(releaseCode[13], type.Fields[0]) ||
			!UsesField(releaseCode[17], type.Fields[0]) || !UsesField(releaseCode[20], type.Fields[2]) || !IsZero(releaseCode[2]) || !IsZero(releaseCode[16]) ||
			!CallsSystem(releaseCode[3], "System.IntPtr", "op_Inequality", false, types.Boolean, types.IntPtr, types.IntPtr) ||
			!Targets(releaseCode[4], releaseCode[8]) || !Targets(releaseCode[7], releaseCode[9]) || !Targets(releaseCode[11], releaseCode[15]) ||
			releaseCode[14].Operand is not IMethodDescriptor internalDestroy || internalDestroy is MethodSpecification ||
			internalDestroy.Name != "Internal_Destroy" || internalDestroy.DeclaringType?.Resolve() != type ||
			!SignatureComparer.Default.Equals(internalDestroy.Signature, MethodSignature.CreateStatic(types.Void, types.IntPtr)) ||
			internalDestroy.Resolve() is not {IsStatic:true,IsInternalCall:true,DeclaringType:var internalDeclaring} || internalDeclaring != type) return false;
		// Here Leave_S at [2] must land on the final ret at [6], past the endfinally.
		var finalizerCode = WithoutNops(finalizer);
		if (!finalizer.CilMethodBody!.InitializeLocals || finalizer.CilMethodBody.LocalVariables.Count != 0 || finalizer.CilMethodBody.ExceptionHandlers.Count != 1 ||
			!HasOpcodes(finalizerCode, CilCode.Ldarg_0, CilCode.Call, CilCode.Leave_S, CilCode.Ldarg_0, CilCode.Call, CilCode.Endfinally, CilCode.Ret) ||
			!Calls(finalizerCode[1], release) || !Targets(finalizerCode[2], finalizerCode[6]) ||
			!CallsSystem(finalizerCode[4], "System.Object", "Finalize", true, types.Void)) return false;
		// Unlike the opcode checks, these offsets are compared against the raw body's byte
		// offsets, so they include any nops that WithoutNops dropped.
		var handler = finalizer.CilMethodBody.ExceptionHandlers[0];
		if (handler.HandlerType != CilExceptionHandlerType.Finally || handler.ExceptionType is not null || handler.FilterStart is not null ||
			handler.TryStart?.Offset != 1 || handler.TryEnd?.Offset != 11 || handler.HandlerStart?.Offset != 11 || handler.HandlerEnd?.Offset != 19) return false;
		var disposeCode = WithoutNops(dispose);
		return dispose.CilMethodBody!.LocalVariables.Count == 0 && dispose.CilMethodBody.ExceptionHandlers.Count == 0 &&
			HasOpcodes(disposeCode, CilCode.Ldarg_0, CilCode.Call, CilCode.Ldarg_0, CilCode.Call, CilCode.Ret) &&
			Calls(disposeCode[1], release) && CallsSystem(disposeCode[3], "System.GC", "SuppressFinalize", false, types.Void, types.Object);
	}

	/// <summary>
	/// The mapped method must carry a non-generic method-info pointer field, keep the source
	/// attributes and original declaring type, and be a concrete, non-generic instance method with
	/// a CIL body that is unique by name and signature on NewType. Its signature must equal the
	/// source signature with every type translated by the resolver.
	/// </summary>
	private static bool HasNativeMethod(MethodDefinition source, InteropTypeContext owner, InteropUnstripTypeResolver resolver)
	{
		var mapped = owner.TryGetMethodByUnityAssemblyMethod(source);
		if (mapped?.NonGenericMethodInfoPointerField == null || mapped.OriginalMethod.DeclaringType != owner.OriginalType ||
			mapped.OriginalMethod.Attributes != source.Attributes || mapped.OriginalMethod.GenericParameters.Count != 0 ||
			mapped.NewMethod.DeclaringType != owner.NewType || mapped.NewMethod.IsStatic || mapped.NewMethod.IsAbstract ||
			mapped.NewMethod.IsPInvokeImpl || mapped.NewMethod.CilMethodBody is null || mapped.NewMethod.GenericParameters.Count != 0 ||
			owner.NewType.Methods.Count(method => method.Name == mapped.NewMethod.Name && SignatureComparer.Default.Equals(method.Signature, mapped.NewMethod.Signature)) != 1) return false;
		// Any parameter type the resolver cannot translate yields null, and the All check then
		// rejects the method.
		var arguments = source.Signature!.ParameterTypes.Select(resolver.Resolve).ToArray();
		return arguments.All(argument => argument != null) &&
			SignatureComparer.Default.Equals(mapped.NewMethod.Signature, MethodSignature.CreateInstance(resolver.Resolve(source.Signature.ReturnType), arguments));
	}

	/// <summary>
	/// A null method fails at the first comparison. HideBySig, and Static when isStatic is set, are
	/// ORed into the expected attributes.
	/// </summary>
	private static bool HasSourceMethod(MethodDefinition method, string name, MethodAttributes attributes, bool isStatic, TypeSignature result, params TypeSignature[] parameters) =>
		method?.Name == name && method.Attributes == (attributes | MethodAttributes.HideBySig | (isStatic ? MethodAttributes.Static : 0)) &&
		method.ImplAttributes == MethodImplAttributes.IL && method.CilMethodBody is not null && method.ImplementationMap is null &&
		method.GenericParameters.Count == 0 && method.CustomAttributes.Count == 0 &&
		SignatureComparer.Default.Equals(method.Signature, isStatic ? MethodSignature.CreateStatic(result, parameters) : MethodSignature.CreateInstance(result, parameters));

	/// <summary>
	/// Token lookup returns the first match, or null when no method has that token.
	/// </summary>
	private static MethodDefinition FindMethod(TypeDefinition type, int token) => type.Methods.FirstOrDefault(method => method.MetadataToken.ToInt32() == token);
	private static CilInstruction[] WithoutNops(MethodDefinition method) => method.CilMethodBody!.Instructions.Where(instruction => instruction.OpCode.Code != CilCode.Nop).ToArray();
	/// <summary>
	/// Requires the same length and the same order, so an extra instruction of any kind other than
	/// nop fails the match.
	/// </summary>
	private static bool HasOpcodes(CilInstruction[] code, params CilCode[] expected) => code.Select(instruction => instruction.OpCode.Code).SequenceEqual(expected);

	/// <summary>
	/// A MethodSpecification is rejected, so a generic instantiation never counts as a call to the
	/// target.
	/// </summary>
	private static bool Calls(CilInstruction instruction, MethodDefinition target) =>
		instruction.Operand is IMethodDescriptor method && method is not MethodSpecification && method.Resolve() == target && SignatureComparer.Default.Equals(method.Signature, target.Signature);
	private static bool UsesField(CilInstruction instruction, FieldDefinition target) =>
		instruction.Operand is IFieldDescriptor field && field.Resolve() == target && SignatureComparer.Default.Equals(field.Signature, target.Signature);
	private static bool CallsSystem(CilInstruction instruction, string type, string name, bool hasThis, TypeSignature result, params TypeSignature[] parameters) =>
		instruction.Operand is IMethodDescriptor method && method is not MethodSpecification && method.Name == name && IsSystemType(method.DeclaringType, type) &&
		SignatureComparer.Default.Equals(method.Signature, hasThis ? MethodSignature.CreateInstance(result, parameters) : MethodSignature.CreateStatic(result, parameters));
	/// <summary>
	/// Besides the ordinal full-name match, the reference must also pass
	/// InteropArraySegmentLowering.HasSourceContract.
	/// </summary>
	private static bool IsSystemType(ITypeDescriptor type, string name) => type is ITypeDefOrRef reference && string.Equals(reference.FullName, name, StringComparison.Ordinal) && InteropArraySegmentLowering.HasSourceContract(reference);
	/// <summary>
	/// Matches a load of the static IntPtr.Zero field typed as native int.
	/// </summary>
	private static bool IsZero(CilInstruction instruction) =>
		instruction.Operand is IFieldDescriptor { Name: "Zero", DeclaringType: var t, Signature.FieldType: CorLibTypeSignature { ElementType: ElementType.I }} && IsSystemType(t, "System.IntPtr");
	/// <summary>
	/// Compares instruction identity, not offsets, so the branch must point at exactly that
	/// instruction object.
	/// </summary>
	private static bool Targets(CilInstruction branch, CilInstruction target) => branch.Operand is CilInstructionLabel label && label.Instruction == target;
}
