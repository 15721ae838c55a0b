/*
 * Recognises Span, ReadOnlySpan and their enumerators from the netstandard contract when
 * instantiated over a stripped animation handle, and maps each to the matching open generic
 * runtime type. A match needs the netstandard assembly name, the exact contract version and public
 * key token, one type argument accepted by IsStrippedHandle, and a full name listed in the switch.
 */
using System;
using System.Linq;
using AsmResolver.DotNet.Signatures;

namespace Dortelio.Preloader;

internal static class InteropSpanLowering
{
	/// <summary>
	/// Both values are compared exactly against the assembly of the generic type's scope, so any
	/// other netstandard version or token is rejected.
	/// </summary>
	static readonly Version ContractVersion = new(2, 1, 0, 0);
	static readonly byte[] ContractToken = [0xCC, 0x7B, 0x13, 0xFF, 0xCD, 0x2D, 0xDD, 0x51];

	internal static bool TryGetSpan(
		InteropRewriteContext context,
		TypeSignature source,
		out TypeSignature element,
		out Type runtimeType)
	{
		element = null;
		runtimeType = null;
		if (source is not GenericInstanceTypeSignature instance ||
			!instance.IsValueType || instance.TypeArguments.Count != 1 ||
			!string.Equals(source.GetAssemblyName(), "netstandard",
				StringComparison.Ordinal) ||
			instance.GenericType.Scope?.GetAssembly() is not
			{ Version: var version, } ||
			version != ContractVersion ||
			instance.GenericType.Scope.GetAssembly()
				.GetPublicKeyToken() is not { } token ||
			!token.SequenceEqual(ContractToken) ||
			!InteropNativeArrayLowering.IsStrippedHandle(
				context, instance.TypeArguments[0]))
		{
			return false;
		}
		// A generic type that passes every check but is not listed here yields null and the method
		// fails.
		runtimeType = instance.GenericType.FullName switch
		{
			"System.Span`1" => typeof(Span<>),
			"System.ReadOnlySpan`1" => typeof(ReadOnlySpan<>),
			"System.Span`1/Enumerator" => typeof(Span<>.Enumerator),
			"System.ReadOnlySpan`1/Enumerator" => typeof(ReadOnlySpan<>.Enumerator),
			_ => null,
		};
		if (runtimeType is null)
			return false;
		element = instance.TypeArguments[0];
		return true;
	}

	/// <summary>
	/// Detects spans by declaring assembly and recursively through concrete
	/// type arguments and specification signatures.
	/// </summary>
	internal static bool ContainsSpan(
		InteropRewriteContext context,
		TypeSignature source)
	{
		if (source is null)
			return false;
		if (TryGetSpan(context, source, out _, out _))
			return true;
		if (source is GenericInstanceTypeSignature instance)
		{
			// A span anywhere in the type arguments makes the whole instance count, e.g. a generic
			// type whose argument is a Span over a stripped handle.
			return instance.TypeArguments.Any(argument => ContainsSpan(context, argument));
		}
		return source is TypeSpecificationSignature specification &&
			ContainsSpan(context, specification.BaseType);
	}
}
