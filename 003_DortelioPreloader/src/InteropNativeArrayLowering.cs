/*
 * Recognises Unity NativeArray, its ReadOnly view, NativeSlice and their enumerators when
 * instantiated over a stripped animation property handle, and maps each to an open generic runtime
 * storage type. Each match checks the generic type's full name and declaring assembly, then
 * resolves the definition and verifies its exact layout: field names, order, offsets, field types,
 * class size, packing and generic constraints. IsStrippedHandle is the shared gate for the type
 * argument. TryGetStorage tries slices first, then arrays, then array enumerators, whose parent
 * array signature is rebuilt from the declaring type and checked again.
 */
using System;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal static class InteropNativeArrayLowering
{
	internal const string ArrayName = "Unity.Collections.NativeArray`1";
	internal const string ReadOnlyName = "Unity.Collections.NativeArray`1+ReadOnly";
	const string EnumeratorName = "Unity.Collections.NativeArray`1+Enumerator";
	const string ReadOnlyEnumeratorName = "Unity.Collections.NativeArray`1+ReadOnly+Enumerator";
	internal const string CoreModule = "UnityEngine.CoreModule";
	internal const string AnimationModule = "UnityEngine.AnimationModule";
	internal const string SceneHandle = "UnityEngine.Animations.PropertySceneHandle";
	internal const string StreamHandle = "UnityEngine.Animations.PropertyStreamHandle";
	internal const string SliceName = "Unity.Collections.NativeSlice`1";
	const string SliceEnumeratorName = $"{SliceName}+Enumerator";

	/// <summary>
	/// Succeeds only for a value-type NativeArray or ReadOnly view from the core module with one
	/// type argument that is a stripped handle; readOnly tells the two apart and selects which
	/// layout check applies.
	/// </summary>
	internal static bool TryGetElement(
		InteropRewriteContext context,
		TypeSignature source,
		out TypeSignature element,
		out bool readOnly)
	{
		element = null;
		readOnly = false;
		if (source is not GenericInstanceTypeSignature instance ||
			!instance.IsValueType || instance.TypeArguments.Count != 1 ||
			!string.Equals(instance.GenericType.ToTypeSignature().GetAssemblyName(),
				CoreModule, StringComparison.Ordinal))
		{
			return false;
		}

		string name = instance.GenericType.FullName;
		if ((name != ArrayName && name != ReadOnlyName) ||
			!IsStrippedHandle(context, instance.TypeArguments[0]))
		{
			return false;
		}

		readOnly = instance.GenericType.FullName == ReadOnlyName;
		if (!HasArrayLayout(instance.GenericType.Resolve(), readOnly))
			return false;
		element = instance.TypeArguments[0];
		return true;
	}

	/// <summary>
	/// A handle counts as stripped only when its struct shape matches and the context lookup yields
	/// no original type and no class pointer field; a null descriptor also counts, since both
	/// null-conditional reads then give null.
	/// </summary>
	internal static bool IsStrippedHandle(
		InteropRewriteContext context,
		TypeSignature argument)
	{
		if (argument is not TypeDefOrRefSignature ||
			!argument.IsValueType ||
			(argument.FullName != SceneHandle &&
				argument.FullName != StreamHandle) ||
			!string.Equals(argument.GetAssemblyName(), AnimationModule,
				StringComparison.Ordinal) ||
			!HasHandleLayout(argument.Resolve(), argument.FullName))
		{
			return false;
		}
		var descriptor = context.TryGetTypeByName(AnimationModule, argument.FullName);
		return descriptor?.OriginalType is null &&
			descriptor?.ClassPointerFieldRef is null;
	}

	/// <summary>
	/// Order matters: slices and slice enumerators are tried first, then NativeArray and ReadOnly,
	/// then the two array enumerators. The runtime types returned are open generics, returned
	/// alongside the element signature.
	/// </summary>
	internal static bool TryGetStorage(
		InteropRewriteContext context,
		TypeSignature source,
		out TypeSignature element,
		out Type runtimeType)
	{
		runtimeType = null;
		if (TryGetSliceStorage(context, source, out element, out runtimeType))
			return true;
		if (TryGetElement(context, source, out element, out bool readOnly))
		{
			runtimeType = readOnly
				? typeof(InteropNativeArrayStorage<>.ReadOnly)
				: typeof(InteropNativeArrayStorage<>);
			return true;
		}
		if (source is not GenericInstanceTypeSignature instance ||
			!instance.IsValueType || instance.TypeArguments.Count != 1)
			return false;
		string name = instance.GenericType.FullName;
		if ((name != EnumeratorName && name != ReadOnlyEnumeratorName) ||
			source.GetAssemblyName() != CoreModule)
		{
			return false;
		}
		var definition = instance.GenericType.Resolve();
		if (definition is null || !HasEnumeratorLayout(definition))
			return false;
		// The enumerator is nested in its array type, so an array signature is rebuilt from the
		// declaring type over the same argument and put through the full array check, which also
		// sets readOnly.
		var array = new GenericInstanceTypeSignature(definition.DeclaringType,
			true, instance.TypeArguments[0]);
		if (!TryGetElement(context, array, out element, out readOnly))
			return false;
		runtimeType = readOnly
			? typeof(
				InteropNativeArrayStorage<>.ReadOnly.Enumerator)
			: typeof(
				InteropNativeArrayStorage<>.Enumerator);
		return true;
	}

	/// <summary>
	/// Only the two NativeArray enumerators match; the slice enumerator type is not included.
	/// </summary>
	internal static bool IsEnumerator(Type runtimeType) =>
		runtimeType == typeof(InteropNativeArrayStorage<>.Enumerator) ||
		runtimeType == typeof(InteropNativeArrayStorage<>.ReadOnly.Enumerator);

	/// <summary>
	/// Expects a nested sequential struct with one generic parameter carrying exactly the struct
	/// constraint flags (non-nullable value type plus default constructor) and three instance
	/// fields: m_Array of the parent type over T, m_Index as int, and value as T, with no
	/// marshalling, RVA data or explicit offsets.
	/// </summary>
	static bool HasEnumeratorLayout(TypeDefinition type)
	{
		if (type.IsValueType && !type.IsEnum && type.IsSequentialLayout &&
			type.DeclaringType is not null &&
			type.GenericParameters.Count == 1 &&
			(type.ClassLayout is not { } layout ||
			 (layout.ClassSize == 0 && layout.PackingSize is 0 or 8)))
		{
			var fields =
				type.Fields.Where(static field => !field.IsStatic).ToArray();
			return fields.Length == 3 &&
				fields.All(static field => !field.HasFieldMarshal &&
					field.FieldRva is null &&
					field.FieldOffset is null) &&
				(type.GenericParameters[0].Attributes & GenericParameterAttributes.SpecialConstraintMask) ==
					(GenericParameterAttributes.NotNullableValueTypeConstraint |
						GenericParameterAttributes.DefaultConstructorConstraint) &&
				fields[0].Name == "m_Array" &&
				fields[0].Signature?.FieldType is GenericInstanceTypeSignature array &&
				array.IsValueType &&
				SignatureComparer.Default.Equals(array.GenericType, type.DeclaringType) &&
				array.TypeArguments.Count == 1 &&
				IsElementParameter(array.TypeArguments[0]) &&
				fields[1].Name == "m_Index" &&
				fields[1].Signature?.FieldType is CorLibTypeSignature { ElementType: ElementType.I4 } &&
				fields[2].Name == "value" &&
				IsElementParameter(fields[2].Signature?.FieldType);
		}
		return false;
	}

	/// <summary>
	/// True only for the declaring type's own first generic parameter, not a method generic
	/// parameter.
	/// </summary>
	static bool IsElementParameter(TypeSignature type) =>
		type is GenericParameterSignature
		{
			ParameterType: GenericParameterType.Type,
			Index: 0,
		};

	/// <summary>
	/// The field count comes from the name: 2 for the scene handle, 4 for the stream handle, 0
	/// otherwise, which rejects any other name. Every field is 4 bytes, so an explicit class size
	/// must be count times 4, e.g. 16 for the stream handle, and an explicit offset must be index
	/// times 4.
	/// </summary>
	internal static bool HasHandleLayout(TypeDefinition type, string name)
	{
		int fields = name == SceneHandle ? 2 : name == StreamHandle ? 4 : 0;
		// Any name other than the scene handle gets the stream names here, but the zero field
		// count below rejects unknown names first.
		string[] names = name == SceneHandle
			? ["valid", "handleIndex"]
			: ["m_AnimatorBindingsVersion", "handleIndex", "valueArrayIndex", "bindType"];
		if (type is null || fields == 0 || type.FullName != name ||
			type.DeclaringModule.Assembly.Name != AnimationModule ||
			!type.IsValueType ||
			type.IsEnum || !type.IsSequentialLayout ||
			type.GenericParameters.Count != 0 ||
			(type.ClassLayout is { } layout &&
			 ((layout.ClassSize != 0 && layout.ClassSize != (uint)fields * 4U) ||
			  layout.PackingSize is not (0 or 4 or 8))))
		{
			return false;
		}
		var definitions = type.Fields.Where(static field => !field.IsStatic).ToArray();
		if (definitions.Length != fields)
			return false;
		for (int index = 0; index < definitions.Length; index++)
		{
			var field = definitions[index];
			if (field.Name != names[index] || field.HasFieldMarshal ||
				field.FieldRva is not null ||
				(field.FieldOffset is int offset && offset != index * 4) ||
				field.Signature?.FieldType is not CorLibTypeSignature core ||
				core.ElementType != (index == 0 ? ElementType.U4 : ElementType.I4))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// NativeArray layout: m_Buffer as void* at 0, m_Length as int at 8, m_AllocatorLabel as
	/// Allocator at 12, 16 bytes in all. ReadOnly keeps only the first two fields and then requires
	/// its declaring type to pass as a full NativeArray.
	/// </summary>
	internal static bool HasArrayLayout(TypeDefinition type, bool readOnly)
	{
		if (type is null || !type.IsValueType || type.IsEnum ||
			!type.IsSequentialLayout || type.GenericParameters.Count != 1 ||
			type.DeclaringModule.Assembly.Name != CoreModule ||
			(type.ClassLayout is { } layout &&
			 ((layout.ClassSize != 0 && layout.ClassSize != 16U) ||
			  layout.PackingSize is not (0 or 8))))
			return false;
		var fields = type.Fields.Where(static field => !field.IsStatic).ToArray();
		// Each offset may be absent or equal to the expected value; anything else fails.
		if (fields.Length != (readOnly ? 2 : 3) ||
			fields.Any(static field => field.HasFieldMarshal || field.FieldRva is not null) ||
			fields[0].Name != "m_Buffer" ||
			fields[0].FieldOffset is not (null or 0) ||
			fields[0].Signature?.FieldType is not PointerTypeSignature pointer ||
			pointer.BaseType is not CorLibTypeSignature { ElementType: ElementType.Void } ||
			fields[1].Name != "m_Length" ||
			fields[1].FieldOffset is not (null or 8) ||
			fields[1].Signature?.FieldType is not CorLibTypeSignature { ElementType: ElementType.I4 })
		{
			return false;
		}
		// The ReadOnly view's own generic constraint and third field are not checked; its
		// declaring NativeArray must pass the full check instead.
		if (readOnly)
			return HasArrayLayout(type.DeclaringType, false);
		return (type.GenericParameters[0].Attributes & GenericParameterAttributes.SpecialConstraintMask) ==
				(GenericParameterAttributes.NotNullableValueTypeConstraint |
					GenericParameterAttributes.DefaultConstructorConstraint) &&
			fields[2].Name == "m_AllocatorLabel" &&
			fields[2].FieldOffset is null or 12 &&
			IsAllocationEnum(fields[2].Signature?.FieldType, "Unity.Collections.Allocator");
	}

	/// <summary>
	/// Accepts a core-module enum with the given full name whose single instance field is value__
	/// of type int, so only an int-backed enum passes.
	/// </summary>
	internal static bool IsAllocationEnum(TypeSignature type, string name) =>
		type is TypeDefOrRefSignature &&
		type.FullName == name &&
		string.Equals(type.GetAssemblyName(), CoreModule, StringComparison.Ordinal) &&
		type.Resolve() is { IsEnum: true } enumeration &&
		enumeration.Fields.Where(static field => !field.IsStatic).ToArray() is
		{ Length: 1 } backing &&
		backing[0].Name == "value__" &&
		backing[0].Signature?.FieldType is CorLibTypeSignature { ElementType: ElementType.I4 };

	/// <summary>
	/// The NativeSlice counterpart of TryGetElement; there is no read-only variant, and the full
	/// slice layout must match.
	/// </summary>
	internal static bool TryGetSliceElement(
		InteropRewriteContext context,
		TypeSignature source,
		out TypeSignature element)
	{
		element = null;
		if (source is not GenericInstanceTypeSignature instance ||
			!instance.IsValueType || instance.TypeArguments.Count != 1 ||
			instance.GenericType.FullName != SliceName ||
			!string.Equals(source.ToTypeSignature().GetAssemblyName(),
				CoreModule, StringComparison.Ordinal) ||
			!IsStrippedHandle(context, instance.TypeArguments[0]) ||
			!HasSliceLayout(instance.GenericType.Resolve()))
			return false;

		element = instance.TypeArguments[0];
		return true;
	}

	/// <summary>
	/// Mirrors the array path: the slice itself first, then its enumerator, whose parent slice
	/// signature is rebuilt from the declaring type and checked again.
	/// </summary>
	static bool TryGetSliceStorage(
		InteropRewriteContext context,
		TypeSignature source,
		out TypeSignature element,
		out Type runtimeType)
	{
		runtimeType = null;
		if (TryGetSliceElement(context, source, out element))
		{
			runtimeType = typeof(InteropNativeSliceStorage<>);
			return true;
		}
		if (source is not GenericInstanceTypeSignature instance ||
			!instance.IsValueType || instance.TypeArguments.Count != 1 ||
			instance.GenericType.FullName != SliceEnumeratorName ||
			!string.Equals(source.ToTypeSignature().GetAssemblyName(),
				CoreModule, StringComparison.Ordinal))
			return false;
		var definition = instance.GenericType.Resolve();
		if (definition is null || !HasSliceEnumeratorLayout(definition))
			return false;
		var array = new GenericInstanceTypeSignature(
			definition.DeclaringType!, true, instance.TypeArguments[0]);
		if (!TryGetSliceElement(context, array, out element))
			return false;
		runtimeType = typeof(InteropNativeSliceStorage<>.Enumerator);
		return true;
	}

	/// <summary>
	/// NativeSlice layout: m_Buffer as byte* at 0, m_Stride as int at 8, m_Length as int at 12, 16
	/// bytes in all, with the struct constraint on T.
	/// </summary>
	internal static bool HasSliceLayout(TypeDefinition type)
	{
		if (type is null || type.FullName != SliceName ||
			!string.Equals(type.DeclaringModule!.Assembly!.Name,
				CoreModule, StringComparison.Ordinal) ||
			!type.IsValueType || type.IsEnum || !type.IsSequentialLayout ||
			type.GenericParameters.Count != 1 ||
			(type.ClassLayout is { } layout &&
			 ((layout.ClassSize != 0 && layout.ClassSize != 16U) ||
			  layout.PackingSize is not (0 or 8))) ||
			(type.GenericParameters[0].Attributes & GenericParameterAttributes.SpecialConstraintMask) !=
				(GenericParameterAttributes.NotNullableValueTypeConstraint |
					GenericParameterAttributes.DefaultConstructorConstraint))
			return false;

		var fields = type.Fields.Where(static field => !field.IsStatic).ToArray();
		return fields.Length == 3 &&
			fields.All(static field => !field.HasFieldMarshal &&
				field.FieldRva is null) &&
			fields[0].Name == "m_Buffer" &&
			fields[0].FieldOffset is null or 0 &&
			fields[0].Signature?.FieldType is PointerTypeSignature
			{
				BaseType: CorLibTypeSignature { ElementType: ElementType.U1 },
			} &&
			fields[1].Name == "m_Stride" &&
			fields[1].FieldOffset is null or 8 &&
			fields[1].Signature?.FieldType is CorLibTypeSignature
			{
				ElementType: ElementType.I4,
			} &&
			fields[2].Name == "m_Length" &&
			fields[2].FieldOffset is null or 12 &&
			fields[2].Signature?.FieldType is CorLibTypeSignature
			{
				ElementType: ElementType.I4,
			};
	}

	/// <summary>
	/// Slice enumerator layout: m_Array of the parent slice over T at 0 and m_Index as int at 16;
	/// those 20 bytes pad to the 24-byte size allowed here with 8-byte packing. The parent slice
	/// must also pass HasSliceLayout.
	/// </summary>
	static bool HasSliceEnumeratorLayout(TypeDefinition type)
	{
		if (!type.IsValueType || type.IsEnum || !type.IsSequentialLayout ||
			type.GenericParameters.Count != 1 || type.DeclaringType is null ||
			!HasSliceLayout(type.DeclaringType) ||
			(type.ClassLayout is { } layout &&
			 ((layout.ClassSize != 0 && layout.ClassSize != 24U) ||
			  layout.PackingSize is not (0 or 8))) ||
			(type.GenericParameters[0].Attributes & GenericParameterAttributes.SpecialConstraintMask) !=
				(GenericParameterAttributes.NotNullableValueTypeConstraint |
					GenericParameterAttributes.DefaultConstructorConstraint))
			return false;

		var fields = type.Fields.Where(static field => !field.IsStatic).ToArray();
		return fields.Length == 2 &&
			fields.All(static field => !field.HasFieldMarshal &&
				field.FieldRva is null) &&
			fields[0].Name == "m_Array" &&
			fields[0].FieldOffset is null or 0 &&
			fields[0].Signature?.FieldType is GenericInstanceTypeSignature array &&
			array.IsValueType &&
			SignatureComparer.Default.Equals(array.GenericType, type.DeclaringType) &&
			array.TypeArguments.Count == 1 &&
			IsElementParameter(array.TypeArguments[0]) &&
			fields[1].Name == "m_Index" &&
			fields[1].FieldOffset is null or 16 &&
			fields[1].Signature?.FieldType is CorLibTypeSignature
			{
				ElementType: ElementType.I4,
			};
	}
}
