/*
 * Resolves a native parameterless instance method that returns a byref, checks it once per
 * receiver/holder/value type triple and per set of metadata names, and caches the result. Acquire
 * pins the receiver and invokes the cached method on it. It then reads the holder object from the
 * receiver's owner field. Finally it returns a location for the value field inside that holder,
 * validated for TValue. Repeated calls with the same key skip all contract checks and pay only for
 * the pin, the invoke and the holder read.
 */
using System;
using System.Collections.Concurrent;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;

namespace Dortelio.Preloader;

/// <summary>
/// Invokes generated native accessors whose ABI is exactly
/// `ExactReferenceType&amp; Owner::Property()`. The returned
/// slot is native-owned and may be read or replaced under the receiver's
/// current root; no managed proxy is stored behind that slot.
/// </summary>
public static class InteropNativeReferenceReturn
{
	/// <summary>
	/// These are method attribute bits tested against il2cpp_method_get_flags, and any of static,
	/// virtual or abstract rejects the method.
	/// </summary>
	private const uint MethodAttributeStatic = 0x0010;
	private const uint MethodAttributeVirtual = 0x0040;
	private const uint MethodAttributeAbstract = 0x0400;
	/// <summary>
	/// These are field attribute bits, and a static, readonly or literal field is rejected at
	/// either link of the chain.
	/// </summary>
	private const int FieldAttributeStatic = 0x0010;
	private const int FieldAttributeInitOnly = 0x0020;
	private const int FieldAttributeLiteral = 0x0040;

	private static class Contract<TReceiver, THolder, TValue>
		where TReceiver : Il2CppObjectBase
		where THolder : Il2CppObjectBase
	{
		internal static unsafe nint Resolve(
			(string MethodPointerName, string OwnerFieldPointerName,
			 string ValueFieldPointerName) fields)
		{
			InteropGenericValueSupport.RequireNativeType<TReceiver>();
			InteropGenericValueSupport.RequireNativeType<THolder>();
			InteropGenericValueSupport.RequireNativeType<TValue>();

			nint receiverClass =
				Il2CppClassPointerStore<TReceiver>.NativeClassPtr;
			nint holderClass =
				Il2CppClassPointerStore<THolder>.NativeClassPtr;
			nint valueClass =
				Il2CppClassPointerStore<TValue>.NativeClassPtr;
			// The receiver and the value must be native value types, and the holder must be a
			// reference type. For example, a struct receiver's field holds a class instance, which
			// in turn holds a struct field.
			if (receiverClass == nint.Zero || holderClass == nint.Zero
				|| valueClass == nint.Zero
				|| !IL2CPP.il2cpp_class_is_valuetype(receiverClass)
				|| IL2CPP.il2cpp_class_is_valuetype(holderClass)
				|| !IL2CPP.il2cpp_class_is_valuetype(valueClass))
			{
				throw new NotSupportedException(
					"The returned field requires exact native receiver, holder and value identities.");
			}

			nint method = InteropNativeReferenceCall.ReadMetadataPointer(
				typeof(TReceiver), fields.MethodPointerName);
			nint returnType = IL2CPP.il2cpp_method_get_return_type(method);
			uint methodFlags = 0;
			// Every mismatch is reported as a missing method. The method must be declared on the
			// receiver class itself and must be non-generic, non-virtual, non-abstract and take no
			// parameters. Its return type must be a byref whose class is exactly TValue's native
			// class.
			if (IL2CPP.il2cpp_method_get_class(method) != receiverClass
				|| (IL2CPP.il2cpp_method_get_flags(
					method, ref methodFlags)
					& (MethodAttributeStatic
						| MethodAttributeVirtual
						| MethodAttributeAbstract))
					!= 0
				|| IL2CPP.il2cpp_method_is_generic(method)
				|| IL2CPP.il2cpp_method_get_param_count(method) != 0
				|| returnType == nint.Zero
				|| !IL2CPP.il2cpp_type_is_byref(returnType)
				|| IL2CPP.il2cpp_class_from_type(returnType) != valueClass)
			{
				throw new MissingMethodException(
					"The mapped method does not return the expected native value reference.");
			}
			unsafe
			{
				INativeMethodInfoStruct info =
					UnityVersionHandler.Wrap((Il2CppMethodInfo*)method);
				// A method that has metadata but no compiled body or invoker could not go through
				// il2cpp_runtime_invoke, so it is rejected here rather than at call time.
				if (info.MethodPointer == nint.Zero
					|| info.InvokerMethod == nint.Zero)
				{
					throw new MissingMethodException(
						"The native reference-return method has no callable implementation.");
				}
			}

			// Both links are checked. The owner field must be declared on the receiver and typed
			// as the holder class. The value field must be declared on the holder and typed as the
			// value class.
			ValidateField(typeof(TReceiver), fields.OwnerFieldPointerName,
				receiverClass, holderClass);
			ValidateField(typeof(THolder), fields.ValueFieldPointerName,
				holderClass, valueClass);

			return method;
		}

		private static void ValidateField(
			Type owner,
			string name,
			nint ownerClass,
			nint valueClass)
		{
			nint field = InteropNativeReferenceCall.ReadMetadataPointer(
				owner, name);
			if (IL2CPP.il2cpp_field_get_parent(field) != ownerClass
				|| (IL2CPP.il2cpp_field_get_flags(field)
					& (FieldAttributeStatic
						| FieldAttributeInitOnly
						| FieldAttributeLiteral)) != 0
				|| IL2CPP.il2cpp_class_from_type(
					IL2CPP.il2cpp_field_get_type(field)) != valueClass)
			{
				throw new MissingFieldException(
					"The returned reference does not identify an exact writable native field.");
			}
		}

		/// <summary>
		/// The cache is keyed by the three metadata names and is separate for each generic triple.
		/// GetOrAdd may run Resolve concurrently for one key but keeps only one result. A Resolve
		/// that throws adds no entry, so a later call retries it.
		/// </summary>
		internal static readonly ConcurrentDictionary<
			(string MethodPointerName, string OwnerFieldPointerName,
			 string ValueFieldPointerName),
			nint> Methods = new();
	}

	public static unsafe InteropReferenceLocation Acquire<TReceiver, THolder, TValue>(
		InteropReferenceLocation receiver,
		string methodPointerName,
		string ownerFieldPointerName,
		string valueFieldPointerName)
		where TReceiver : Il2CppObjectBase
		where THolder : Il2CppObjectBase
	{
		ArgumentNullException.ThrowIfNull(receiver);
		nint method = Contract<TReceiver, THolder, TValue>.Methods.GetOrAdd(
			(methodPointerName, ownerFieldPointerName,
				valueFieldPointerName),
			fields => Contract<TReceiver, THolder, TValue>.Resolve(fields));

		using InteropNativeReferenceScope scope =
			new InteropNativeReferenceScope(1);
		try
		{
			// The receiver's storage is resolved against the method's declaring class and is
			// passed as the invoke target. This uses the scope's single pin.
			nint receiverStorage =
				scope.ValueReceiver(receiver, method);
			// The receiver's owner field is described as a location before the call, so the holder
			// read after the call goes through the same receiver.
			InteropReferenceLocation scopedReceiver =
				InteropNativeReferenceStorage.Field<TReceiver, THolder>(
					receiver, ownerFieldPointerName, isReadOnly: false);
			nint exception = nint.Zero;
			// No argument array is needed for a zero-parameter method. The call's return value is
			// not kept, and the value slot is reached below through the owner and value fields
			// instead.
			IL2CPP.il2cpp_runtime_invoke(
				method, receiverStorage, null, ref exception);
			InteropExceptionSupport.RaiseExceptionIfNecessary(exception);

			THolder holder = InteropNativeReferenceObject.Read<THolder>(
				scopedReceiver);
			// A null holder leaves the value field without a containing object, which is raised as
			// NullReferenceException.
			if (holder is null) throw new NullReferenceException();
			// The new location names the holder as its owner, with index zero and the value
			// field's metadata name. Later scopes therefore pin the holder and resolve the field
			// by its offset.
			return InteropNativeReferenceStorage.Validate<TValue>(
				new InteropReferenceLocation(
					holder, 0, typeof(THolder), valueFieldPointerName));
		}
		finally
		{
			GC.KeepAlive(receiver);
		}
	}
}
