/*
 * Decides whether a single-dimension array type can be lowered as a managed vector, and whether
 * one such array may be assigned to another. TryGetElement accepts the array when its element is a
 * stripped animation handle, a managed reference in the restoration plan, a restored dictionary
 * value, collection or dictionary storage, or itself another accepted array.
 */
using System;
using AsmResolver.DotNet.Signatures;

namespace Dortelio.Preloader;

internal static class InteropManagedVectorLowering
{
	internal static bool TryGetElement(
		InteropRewriteContext context,
		TypeSignature source,
		out TypeSignature element,
		InteropRestorationPlan plan = null)
	{
		element = null;
		if (source is not SzArrayTypeSignature array)
			return false;
		// The plan is built once and passed down, so the recursive call for nested arrays reuses
		// it instead of rebuilding it.
		plan ??= InteropRestorationPlan.For(context);
		var candidate = array.BaseType;
		if (!InteropNativeArrayLowering.IsStrippedHandle(context, candidate) &&
			!plan.IsManagedReference(candidate) &&
			!InteropManagedDictionaryLowering.IsRestoredValue(plan, candidate) &&
			!InteropManagedCollectionLowering.TryGetStorage(context, candidate, out _, out _, plan) &&
			!InteropManagedDictionaryLowering.TryGetStorage(context, candidate, out _, out _, out _, plan) &&
			!TryGetElement(context, candidate, out _, plan))
		{
			return false;
		}
		element = candidate;
		return true;
	}

	internal static bool CanAssign(
		InteropRewriteContext context,
		TypeSignature source,
		TypeSignature destination)
	{
		return TryGetElement(context, source, out var sourceElement) &&
			TryGetElement(context, destination, out var destinationElement) &&
			CanAssignElement(context, sourceElement, destinationElement);
	}

	/// <summary>
	/// Identical signatures pass outright; otherwise both elements must be non-null reference types
	/// that the plan or the collection lowering accepts as assignable.
	/// </summary>
	internal static bool CanAssignElement(
		InteropRewriteContext context,
		TypeSignature source,
		TypeSignature destination) =>
		SignatureComparer.Default.Equals(source, destination) ||
		source is not null &&
		destination is not null &&
		!source.IsValueType &&
		!destination.IsValueType &&
		(InteropRestorationPlan.For(context).CanAssignManagedReference(source, destination) ||
			InteropManagedCollectionLowering.CanAssign(context, source, destination));
}
