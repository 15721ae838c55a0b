/*
 * Decides whether IL patterns that take references into native-backed value-type storage can be
 * translated, and emits IL that turns a rectangular array element reference into a native
 * reference. The TryPlan methods inspect a call and the reference origins it consumed, resolve the
 * receiver through TryGetReferenceLocation, and return a ReferenceUse only when every shape check
 * passes; otherwise they return false with a null result. TryGetRectangularReference and
 * TryGetNestedReferenceField build AddressOperation descriptions from Address calls and field
 * accesses, which the IsNative and CanWrite predicates then classify. The emit methods append to
 * the shared body and expect the array and its indices to be on the evaluation stack already.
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
	/// Accepts a call whose single consumed reference resolves to a rooted native storage location
	/// of the method's declaring type, and whose returned owner field belongs to that location's
	/// element type. The overflow flag from the lookup is not consulted. When the return also
	/// carries a method pointer name, the receiver must additionally be usable as a writable call
	/// location.
	/// </summary>
	private bool TryPlanFieldReturn(IMethodDescriptor method, ReferenceOrigins[] consumed,
		AddressOperation returned, out ReferenceUse? use)
	{
		use = null;
		// Rooted means a scoped parameter, an array element, or a field that has an owner
		// (instance or static) and a native field pointer name; any other location is rejected
		// here.
		if (consumed.Length != 1 || !TryGetReferenceLocation(consumed[0], out AddressOperation initial,
			    out bool overflow) || !IsNativeStorageValue(initial)
		    || !initial.IsScopedParameter && !initial.IsArray && (initial.OwnerType is null
		    && initial.StaticOwnerType is null || initial.NativeFieldPointerName is null)
		    || !SignatureComparer.Default.Equals(initial.SourceElement, method.DeclaringType.ToTypeSignature())
		    || !SignatureComparer.Default.Equals(initial.Element, returned.ReturnedOwnerField.OwnerType))
		{
			return false;
		}

		if (returned.ReturnedMethodPointerName is not null && !TryGetWritableCallLocation(consumed[0], initial.SourceElement,
			    out _, true, false, true))
		{
			return false;
		}

		use = new() { Location = initial };
		return true;
	}

	/// <summary>
	/// Recognizes a direct call to a parameterless instance getter on a non-generic value type
	/// whose body, ignoring nops, is load this, ldfld of one of its own fields, then a forwarded
	/// return. The plan records the receiver location and the nested field read, so the getter can
	/// be replaced by reading that field through native storage.
	/// </summary>
	private bool TryPlanNativeFieldGetter(CilInstruction instruction, IMethodDescriptor method, ReferenceOrigins[] consumed, out ReferenceUse? use)
	{
		use = null;
		if (instruction.OpCode.Code != CilCode.Call || method is MethodSpecification ||
		    !method.Signature!.HasThis || method.Signature.GenericParameterCount != 0
		    || method.Signature.ParameterTypes.Count != 0 || consumed.Length != 1 ||
		    !InteropDelegateContracts.HasStandardConvention(method.Signature))
		{
			return false;
		}

		// The resolved definition must match the referenced signature exactly and have a plain
		// body with no exception handlers, so the pattern matched below is all the getter does.
		MethodDefinition? source = method.Resolve();
		if (source is null || source.IsStatic || source.IsVirtual || source.IsAbstract ||
		    !source.HasMethodBody || source.IsConstructor || source.GenericParameters.Count != 0
		    || !source.DeclaringType!.IsValueType ||
		    source.DeclaringType.GenericParameters.Count != 0
		    || !SignatureComparer.Default.Equals(method.Signature, source.Signature)
		    || (source.ImplAttributes & (MethodImplAttributes.Synchronized
		        | MethodImplAttributes.Runtime)) != 0 || source.CilMethodBody!.ExceptionHandlers.Count != 0)
		{
			return false;
		}

		if (!TryGetReferenceLocation(consumed[0], out AddressOperation? receiver, out bool rootOverflow) ||
		    !IsNativeStorageValue(receiver) || (!receiver.IsScopedParameter && !receiver.IsArray &&
			    (receiver.OwnerType is null && receiver.StaticOwnerType is null ||
			     receiver.NativeFieldPointerName is null) ||
			    !SignatureComparer.Default.Equals(receiver.SourceElement,
				    method.DeclaringType!.ToTypeSignature())))
		{
			return false;
		}
		// The declaring type must be a translated type, and the receiver's source element must
		// resolve to its new type; otherwise the field named in the getter body might not belong
		// to the receiver's layout.
		InteropTypeContext? sourceType = context.TryGetAssemblyByName(source.DeclaringModule!.Assembly!.Name!)
			?.TryGetTypeByName(source.DeclaringType.FullName);
		bool sameType = sourceType?.OriginalType is not null &&
			resolver.ResolveRaw(receiver.SourceElement, true)?.Resolve() == sourceType.NewType;
		if (!sameType)
		{
			return false;
		}

		// Nops are dropped before matching, so padding does not shift the expected instruction
		// positions.
		CilInstruction[] body = source.CilMethodBody!.Instructions.Where(item => item.OpCode.Code != CilCode.Nop).ToArray();
		if (body.Length < 3 || ForwardedArgumentIndex(body[0], source) != 0)
		{
			return false;
		}
		// Stack depth 0 of the call is the receiver address, whose byref type is used to resolve
		// the nested field; that field's source type must equal the getter's return type.
		if (body[1].OpCode.Code != CilCode.Ldfld || body[1].Operand is not IFieldDescriptor nestedField ||
		    nestedField.DeclaringType?.Resolve() != source.DeclaringType || !HasForwardedReturn(source, body, 2) ||
		    !TryGetStackValue(instruction, 0, out StackValue addressBase) ||
		    !TryGetNestedReferenceField(nestedField, addressBase.Type, out AddressOperation? nested) ||
		    !SignatureComparer.Default.Equals(nested.SourceElement, method.Signature.ReturnType) ||
		    !(IsBlittableAddressValue(nested) || IsNativeReferenceValue(nested)
		        || IsNativeAggregateLocation(nested)))
		{
			return false;
		}
		use = new() { Location = receiver, NestedFieldRead = nested };
		return true;
	}

	/// <summary>
	/// Matches a call to a multidimensional array's Address accessor with one Int32 index per
	/// dimension and a byref result of the element type. The receiver sits below all indices, at a
	/// stack depth equal to the rank, and may be a null literal or an array of the same shape.
	/// </summary>
	private bool TryGetRectangularReference(CilInstruction instruction, out AddressOperation? operation)
	{
		operation = null;
		if (instruction.OpCode.Code != CilCode.Call && instruction.OpCode.Code != CilCode.Callvirt ||
		    instruction.Operand is not IMethodDescriptor method || method is MethodSpecification ||
		    method.Name != "Address" || method.Signature is not { } signature ||
		    !signature.HasThis || signature.GenericParameterCount != 0 ||
		    method.DeclaringType?.ToTypeSignature() is not ArrayTypeSignature sourceArray ||
		    signature.ParameterTypes.Count != sourceArray.Rank ||
		    signature.ParameterTypes.Any(type => type.ElementType != ElementType.I4) ||
		    signature.ReturnType is not ByReferenceTypeSignature returned ||
		    !SignatureComparer.Default.Equals(returned.BaseType, sourceArray.BaseType) ||
		    !InteropTypeReferences.IsValueType(sourceArray.BaseType) ||
		    !TryGetAddressElement(sourceArray.BaseType, out TypeSignature? sourceElement) ||
		    !InteropRectangularArraySupport.TryResolve(context, imports, sourceArray, out TypeSignature? owner,
			    out _) || !TryGetStackValue(instruction, sourceArray.Rank, out StackValue receiver) ||
		    !receiver.IsNull && !SameRectangularShape(receiver.Type, sourceArray))
		{
			return false;
		}
		// The value at depth d is checked for each d below the rank, depth 0 being the last index
		// pushed; each must be non-null and have Int32 as its numeric stack type.
		for (int dimension = 0; dimension < sourceArray.Rank; dimension++)
		{
			if (TryGetStackValue(instruction, dimension, out StackValue index) && !index.IsNull &&
				NumericStackValue(index.Type).Type?.ElementType == ElementType.I4)
			{
				continue;
			}

			return false;
		}
		// The result records the rank and the Int32 index type that the coordinate emitter uses,
		// and it is kept only if it describes native storage.
		AddressOperation rectangular = new()
		{
			SourceElement = sourceArray.BaseType,
			Element = sourceElement!,
			OwnerType = owner!,
			IndexType = imports.Module!.CorLibTypeFactory.Int32,
			RectangularRank = sourceArray.Rank,
		};
		if (!IsNativeStorageValue(rectangular))
		{
			return false;
		}
		operation = rectangular;
		return true;
	}

	/// <summary>
	/// Reads the field operand and takes the receiver from the given stack depth, where 0 is the
	/// top of the stack, as it is for an ldfld or ldflda receiver.
	/// </summary>
	private bool TryGetNestedReferenceField(CilInstruction instruction,
		out AddressOperation? operation, int receiverDepth = 0)
	{
		operation = null;
		return instruction.Operand is IFieldDescriptor field &&
			TryGetStackValue(instruction, receiverDepth, out StackValue receiver) &&
			TryGetNestedReferenceField(field, receiver.Type, out operation);
	}

	/// <summary>
	/// Describes a non-static, non-literal field reached through a byref to a translated struct,
	/// provided the struct's context maps that field to a native pointer field. The field is
	/// matched against original fields by name and full type name, and ReadOnly follows init-only.
	/// </summary>
	private bool TryGetNestedReferenceField(IFieldDescriptor field, TypeSignature? receiver,
		out AddressOperation? operation)
	{
		operation = null;
		if (field.Signature is null || field.DeclaringType?.ToTypeSignature() is not { } containerSignature ||
		    !InteropTypeReferences.IsValueType(containerSignature) ||
		    !TryGetAddressElement(containerSignature, out TypeSignature? owner) ||
		    receiver is not ByReferenceTypeSignature receivedByReference ||
		    !SignatureComparer.Default.Equals(receivedByReference.BaseType, containerSignature))
		{
			return false;
		}
		TypeSignature fieldType = field.Signature.FieldType.InstantiateGenericTypes(
			GenericContext.FromField(field));
		if (!TryGetAddressElement(fieldType, out TypeSignature? element))
		{
			return false;
		}
		// The arity check rejects containers whose type arguments do not fill every generic
		// parameter, e.g. a two-parameter definition referenced without arguments gives 2 != 0.
		TypeDefinition? ownerTypeDefinition = resolver.ResolveRaw(containerSignature, true)?.Resolve();
		if (ownerTypeDefinition is null ||
			ownerTypeDefinition.GenericParameters.Count !=
			((containerSignature as GenericInstanceTypeSignature)?.TypeArguments.Count ?? 0))
		{
			return false;
		}
		InteropTypeContext ownerContext = context.GetContextForNewType(ownerTypeDefinition);
		if (ownerContext.OriginalType is null || ownerContext.ComputedTypeSpecifics
		    is not (InteropTypeContext.TypeSpecifics.BlittableStruct or
		        InteropTypeContext.TypeSpecifics.NonBlittableStruct))
		{
			return false;
		}
		// SingleOrDefault returns null when no original field matches and throws when more than
		// one does.
		InteropFieldContext? pointer = ownerContext.Fields.SingleOrDefault(fieldCandidate =>
			fieldCandidate.OriginalField.Name == field.Name &&
			fieldCandidate.OriginalField.Signature!.FieldType.FullName == field.Signature.FieldType.FullName);
		if (pointer?.PointerField is null || pointer.OriginalField.IsStatic || pointer.OriginalField.IsLiteral)
		{
			return false;
		}
		AddressOperation nested = new()
		{
			SourceElement = fieldType,
			Element = element!,
			OwnerType = owner!,
			NativeFieldPointerName = pointer.PointerField.Name!,
			IsNestedField = true,
			ReadOnly = pointer.OriginalField.IsInitOnly,
		};
		// Either a value-type native storage location or a reference to a native array is
		// accepted.
		if (!IsNativeStorageValue(nested) && !IsNativeReferenceValue(nested))
		{
			return false;
		}
		operation = nested;
		return true;
	}

	/// <summary>
	/// Checks that the instruction consuming a blittable or native reference address is a
	/// compatible load or store: the stack address must be a byref to the source element, read-only
	/// locations cannot be written, and a stobj value must fit the slot.
	/// </summary>
	private bool ValidateNativeValueReferenceConsumer(AddressOperation operation)
	{
		bool reference = IsNativeReferenceValue(operation);
		if (!IsBlittableAddressValue(operation) && !reference || operation.ReadOnly && operation.IsWrite)
		{
			return false;
		}

		CilInstruction consumer = operation.Consumer;
		// stobj takes its address beneath the value being stored, so the address is at depth 1;
		// other consumers have the address on top.
		if (!TryGetStackValue(consumer, consumer.OpCode.Code == CilCode.Stobj ? 1 : 0, out StackValue address) ||
		    address.Type is not ByReferenceTypeSignature addressType ||
		    !SignatureComparer.Default.Equals(addressType.BaseType, operation.SourceElement))
		{
			return false;
		}
		// A field load through the address is allowed only for value slots, and only of an
		// instance field declared on the source element whose type has an address element.
		if (consumer.OpCode.Code == CilCode.Ldfld)
		{
			return !reference && consumer.Operand is IFieldDescriptor field &&
				field.Signature is not null && field.Resolve()?.IsStatic == false && SignatureComparer.Default.Equals(field.DeclaringType!.ToTypeSignature(), operation.SourceElement)
				&& TryGetAddressElement(field.Signature.FieldType.InstantiateGenericTypes(
					GenericContext.FromField(field)), out _);
		}
		if (consumer.Operand is not ITypeDefOrRef type ||
		    !SignatureComparer.Default.Equals(type.ToTypeSignature(), operation.SourceElement))
		{
			return false;
		}
		if (consumer.OpCode.Code != CilCode.Stobj)
		{
			return true;
		}
		if (reference)
		{
			return TryGetStackValue(consumer, 0, out StackValue value) &&
				IsReferenceStoreValue(value, operation);
		}
		// A stored value must match the slot type exactly or, when the element has an array
		// storage type, have the same numeric stack form as the slot.
		if (!TryGetStackValue(consumer, 0, out StackValue stored) || stored.IsNull)
		{
			return false;
		}
		if (SignatureComparer.Default.Equals(stored.Type, operation.SourceElement))
		{
			return true;
		}
		return ArrayStorageType(operation.SourceElement) is not null &&
			SameStackValue(NumericStackValue(stored.Type),
				NumericStackValue(operation.SourceElement));
	}

	/// <summary>
	/// Blittable address values qualify directly; any other value type qualifies only when its
	/// address element equals the recorded Element and it resolves to a translated non-blittable
	/// struct with matching generic arity.
	/// </summary>
	private bool IsNativeStorageValue(AddressOperation operation)
	{
		if (!InteropTypeReferences.IsValueType(operation.SourceElement))
		{
			return false;
		}
		if (IsBlittableAddressValue(operation))
		{
			return true;
		}
		if (!TryGetAddressElement(operation.SourceElement, out TypeSignature? element) ||
		    !SignatureComparer.Default.Equals(element, operation.Element))
		{
			return false;
		}
		TypeDefinition? definition = resolver.ResolveRaw(operation.SourceElement, true)?.Resolve();
		if (definition is null || definition.GenericParameters.Count !=
			((operation.SourceElement as GenericInstanceTypeSignature)?.TypeArguments.Count ?? 0))
		{
			return false;
		}
		InteropTypeContext type = context.GetContextForNewType(definition);
		return type.OriginalType is not null &&
			type.ComputedTypeSpecifics == InteropTypeContext.TypeSpecifics.NonBlittableStruct;
	}

	/// <summary>
	/// True for a reference-typed source whose element is a native array reference.
	/// </summary>
	private bool IsNativeReferenceValue(AddressOperation operation) => !InteropTypeReferences.IsValueType(
		operation.SourceElement) && IsNativeArrayReference(operation.Element);

	/// <summary>
	/// Aggregate locations additionally need a root: a scoped parameter, an array, or an owner or
	/// static owner together with a native field pointer name.
	/// </summary>
	private bool IsNativeAggregateLocation(AddressOperation operation) => !operation.Element.IsValueType &&
		IsNativeArrayReference(operation.Element) && IsNativeStorageValue(operation) &&
		(operation.IsScopedParameter || operation.IsArray ||
		 operation.OwnerType is not null && operation.NativeFieldPointerName is not null ||
		 operation.StaticOwnerType is not null && operation.NativeFieldPointerName is not null);

	/// <summary>
	/// Scoped parameters defer to ScopedAggregateField; otherwise a field counts as direct only
	/// when it is neither an array nor nested and has an owner and a pointer name.
	/// </summary>
	private static bool IsDirectNativeField(AddressOperation operation) =>
		operation.IsScopedParameter ? operation.ScopedAggregateField :
		!operation.IsScopedParameter && !operation.IsArray && !operation.IsNestedField &&
		(operation.OwnerType is not null || operation.StaticOwnerType is not null) &&
		operation.NativeFieldPointerName is not null;

	/// <summary>
	/// Nested fields are never writable as aggregates; scoped parameters defer to
	/// ScopedAggregateRoot.
	/// </summary>
	private static bool CanWriteNativeAggregate(AddressOperation operation) =>
		operation.IsScopedParameter ? operation.ScopedAggregateRoot :
		!operation.IsNestedField &&
		(operation.IsArray || IsDirectNativeField(operation));

	/// <summary>
	/// Consumes the array and indices left on the stack by the original Address call and pushes the
	/// result of InteropNativeReferenceStorage.Rectangular, instantiated over the owner and element
	/// types and passed the owner, the linear offset and the rank. Returns the first emitted
	/// instruction so callers can point branches at it.
	/// </summary>
	private CilInstruction EmitRectangularReferenceProducer(AddressOperation location)
	{
		CilInstruction start = EmitRectangularReferenceCoordinates(location.OwnerType!,
			location.RectangularRank, out CilLocalVariable owner, out _,
			out CilLocalVariable linear);
		body.Add(CilOpCodes.Ldloc, owner);
		body.Add(CilOpCodes.Ldloc, linear);
		body.Add(CilOpCodes.Ldc_I4, location.RectangularRank);
		IMethodDefOrRef constructor = (IMethodDefOrRef)imports.Module!.DefaultImporter.ImportMethod(
			typeof(InteropNativeReferenceStorage).GetMethod(nameof(InteropNativeReferenceStorage.Rectangular))!);
		body.Add(CilOpCodes.Call, constructor.MakeGenericInstanceMethod(location.OwnerType,
			location.Element));
		return start;
	}

	/// <summary>
	/// Expects the stack to hold the array followed by rank Int32 indices; the indices are popped
	/// last-first into locals, then the array into owner.
	/// </summary>
	private CilInstruction EmitRectangularReferenceCoordinates(TypeSignature ownerType, int rank,
		out CilLocalVariable owner, out CilLocalVariable[] indices, out CilLocalVariable linear)
	{
		ReferenceImporter importer = imports.Module!.DefaultImporter;
		indices = new CilLocalVariable[rank];
		CilInstruction start = body.Add(CilOpCodes.Nop);
		for (int dimension = indices.Length - 1; dimension >= 0; dimension--)
		{
			indices[dimension] = AddArrayLocal(imports.Module.CorLibTypeFactory.Int32);
			body.Add(CilOpCodes.Stloc, indices[dimension]);
		}
		owner = AddArrayLocal(ownerType);
		body.Add(CilOpCodes.Stloc, owner);
		body.Add(CilOpCodes.Ldloc, owner);
		// The converted pointer is popped; the call is emitted only for its effect on owner.
		body.Add(CilOpCodes.Call, importer.ImportMethod(imports.IL2CPP_Il2CppObjectBaseToPtrNotNull.Value));
		body.Add(CilOpCodes.Pop);
		linear = AddArrayLocal(imports.Module.CorLibTypeFactory.Int64);
		CilLocalVariable interval = AddArrayLocal(imports.Module.CorLibTypeFactory.Int64);
		CilLocalVariable dimensionLength = AddArrayLocal(imports.Module.CorLibTypeFactory.Int32);
		// linear accumulates a row-major offset as Int64, e.g. lengths 3 and 4, lower bounds 0 and
		// indices (2,1) give 0*3+2=2, then 2*4+1=9.
		body.Add(CilOpCodes.Ldc_I8, 0L);
		body.Add(CilOpCodes.Stloc, linear);
		IMethodDefOrRef length = importer.ImportMethod(InteropRectangularArraySupport.NativeMethod(context,
			"GetLength", false, "System.Int32"));
		IMethodDefOrRef lower = importer.ImportMethod(InteropRectangularArraySupport.NativeMethod(context,
			"GetLowerBound", false, "System.Int32"));
		for (int dimension = 0; dimension < indices.Length; dimension++)
		{
			body.Add(CilOpCodes.Ldloc, owner);
			body.Add(CilOpCodes.Ldc_I4, dimension);
			body.Add(CilOpCodes.Call, length);
			body.Add(CilOpCodes.Stloc, dimensionLength);
			body.Add(CilOpCodes.Ldloc, indices[dimension]);
			body.Add(CilOpCodes.Conv_I8);
			body.Add(CilOpCodes.Ldloc, owner);
			body.Add(CilOpCodes.Ldc_I4, dimension);
			body.Add(CilOpCodes.Call, lower);
			// Subtracting the lower bound makes the index zero-based; the unsigned compare then
			// rejects both negative results and values at or past the length, e.g. index -1 with
			// bound 0 becomes 2^64-1, which is never below a length, so IndexOutOfRangeException
			// is thrown.
			body.Add(CilOpCodes.Conv_I8);
			body.Add(CilOpCodes.Sub);
			body.Add(CilOpCodes.Stloc, interval);
			body.Add(CilOpCodes.Ldloc, interval);
			body.Add(CilOpCodes.Ldloc, dimensionLength);
			body.Add(CilOpCodes.Conv_U8);
			CilInstructionLabel inBounds = new();
			body.Add(CilOpCodes.Blt_Un, inBounds);
			body.Add(CilOpCodes.Newobj, importer.ImportMethod(
				typeof(IndexOutOfRangeException).GetConstructor(Type.EmptyTypes)!));
			body.Add(CilOpCodes.Throw);
			inBounds.Instruction = body.Add(CilOpCodes.Ldloc, linear);
			body.Add(CilOpCodes.Ldloc, dimensionLength);
			body.Add(CilOpCodes.Conv_I8);
			// The overflow-checked multiply and add throw OverflowException instead of wrapping
			// the offset.
			body.Add(CilOpCodes.Mul_Ovf);
			body.Add(CilOpCodes.Ldloc, interval);
			body.Add(CilOpCodes.Add_Ovf);
			body.Add(CilOpCodes.Stloc, linear);
		}
		return start;
	}
}
