/*
 * Translates Unstrip type signatures into signatures that refer to the restored game types; when
 * translation fails it returns null and can report a rejection reason string. ResolveCore is the
 * single recursive worker. It unwraps byref, array, pointer, pinned and modifier wrappers, and
 * lowers recognised dictionary, collection, segment, span and native array shapes to runtime
 * generic types. It rebuilds other generic instances one argument at a time, and finally looks
 * named types up in the rewrite context. The entry points differ in what they do with that result:
 * Resolve imports it into imports.Module, ResolveRaw returns it unimported, and GetRejectionReason
 * keeps only the reason. ResolveFieldStorage and ResolveGenericConstraint add field-specific and
 * constraint-specific rules on top.
 */
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

/// <summary>
/// Maps the metadata type shape used by Unstrip into restored game types.
/// </summary>
internal sealed class InteropUnstripTypeResolver
{
	private readonly InteropRewriteContext context;
	/// <summary>
	/// Supplies the target module and the wrapper array types that native arrays lower to.
	/// </summary>
	private readonly InteropRuntimeReferences imports;

	internal InteropUnstripTypeResolver(InteropRewriteContext context, InteropRuntimeReferences imports)
	{
		this.context = context;
		this.imports = imports;
	}

	internal TypeSignature? Resolve(TypeSignature type) => Resolve(type, useSystemCorlibPrimitives: true);

	internal TypeSignature? Resolve(TypeSignature type, bool useSystemCorlibPrimitives)
	{
		TypeSignature? raw = ResolveRaw(type, useSystemCorlibPrimitives);
		// Importing makes every reference in the result owned by imports.Module.
		return raw is null ? null : imports.Module.DefaultImporter.ImportTypeSignature(raw);
	}

	/// <summary>
	/// The result may still reference definitions in other modules. Use Resolve when module-owned
	/// references are needed.
	/// </summary>
	internal TypeSignature? ResolveRaw(TypeSignature type, bool useSystemCorlibPrimitives = true)
		=> ResolveCore(type, useSystemCorlibPrimitives, out _);

	internal string? GetRejectionReason(TypeSignature type)
	{
		// The resolved signature is discarded; only the reason is kept.
		ResolveCore(type, useSystemCorlibPrimitives: true, out string? reason);
		return reason;
	}

	internal TypeSignature? ResolveFieldStorage(TypeSignature type)
	{
		// ContainsSpan returns a nullable bool, so both true and an unknown (null) answer reject
		// the field.
		if (InteropSpanLowering.ContainsSpan(context, type) is not false) return null;
		// A pointer field is stored as IntPtr whatever its pointee, so the pointee type is never
		// resolved.
		if (type is PointerTypeSignature) return imports.Module.CorLibTypeFactory.IntPtr;
		if (type is not CustomModifierTypeSignature modified)
			return Resolve(type);
		Type? modifier = InteropRestoredTypeSupport.GetModifierType(modified.ModifierType);
		// The modifier is rebuilt around the field-lowered base. A modified pointer field
		// therefore becomes the same modifier wrapped around IntPtr, and an unknown modifier
		// rejects the field.
		TypeSignature? storage = ResolveFieldStorage(modified.BaseType);
		return modifier is not null && storage is not null
			? new CustomModifierTypeSignature(imports.Module.DefaultImporter.ImportType(modifier), modified.IsRequired, storage)
			: null;
	}

	internal TypeSignature? ResolveGenericConstraint(TypeSignature? type, out string? reason)
	{
		reason = null;
		if (type is null)
		{
			reason = "missing-generic-constraint";
			return null;
		}

		Type? intrinsicType = InteropRestoredGenericSupport.GetIntrinsicConstraint(type);
		if (intrinsicType is not null)
			return imports.Module.DefaultImporter.ImportTypeSignature(intrinsicType);

		// Collection contracts go through ResolveCore, which lowers them to their runtime storage
		// type rather than keeping the game type.
		if (InteropManagedCollectionLowering.TryGetContract(context, type, out _, out Type? runtimeContract))
		{
			TypeSignature? contractStorage = ResolveCore(type, true, out reason);
			return contractStorage is null ? null : imports.Module.DefaultImporter.ImportTypeSignature(contractStorage);
		}

		// A generic parameter used as a constraint skips definition lookup, so it reaches the
		// general resolution at the end of this method.
		TypeDefinition? definition = type is GenericParameterSignature ? null : type.Resolve();
		if (!(type is GenericParameterSignature) && definition is null)
		{
			reason = "unresolved-generic-constraint-contract: " + type.FullName;
			return null;
		}

		if (definition?.IsInterface == true || definition?.BaseType?.FullName == "System.MulticastDelegate" ||
			definition?.BaseType?.FullName == "System.Delegate")
		{
			// A managed-only interface is accepted only if its restored form is still an
			// interface. Every other interface and every delegate-derived type is rejected, and
			// this overwrites any reason set by the attempt.
			if (definition.IsInterface && InteropRestorationPlan.For(context).IsManagedOnlyDefinition(type))
			{
				TypeSignature? interfaceConstraint = ResolveCore(type, true, out reason);
				if (interfaceConstraint?.Resolve()?.IsInterface is true)
					return imports.Module.DefaultImporter.ImportTypeSignature(interfaceConstraint);
			}
			reason = "native-generic-constraint-contract: " + type.FullName + ". An IL2CPP interface or delegate wrapper is not the corresponding CLR constraint.";
			return null;
		}
		TypeSignature? constraint = ResolveCore(type, true, out reason);
		return constraint is null ? null : imports.Module.DefaultImporter.ImportTypeSignature(constraint);
	}

	private TypeSignature? ResolveCore(TypeSignature type, bool useSystemCorlibPrimitives, out string? reason)
	{
		// A successful path normally leaves this null, because the later steps assign null again
		// when nothing is rejected.
		reason = null;
		if (type is null)
		{
			reason = "missing-type-signature";
			return null;
		}
		if (type is GenericParameterSignature genericParameter)
			return new GenericParameterSignature(imports.Module, genericParameter.ParameterType, genericParameter.Index);

		if (type is ByReferenceTypeSignature byRef)
		{
			// Inner signatures of wrappers are always resolved with system corlib primitives, so
			// useSystemCorlibPrimitives affects only the outermost signature.
			TypeSignature? resolvedByRef = ResolveCore(byRef.BaseType, true, out reason);
			return resolvedByRef is null ? null : resolvedByRef.MakeByReferenceType();
		}
		if (type is ArrayBaseTypeSignature array)
		{
			if (InteropSpanLowering.ContainsSpan(context, array.BaseType) is not false)
			{
				reason = "ref-like-array-element: Span storage cannot be placed in an array.";
				return null;
			}
			if (array is not SzArrayTypeSignature)
			{
				// Multidimensional arrays are handled separately from single-dimension arrays.
				return InteropRectangularArraySupport.TryResolve(context, imports, array, out TypeSignature? rectangular, out reason)
					? rectangular
					: null;
			}
			TypeSignature? element = ResolveCore(array.BaseType, true, out reason);
			if (element is null) return null;
			// A recognised managed vector becomes a plain CLR array of the resolved element. A
			// stripped handle element also needs a restored handle layout.
			if (InteropManagedVectorLowering.TryGetElement(context, array, out TypeSignature? structuredElement))
			{
				if (InteropNativeArrayLowering.IsStrippedHandle(context, structuredElement!) &&
					!InteropNativeArrayLowering.HasHandleLayout(element.Resolve(), structuredElement!.FullName))
				{
					reason = "managed-handle-vector-layout: The restored element layout is unavailable.";
					return null;
				}
				return element.MakeSzArrayType();
			}
			// Other arrays use the native wrapper types. A string element gives Il2CppStringArray,
			// and a generic parameter gives Il2CppArrayBase. A value type gives Il2CppStructArray,
			// so an int[] becomes Il2CppStructArray<int>; anything else gives
			// Il2CppReferenceArray.
			reason = InteropRestorationPlan.For(context).GetNativeIdentityRejection(array.BaseType);
			if (reason is not null) return null;
			return element.FullName == "System.String"
				? imports.Il2CppStringArray
				: new GenericInstanceTypeSignature(
					(element is GenericParameterSignature ? imports.Il2CppArrayBase : element.IsValueType ? imports.Il2CppStructArray : imports.Il2CppReferenceArray).ToTypeDefOrRef(),
					false,
					element);
		}
		if (type is PointerTypeSignature pointer)
		{
			// Managed-only storage is rejected before its pointee is resolved, because it has no
			// native layout to point at.
			if (InteropRestorationPlan.For(context).ContainsManagedOnlyStorage(pointer.BaseType))
			{
				reason = "managed-storage-native-pointer: A restored managed container has no native pointer layout.";
				return null;
			}
			TypeSignature? resolvedPointer = ResolveCore(pointer.BaseType, true, out reason);
			return resolvedPointer is null ? null : resolvedPointer.MakePointerType();
		}
		if (type is PinnedTypeSignature pinned)
		{
			if (InteropSpanLowering.ContainsSpan(context, pinned.BaseType) is not false)
			{
				reason = "ref-like-pinned-storage: Pin the backing buffer, not a span descriptor.";
				return null;
			}
			TypeSignature? resolvedPinned = ResolveCore(pinned.BaseType, true, out reason);
			return resolvedPinned is null ? null : resolvedPinned.MakePinnedType();
		}
		if (type is CustomModifierTypeSignature modified)
		{
			TypeSignature? modifiedBase = ResolveCore(modified.BaseType, true, out reason);
			if (modifiedBase is null) return null;
			Type? modifier = InteropRestoredTypeSupport.GetModifierType(modified.ModifierType);
			if (modifier is null)
			{
				reason = "unsupported-custom-modifier: " + modified.ModifierType.FullName;
				return null;
			}
			return new CustomModifierTypeSignature(imports.Module.DefaultImporter.ImportType(modifier), modified.IsRequired, modifiedBase);
		}
		if (type is GenericInstanceTypeSignature generic)
		{
			// The lowering checks run in a fixed order: dictionary, collection, array segment,
			// span, then native array. The first match wins.
			if (InteropManagedDictionaryLowering.TryGetStorage(context, generic, out TypeSignature? keyArgument, out TypeSignature? valueArgument, out Type? dictionaryRuntimeType))
			{
				TypeSignature? loweredKey = ResolveCore(keyArgument!, true, out reason);
				if (loweredKey is null) return null;
				TypeSignature? loweredValue = ResolveCore(valueArgument!, true, out reason);
				return loweredValue is null ? null : new GenericInstanceTypeSignature(imports.Module.DefaultImporter.ImportType(dictionaryRuntimeType!), dictionaryRuntimeType!.IsValueType, loweredKey, loweredValue);
			}
			if (InteropManagedCollectionLowering.TryGetStorage(context, generic, out TypeSignature? structuredElement, out Type? collectionRuntimeType))
			{
				// Collections of stripped handles need a restored handle layout, which
				// ResolveHandleContainer checks.
				if (InteropNativeArrayLowering.IsStrippedHandle(context, structuredElement!))
					return ResolveHandleContainer(structuredElement!, collectionRuntimeType!, collectionRuntimeType!.IsValueType, "managed-collection-element-layout: The restored element layout is unavailable.", out reason);

				TypeSignature? loweredElement = ResolveCore(structuredElement!, true, out reason);
				return loweredElement is null ? null : new GenericInstanceTypeSignature(imports.Module.DefaultImporter.ImportType(collectionRuntimeType!), collectionRuntimeType!.IsValueType, loweredElement);
			}
			if (InteropArraySegmentLowering.TryGetStorage(context, generic, out TypeSignature? segmentElement, out Type? segmentRuntimeType))
				return ResolveHandleContainer(segmentElement!, segmentRuntimeType!, true, "managed-array-segment-element-layout: The restored element layout is unavailable.", out reason);
			if (InteropSpanLowering.TryGetSpan(context, generic, out TypeSignature? spanElement, out Type? spanRuntimeType))
				return ResolveHandleContainer(spanElement!, spanRuntimeType!, true, "managed-span-element-layout: The restored element layout is unavailable.", out reason);
			if (InteropNativeArrayLowering.TryGetStorage(context, generic, out TypeSignature? nativeArrayElement, out Type? nativeArrayRuntimeType))
				return ResolveHandleContainer(nativeArrayElement!, nativeArrayRuntimeType!, true, "native-array-storage-element-layout: The restored handle layout is unavailable.", out reason);

			TypeSignature? definitionType = ResolveCore(generic.GenericType.ToTypeSignature(), true, out reason);
			if (definitionType is null) return null;
			// A definition that does not resolve gives null, which also fails this comparison and
			// is reported as an arity mismatch.
			if (definitionType.Resolve()?.GenericParameters.Count != generic.TypeArguments.Count)
			{
				reason = "generic-arity-mismatch: " + generic.FullName;
				return null;
			}
			GenericInstanceTypeSignature instance = new(definitionType.ToTypeDefOrRef(), InteropTypeReferences.IsValueType(definitionType));
			InteropRestorationPlan plan = InteropRestorationPlan.For(context);
			// Arguments of a managed-only definition skip the native identity check. For any other
			// definition, one rejected argument rejects the whole instance.
			bool managedOnlyDefinition = plan.IsManagedOnlyDefinition(generic.GenericType.ToTypeSignature());
			foreach (TypeSignature argument in generic.TypeArguments)
			{
				if (InteropSpanLowering.ContainsSpan(context, argument) is not false)
				{
					reason = "ref-like-generic-argument: This generic storage has no span lifetime contract.";
					return null;
				}
				TypeSignature? resolvedArg = ResolveCore(argument, true, out reason);
				if (resolvedArg is null)
					return null;
				// Assigning the reason for every argument means a loop that completes leaves the
				// reason null.
				reason = managedOnlyDefinition ? null : plan.GetNativeIdentityRejection(argument);
				if (reason is not null)
					return null;
				instance.TypeArguments.Add(resolvedArg);
			}
			return instance;
		}
		if (type is BoxedTypeSignature or FunctionPointerTypeSignature)
		{
			reason = "unsupported-type-signature: " + type.FullName;
			return null;
		}
		// Sentinel markers pass through unchanged.
		if (type is SentinelTypeSignature)
			return type;

		if (type.DeclaringType is not null)
		{
			// A nested type is resolved through its declaring type first. Then it is looked up by
			// full name in that assembly's context, falling back to a name match among the
			// declaring type's nested types.
			TypeDefinition? declaring = ResolveCore(type.DeclaringType.ToTypeSignature(), true, out reason)?.Resolve();
			if (declaring is null) return null;
			TypeDefinition? resolvedNested = context.GetContextForNewAssembly(declaring.DeclaringModule!.Assembly!)
				.TryGetTypeByName(type.FullName)?.NewType
				?? declaring.NestedTypes.FirstOrDefault(candidate => candidate.Name == (Utf8String?)type.Name);
			if (resolvedNested is not null) return resolvedNested.ToTypeSignature();
			reason = InteropRestorationPlan.For(context).GetRejectionReason(type);
			return null;

		}

		string? assemblyName = InteropRestoredTypeSupport.GetAssemblyName(type);
		ElementType elementType = type.ElementType;
		// Object and TypedReference are not in this list. With the flag set, these primitives plus
		// void and string map to the target module's corlib; with it cleared, they fall through to
		// lookup by assembly name.
		bool isCorLibPrimitive = type is CorLibTypeSignature && elementType is (
			ElementType.Boolean or ElementType.Char or ElementType.I1 or ElementType.U1 or
			ElementType.I2 or ElementType.U2 or ElementType.I4 or ElementType.U4 or
			ElementType.I8 or ElementType.U8 or ElementType.R4 or ElementType.R8 or
			ElementType.I or ElementType.U);
		if (useSystemCorlibPrimitives && (isCorLibPrimitive || elementType is ElementType.Void or ElementType.String))
			return imports.Module.CorLibTypeFactory.FromElementType(elementType);

		// UnityEngine types are searched across every assembly whose name starts with UnityEngine,
		// in context order, and the first match is used.
		if (assemblyName == "UnityEngine")
		{
			foreach (InteropAssemblyContext assemblyContext in context.Assemblies)
			{
				if (!InteropNaming.StartsWith(assemblyContext.NewAssembly.Name, "UnityEngine")) continue;
				TypeDefinition? existing = assemblyContext.TryGetTypeByName(type.FullName)?.NewType;
				if (existing is not null) return existing.ToTypeSignature();
			}
		}
		TypeDefinition? definition = context.TryGetTypeByName(assemblyName, type.FullName)?.NewType;
		if (definition is not null) return definition.ToTypeSignature();

		reason = InteropRestorationPlan.For(context).GetRejectionReason(type);
		return null;
	}

	private TypeSignature? ResolveHandleContainer(TypeSignature sourceElement, Type runtimeType, bool isValueType, string layoutRejection, out string? reason)
	{
		TypeSignature? element = ResolveCore(sourceElement, true, out reason);
		if (element is null || !InteropNativeArrayLowering.HasHandleLayout(element.Resolve(), sourceElement.FullName))
		{
			// The specific layout rejection is used only when ResolveCore gave no reason of its
			// own. That happens when the element resolved but its handle layout is missing.
			reason ??= layoutRejection;
			return null;
		}
		return new GenericInstanceTypeSignature(imports.Module.DefaultImporter.ImportType(runtimeType), isValueType, element);
	}
}
