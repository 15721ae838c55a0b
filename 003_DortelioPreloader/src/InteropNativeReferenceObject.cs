/*
 * Reads and writes an object-reference field or vector element through a short-lived
 * InteropNativeReferenceScope. The scope pins the holder and resolves the slot address. Read wraps
 * the stored pointer with WrapReturned. Write checks the new value against the slot's native class
 * and then stores it through the GC write barrier.
 */
using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace Dortelio.Preloader;

/// <summary>
/// Exact scoped access to a native reference field or vector element whose
/// value is another IL2CPP object. The returned wrappers are independent
/// managed owners and are never cached back into the source location.
/// </summary>
public static class InteropNativeReferenceObject
{
	/// <summary>
	/// One pin is enough because ReferenceAddress pins at most the single holder or array, and a
	/// static field pins nothing. An empty slot reads as null through WrapReturned.
	/// </summary>
	public static T Read<T>(InteropReferenceLocation location)
		where T : Il2CppObjectBase
	{
		using InteropNativeReferenceScope scope =
			new InteropNativeReferenceScope(1);
		try
		{
			nint slot = scope.ReferenceAddress(
				location, ReferenceClass<T>.Pointer, writable: false);
			return InteropNativeReferenceIdentity.WrapReturned<T>(
				Marshal.ReadIntPtr(slot));
		}
		finally
		{
			GC.KeepAlive(location);
		}
	}

	/// <summary>
	/// The capacity of two covers the pinned holder and the pinned value, so both stay fixed while
	/// the class check and the barrier store run.
	/// </summary>
	public static void Write<T>(
		InteropReferenceLocation location,
		T value)
		where T : Il2CppObjectBase
	{
		using InteropNativeReferenceScope scope =
			new InteropNativeReferenceScope(2);
		try
		{
			nint referenceClass = ReferenceClass<T>.Pointer;
			nint slot = scope.ReferenceAddress(
				location, referenceClass, writable: true);
			nint valuePointer = value is null
				? nint.Zero
				: scope.Pin(value);
			// A null value skips the assignability check and stores zero, which clears the slot.
			if (valuePointer != nint.Zero
				&& !IL2CPP.il2cpp_class_is_assignable_from(
					referenceClass, IL2CPP.il2cpp_object_get_class(valuePointer)))
			{
				throw new InvalidCastException(
					"The value is not assignable to the native reference field.");
			}
			// The location's owner is passed as the containing object, so the IL2CPP collector
			// records the new reference in that object.
			IL2CPP.il2cpp_gc_wbarrier_set_field(
				IL2CPP.Il2CppObjectBaseToPtr((Il2CppObjectBase)location.Owner), slot, valuePointer);
		}
		finally
		{
			GC.KeepAlive(location);
			GC.KeepAlive(value);
		}
	}

	private static class ReferenceClass<T>
		where T : Il2CppObjectBase
	{
		private static nint Resolve()
		{
			InteropGenericValueSupport.RequireNativeType<T>();
			// This runs once per T, on first use. If the type is a value type or has no native
			// class, the static initializer throws, and every later use of that T then fails with
			// TypeInitializationException.
			nint nativeClass = Il2CppClassPointerStore<T>.NativeClassPtr;
			if (nativeClass == nint.Zero
				|| IL2CPP.il2cpp_class_is_valuetype(nativeClass))
			{
				throw new NotSupportedException(
					"The field requires a native reference type.");
			}
			return nativeClass;
		}

		internal static readonly nint Pointer = Resolve();
	}
}
