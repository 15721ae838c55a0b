using System;
using System.Reflection;
using System.Reflection.Emit;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;

namespace Dortelio.Preloader;

/// <summary>
/// Exact identity semantics for generated IL2CPP reference wrappers.
/// </summary>
public static class InteropNativeReferenceIdentity
{
	/// <summary>
	/// Creates one independent managed owner for a copied native reference.
	/// The source wrapper stays rooted until the copy has been created.
	/// </summary>
	public static T CopyOwned<T>(T value)
		where T : Il2CppObjectBase
	{
		// A null wrapper yields null without pinning anything.
		if (value is null)
		{
			return null;
		}

		// The pin keeps the native object fixed and alive while the new owner is built from its
		// address. The handle is released in the finally block even if the constructor throws.
		nint valueHandle = InteropGenericValueSupport.PinReferenceArgument(value);
		try
		{
			return WrapOwned<T>(
				InteropGenericValueSupport.PinnedReferenceArgumentAddress(
					valueHandle));
		}
		finally
		{
			InteropNativeValueStorage.ReleaseArgument(valueHandle);
			// Keeps the source wrapper reachable until the pin is gone, so its finalizer cannot
			// run while the copy is being made.
			GC.KeepAlive(value);
		}
	}


	/// <summary>
	/// Creates a fresh managed owner without taking or retaining a GC root.
	/// Callers provide a runtime value read while the source object is already
	/// rooted, such as an array element or a field read under that root.
	/// The pointer must originate from an IL2CPP object reference; no type is
	/// implied from managed storage layout.
	/// </summary>
	internal static T WrapOwned<T>(nint pointer)
		where T : Il2CppObjectBase
	{
		return OwnedWrapper<T>.Create(pointer);
	}

	/// <summary>
	/// Binds the pointer constructor once for each closed T. If T has no (nint) constructor, the
	/// static initializer throws, and every later use of that T fails with
	/// TypeInitializationException.
	/// </summary>
	private static class OwnedWrapper<T>
		where T : Il2CppObjectBase
	{
		private static Func<nint, T> Bind()
		{
			ConstructorInfo constructor = typeof(T).GetConstructor(
				new Type[] { typeof(nint) })
				?? throw new NotSupportedException(
					"An owned native reference requires its generated pointer constructor.");
			// The emitted delegate calls the constructor directly through newobj, with no
			// reflection invoke on each wrap.
			DynamicMethod method = new DynamicMethod(
				"OwnedReference", typeof(T), new Type[] { typeof(nint) });
			ILGenerator il = method.GetILGenerator();
			il.Emit(OpCodes.Ldarg_0);
			il.Emit(OpCodes.Newobj, constructor);
			il.Emit(OpCodes.Ret);
			return method.CreateDelegate<Func<nint, T>>();
		}

		internal static readonly Func<nint, T> Create = Bind();
	}

	/// <summary>
	/// Converts a scoped native reference return into an Il2CppInterop
	/// wrapper, keeping the native object rooted inside this call.
	/// Ownership remains with the native runtime.
	/// </summary>
	internal static T WrapReturned<T>(nint pointer)
		where T : Il2CppObjectBase
	{
		if (pointer == nint.Zero)
		{
			return null;
		}

		// The object is rooted before the pool lookup so it cannot be collected during the lookup.
		// The handle is always freed, so the returned wrapper does not depend on this root.
		nint handle = IL2CPP.il2cpp_gchandle_new(pointer, true);
		if (handle == nint.Zero)
		{
			throw new InvalidOperationException(
				"The returned native reference could not be rooted.");
		}
		try
		{
			return Il2CppObjectPool.Get<T>(IL2CPP.il2cpp_gchandle_get_target(handle));
		}
		finally
		{
			IL2CPP.il2cpp_gchandle_free(handle);
		}
	}
	/// <summary>
	/// Compares the runtime native object identity of two Il2CppInterop wrappers.
	/// Both sides are kept rooted through the comparison.
	/// </summary>
	public static bool AreEqual(Il2CppObjectBase left, Il2CppObjectBase right)
	{
		// Only native pointers are compared. Two distinct wrappers over the same native object are
		// therefore equal.
		try
		{
			return IL2CPP.Il2CppObjectBaseToPtr(left)
				== IL2CPP.Il2CppObjectBaseToPtr(right);
		}
		finally
		{
			GC.KeepAlive(left);
			GC.KeepAlive(right);
		}
	}
}
