/*
 * Turns InteropReferenceLocation descriptions into raw native addresses on x64. A location can
 * describe a static field, an instance field, an array element, or a field nested in a value-typed
 * container. Each object owner is pinned with a GC handle kept in a fixed-capacity array until
 * Dispose. ResolveAddress handles value-type slots and checks field flags, exact element class,
 * offsets and array layout. ReferenceAddress handles object-reference slots and also requires
 * pointer alignment. Nested locations recurse through their parents, so only the outermost object
 * owner is pinned. The returned interior pointers are valid only while the scope lives.
 */
using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;

namespace Dortelio.Preloader;

/// <summary>
/// Scoped GC roots for native value owners. Only the x64 layout is
/// supported; slots without a positive native size are rejected.
/// </summary>
public sealed class InteropNativeReferenceScope : IDisposable
{
	/// <summary>
	/// These bits are checked against il2cpp_field_get_flags. A writable request rejects all three,
	/// while a read accepts readonly fields and rejects only static and literal ones.
	/// </summary>
	private const int FieldAttributeStatic = 0x0010;
	private const int FieldAttributeInitOnly = 0x0020;
	private const int FieldAttributeLiteral = 0x0040;

	/// <summary>
	/// Pin fills this array from index zero, and count is the number of live handles. Dispose frees
	/// exactly the entries below count.
	/// </summary>
	private readonly nint[] handles;
	private int count;
	private bool disposed;

	/// <summary>
	/// Pins is the most pins this scope may take. Every object owner reached while resolving,
	/// including the end of a parent chain, uses one entry; one location takes one.
	/// </summary>
	public InteropNativeReferenceScope(int pins = 1)
	{
		// With a pins value of zero, every Pin call throws on capacity. A negative value throws
		// when the array is created.
		handles = new nint[pins];
	}
	/// <summary>
	/// These exports are bound directly from GameAssembly to supply the header sizes and
	/// static-field storage used in the offset arithmetic below.
	/// </summary>
	[DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)]
	private static extern uint il2cpp_array_object_header_size();
	[DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)]
	private static extern uint il2cpp_object_header_size();
	[DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)]
	private static extern uint il2cpp_class_get_data_size(
		nint nativeClass);
	[DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)]
	private static extern nint il2cpp_class_get_static_field_data(
		nint nativeClass);

	/// <summary>
	/// A constructor receiver follows the same rule as any value receiver: it is a writable slot of
	/// the method's declaring class.
	/// </summary>
	public nint ConstructorReceiver(
		InteropReferenceLocation location, nint method)
	{ return ValueReceiver(location, method); }

	public nint ConstructorArgument(
		InteropReferenceLocation location, nint method, int index)
	{ return ValueArgument(location, method, index); }

	/// <summary>
	/// The slot's class is the method's declaring class, so an instance method on a struct gets
	/// that struct's storage address. Embedded references are allowed because StorageAddress passes
	/// allowReferences.
	/// </summary>
	public nint ValueReceiver(
		InteropReferenceLocation location, nint method)
	{
		ObjectDisposedException.ThrowIf(disposed, this);
		if (method == nint.Zero)
		{
			throw new MissingMethodException(
				"The native value method is unavailable.");
		}
		return StorageAddress(location,
			IL2CPP.il2cpp_method_get_class(method), writable: true);
	}

	public nint ValueArgument(
		InteropReferenceLocation location, nint method, int index)
	{
		ObjectDisposedException.ThrowIf(disposed, this);
		return StorageAddress(
			location, ReferenceParameterClass(method, index),
			writable: true);
	}

	/// <summary>
	/// For a byref parameter of reference type, this returns the address of the object-reference
	/// slot. For a byref parameter of value type, it returns the value storage, which may contain
	/// references.
	/// </summary>
	public nint MethodArgument(
		InteropReferenceLocation location, nint method, int index)
	{
		ObjectDisposedException.ThrowIf(disposed, this);
		nint element = ReferenceParameterClass(method, index);
		if (!IL2CPP.il2cpp_class_is_valuetype(element))
		{
			return ReferenceAddress(location, element);
		}
		return StorageAddress(
			location, element, writable: true);
	}

	/// <summary>
	/// The index is compared as a long, so a negative index or one at or past the parameter count
	/// throws before the uint cast. The parameter must be byref, and the class returned is the
	/// element type behind that byref.
	/// </summary>
	private static nint ReferenceParameterClass(nint method, int index)
	{
		if (method == nint.Zero || index < 0
			|| index >= (long)IL2CPP.il2cpp_method_get_param_count(method))
		{
			throw new MissingMethodException(
				"The native value method parameter is unavailable.");
		}
		nint parameter = IL2CPP.il2cpp_method_get_param(
			method, (uint)index);
		if (parameter == nint.Zero || !IL2CPP.il2cpp_type_is_byref(parameter))
		{
			throw new NotSupportedException(
				"A native value location must correspond to a byref parameter.");
		}
		nint elementClass = IL2CPP.il2cpp_class_from_type(parameter);
		if (elementClass == nint.Zero)
		{
			throw new MissingMethodException(
				"The native byref parameter has no resolved class.");
		}
		return elementClass;
	}

	/// <summary>
	/// Pins a wrapper's native object for this scope's lifetime and returns
	/// the object pointer read back from the pinning handle.
	/// </summary>
	internal nint Pin(Il2CppObjectBase owner)
	{
		ObjectDisposedException.ThrowIf(disposed, this);
		if (owner is null)
		{
			throw new NullReferenceException();
		}
		// Capacity is checked before a handle is created, so exceeding it leaves no handle
		// unrecorded.
		if (count == handles.Length)
		{
			throw new InvalidOperationException("Native pin capacity was exceeded.");
		}

		// The pinned handle keeps the object from moving, so interior pointers computed from its
		// address stay valid until Dispose frees the handle.
		nint handle = IL2CPP.il2cpp_gchandle_new(owner.Pointer, pinned: true);
		if (handle == nint.Zero)
		{
			throw new InvalidOperationException("The native owner could not be pinned.");
		}
		// The handle is recorded before the target check, so Dispose still frees it even if the
		// null-target check below throws.
		handles[count++] = handle;
		nint pointer = IL2CPP.il2cpp_gchandle_get_target(handle);
		GC.KeepAlive(owner);
		if (pointer == nint.Zero)
		{
			throw new InvalidOperationException(
				"The pinned native owner is unavailable.");
		}
		return pointer;
	}

	/// <summary>
	/// Address and WritableAddress request writable access, and ReadAddress accepts readonly
	/// fields. All three reject value types with embedded references, which StorageAddress allows.
	/// </summary>
	internal nint Address(InteropReferenceLocation location, nint elementClass)
	{
		return WritableAddress(location, elementClass);
	}

	internal nint ReadAddress(InteropReferenceLocation location, nint elementClass)
	{
		return ResolveAddress(location, elementClass, writable: false);
	}

	internal nint WritableAddress(InteropReferenceLocation location, nint elementClass)
	{
		return ResolveAddress(location, elementClass, writable: true);
	}

	internal nint StorageAddress(
		InteropReferenceLocation location, nint elementClass, bool writable)
	{
		return ResolveAddress(location, elementClass, writable, true);
	}

	/// <summary>
	/// Resolves a pointer-width object-reference field or vector element.
	/// The native slot identity is the scope of the rooted holder or array:
	/// callers must not retain the returned interior pointer after disposal.
	/// </summary>
	internal nint ReferenceAddress(
		InteropReferenceLocation location,
		nint elementClass,
		bool writable = true)
	{
		ObjectDisposedException.ThrowIf(disposed, this);
		ArgumentNullException.ThrowIfNull(location);
		if (writable && location.IsReadOnly)
		{
			throw new NotSupportedException(
				"A readonly native reference cannot be written or passed to an atomic operation.");
		}
		if (IntPtr.Size != 8 || elementClass == nint.Zero
			|| IL2CPP.il2cpp_class_is_valuetype(elementClass))
		{
			throw new NotSupportedException(
				"A native reference slot requires x64 reference identity.");
		}

		// A static field needs no pin, because its slot is located through the declaring class's
		// static data.
		if (IsStaticField(location))
		{
			return AlignedReference(StaticAddress(
			location, elementClass, IntPtr.Size, writable));
		}

		// An array owner with no parent, field or rank denotes a vector element at location.Index.
		if (location.Parent is null && location.RectangularRank == 0
			&& location.FieldOwner is null
			&& location.FieldPointerName is null
			&& location.Owner is Il2CppArrayBase vector)
		{
			return ReferenceArrayAddress(
				vector, location.Index, elementClass, location.IsReadOnly);
		}

		if (location.FieldOwner is null || location.FieldPointerName is null
			|| location.RectangularRank != 0)
		{
			throw new NotSupportedException(
				"A native reference requires a rooted instance field or vector element.");
		}
		nint field = InteropNativeReferenceCall.ReadMetadataPointer(
			location.FieldOwner, location.FieldPointerName);
		// The field's type class must equal elementClass exactly, so a field typed as a base class
		// of the requested class is rejected.
		if ((IL2CPP.il2cpp_field_get_flags(field)
				& (writable
					? FieldAttributeStatic
						| FieldAttributeInitOnly
						| FieldAttributeLiteral
					: FieldAttributeStatic
						| FieldAttributeLiteral))
				!= 0
			|| IL2CPP.il2cpp_class_from_type(
				IL2CPP.il2cpp_field_get_type(field)) != elementClass)
		{
			throw new NotSupportedException(
				"The field must have the exact native reference type and requested access.");
		}

		if (location.Parent is not null)
		{
			return AlignedReference(NestedFieldAddress(
				location, field, IntPtr.Size, writable));
		}

		if (location.Owner is not Il2CppObjectBase owner)
		{
			throw new NotSupportedException(
				"The instance reference field has no pinnable native owner.");
		}
		// The owner is pinned before its class is read. The field may be declared on a base class
		// of the runtime class, which il2cpp_class_is_assignable_from accepts.
		nint ownerPointer = Pin(owner);
		nint ownerClass = IL2CPP.il2cpp_object_get_class(ownerPointer);
		if (!IL2CPP.il2cpp_class_is_assignable_from(
			IL2CPP.il2cpp_field_get_parent(field), ownerClass))
		{
			throw new InvalidCastException(
				"The reference field does not belong to the pinned native owner.");
		}
		// The offset counts the object header, so the slot must start at or after the header and
		// end within the instance size. For example, with a 16-byte header and a 32-byte instance,
		// offset 24 passes and offset 28 fails because 28 + 8 > 32.
		uint offset = IL2CPP.il2cpp_field_get_offset(field);
		if (offset < il2cpp_object_header_size()
			|| offset > int.MaxValue
			|| (long)offset + IntPtr.Size
				> IL2CPP.il2cpp_class_instance_size(ownerClass))
		{
			throw new NotSupportedException(
				"The reference field lies outside its native owner.");
		}
		return AlignedReference(new nint(checked(
			ownerPointer.ToInt64() + (long)offset)));
	}

	private static nint AlignedReference(nint address)
	{
		// Pointer size is a power of two, so masking with size minus one tests 8-byte alignment.
		// For example, 0x1008 passes and 0x100C fails.
		if ((address.ToInt64() & (IntPtr.Size - 1)) != 0)
		{
			throw new NotSupportedException(
				"The native reference field is not pointer-aligned.");
		}
		return address;
	}

	internal nint ReferenceArrayAddress(
		Il2CppArrayBase owner,
		int index,
		nint elementClass,
		bool readOnly)
	{
		ObjectDisposedException.ThrowIf(disposed, this);
		if (IntPtr.Size != 8)
		{
			throw new PlatformNotSupportedException(
				"Scoped native array references require the verified x64 layout.");
		}
		nint pointer = Pin(owner);
		InteropNativeReferenceArray.ValidateLocation(
			pointer, index, elementClass, readOnly);
		// Element i lies i × 8 bytes past the array header, and ValidateLocation has already
		// checked the index and element class. Checked arithmetic turns an address overflow into
		// OverflowException.
		long address = checked(pointer.ToInt64()
			+ (long)il2cpp_array_object_header_size()
			+ ((long)index * IntPtr.Size));
		if ((address & (IntPtr.Size - 1)) != 0)
		{
			throw new NotSupportedException(
				"The native array reference is not pointer-aligned.");
		}
		return new nint(address);
	}

	private nint ResolveAddress(
		InteropReferenceLocation location,
		nint elementClass,
		bool writable,
		bool allowReferences = false)
	{
		ObjectDisposedException.ThrowIf(disposed, this);
		ArgumentNullException.ThrowIfNull(location);
		if (writable && location.IsReadOnly)
		{
			throw new NotSupportedException(
				"A readonly native location cannot be used for a write or native call.");
		}
		if (IntPtr.Size != 8)
		{
			throw new PlatformNotSupportedException(
				"Scoped native references require the verified x64 runtime contract.");
		}
		// Only value-type slots are handled here. allowReferences lets receivers, arguments and
		// nested containers hold embedded references, while plain reads and writes must be
		// reference-free.
		if (elementClass == nint.Zero
			|| !IL2CPP.il2cpp_class_is_valuetype(elementClass)
			|| (!allowReferences
				&& IL2CPP.il2cpp_class_has_references(elementClass)))
		{
			throw new NotSupportedException(
				"Scoped calls currently require native value slots without embedded references.");
		}

		uint alignment = 0;
		// The unboxed value size serves both as the bounds length for fields and as the stride for
		// array elements.
		int elementSize = IL2CPP.il2cpp_class_value_size(
			elementClass, ref alignment);
		if (elementSize <= 0)
		{
			throw new NotSupportedException(
				"The native value slot has no verified size.");
		}

		if (IsStaticField(location))
		{
			return StaticAddress(
			location, elementClass, elementSize, writable);
		}

		// A parent means this field lives inside a value-typed container, which NestedFieldAddress
		// resolves recursively.
		if (location.Parent is not null)
		{
			nint nestedField =
				InteropNativeReferenceCall.ReadMetadataPointer(
					location.FieldOwner, location.FieldPointerName);
			if ((IL2CPP.il2cpp_field_get_flags(nestedField)
					& (writable
						? FieldAttributeStatic
							| FieldAttributeInitOnly
							| FieldAttributeLiteral
						: FieldAttributeStatic
							| FieldAttributeLiteral))
					!= 0
				|| IL2CPP.il2cpp_class_from_type(
					IL2CPP.il2cpp_field_get_type(nestedField)) != elementClass)
			{
				throw new NotSupportedException(
					"A nested reference requires an exact instance value field with the requested access.");
			}
			return NestedFieldAddress(
				location, nestedField, elementSize, writable);
		}

		if (location.Owner is not Il2CppObjectBase owner)
		{
			throw new NotSupportedException(
				"The native location has no pinnable owner; static and external references are not supported.");
		}

		nint pointer = Pin(owner);
		nint classPointer = IL2CPP.il2cpp_object_get_class(pointer);
		if (location.FieldPointerName is null)
		{
			// A RectangularRank of zero means a single-dimension vector addressed by Index. A rank
			// of 1 to 32 means a multi-dimensional array addressed by LinearIndex. The class's
			// rank, type kind, element class and element size must all match.
			bool rectangular = location.RectangularRank != 0;
			if ((!rectangular && owner is not Il2CppArrayBase)
				|| (rectangular
					&& (location.RectangularRank < 1
						|| location.RectangularRank > 32))
				|| IL2CPP.il2cpp_class_get_rank(classPointer)
					!= (rectangular ? location.RectangularRank : 1)
				|| IL2CPP.il2cpp_type_get_type(
					IL2CPP.il2cpp_class_get_type(classPointer))
					!= (rectangular
						? (int)Il2CppTypeEnum.IL2CPP_TYPE_ARRAY
						: (int)Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY)
				|| IL2CPP.il2cpp_class_get_element_class(
					classPointer) != elementClass
				|| IL2CPP.il2cpp_array_element_size(
					classPointer) != elementSize)
			{
				throw new NotSupportedException(
					"The native array element identity or layout differs from the reference.");
			}
			// Once negatives are excluded, the unsigned comparison rejects any index at or beyond
			// the total length. For example, with a length of 4 and an elementSize of 12, index 3
			// lies at the header plus 36 bytes.
			long logicalIndex = rectangular ? location.LinearIndex : location.Index;
			if (logicalIndex < 0
				|| (ulong)logicalIndex >= IL2CPP.il2cpp_array_length(pointer))
			{
				throw new IndexOutOfRangeException();
			}
			long byteOffset = checked((long)il2cpp_array_object_header_size()
				+ (logicalIndex * elementSize));
			return new nint(checked(pointer.ToInt64() + byteOffset));
		}

		nint field = InteropNativeReferenceCall.ReadMetadataPointer(
			location.FieldOwner, location.FieldPointerName);
		if ((IL2CPP.il2cpp_field_get_flags(field)
				& (writable
					? FieldAttributeStatic
						| FieldAttributeInitOnly
						| FieldAttributeLiteral
					: FieldAttributeStatic
						| FieldAttributeLiteral))
				!= 0
			|| IL2CPP.il2cpp_class_from_type(
				IL2CPP.il2cpp_field_get_type(field)) != elementClass
			|| !IL2CPP.il2cpp_class_is_assignable_from(
				IL2CPP.il2cpp_field_get_parent(field), classPointer))
		{
			throw new NotSupportedException(
				"The field is not an exact instance value slot with the requested access.");
		}

		// The header-inclusive offset rule here is the same as for reference fields, but the slot
		// extends by elementSize instead of by pointer size.
		uint offset = IL2CPP.il2cpp_field_get_offset(field);
		if (offset < il2cpp_object_header_size() || offset > int.MaxValue
			|| (long)offset + elementSize
				> IL2CPP.il2cpp_class_instance_size(classPointer))
		{
			throw new NotSupportedException(
				"The field lies outside its pinned native owner.");
		}
		return new nint(checked(pointer.ToInt64() + (long)offset));
	}

	private nint NestedFieldAddress(
		InteropReferenceLocation location,
		nint field,
		int size,
		bool writable)
	{
		// Offsets within a value type are treated as including the object header, so the header
		// size is subtracted when adding to the container's unboxed address. For example, offset
		// 24 with a 16-byte header lands 8 bytes into the container.
		nint containerClass = IL2CPP.il2cpp_field_get_parent(field);
		if (!IL2CPP.il2cpp_class_is_valuetype(containerClass))
		{
			throw new NotSupportedException(
				"A nested field must belong to its containing native value type.");
		}
		uint containerAlignment = 0;
		int containerSize = IL2CPP.il2cpp_class_value_size(
			containerClass, ref containerAlignment);
		uint offset = IL2CPP.il2cpp_field_get_offset(field);
		uint headerSize = il2cpp_object_header_size();
		if (offset < headerSize || offset > int.MaxValue || containerSize <= 0
			|| (long)(offset - headerSize) + size > containerSize)
		{
			throw new NotSupportedException(
				"The nested field lies outside its containing native value.");
		}

		// The parent is resolved with references allowed, so a chain ends at a static field, an
		// array element or an instance field, and only that final owner takes a pin.
		nint containerAddress = ResolveAddress(
			location.Parent, containerClass, writable, true);
		return new nint(checked(containerAddress.ToInt64()
			+ (long)offset - (long)headerSize));
	}

	/// <summary>
	/// The scope is marked disposed first, so a repeated call returns at once. Handles are freed
	/// newest first and each slot is cleared. A failure on one handle does not stop the rest, and
	/// collected failures are reported once at the end.
	/// </summary>
	public void Dispose()
	{
		if (disposed)
		{
			return;
		}
		disposed = true;
		Exception? failure = null;
		while (count != 0)
		{
			nint handle = handles[--count];
			handles[count] = nint.Zero;
			try
			{
				IL2CPP.il2cpp_gchandle_free(handle);
			}
			catch (Exception cleanupFailure)
			{
				InteropExceptionSupport.CollectNativeCleanupFailure(
					cleanupFailure, ref failure);
			}
		}
		if (failure is not null)
		{
			InteropExceptionSupport.FinishNativeCleanup(
				null, failure, nameof(InteropNativeReferenceScope));
		}
	}

	/// <summary>
	/// A location with field metadata but no owner, parent, index or rank is treated as a static
	/// field.
	/// </summary>
	private static bool IsStaticField(InteropReferenceLocation location)
	{
		return (location.Owner is null && location.Parent is null
			&& location.Index == 0 && location.RectangularRank == 0
			&& location.FieldOwner is not null
			&& location.FieldPointerName is not null);
	}

	private static nint StaticAddress(
		InteropReferenceLocation location,
		nint elementClass,
		int size,
		bool writable)
	{
		nint field = InteropNativeReferenceCall.ReadMetadataPointer(
			location.FieldOwner, location.FieldPointerName);
		int flags = IL2CPP.il2cpp_field_get_flags(field);
		if ((flags & (FieldAttributeStatic
					| FieldAttributeLiteral))
				!= FieldAttributeStatic
			|| (writable && (flags & FieldAttributeInitOnly) != 0)
			|| IL2CPP.il2cpp_class_from_type(
				IL2CPP.il2cpp_field_get_type(field)) != elementClass)
		{
			throw new NotSupportedException(
				"The static field must have the exact native type and requested access.");
		}
		nint declaringClass = IL2CPP.il2cpp_field_get_parent(field);
		if (declaringClass == nint.Zero)
		{
			throw new MissingFieldException(
				"The native static field has no declaring class.");
		}
		// Class initialization is triggered before the static storage is located and bounded.
		IL2CPP.il2cpp_runtime_class_init(declaringClass);
		uint offset = IL2CPP.il2cpp_field_get_offset(field);
		// Static offsets are relative to the class's static data block, so the offset plus the
		// slot size must fit within its data size.
		uint dataSize = il2cpp_class_get_data_size(declaringClass);
		if (size <= 0 || offset < 0 || offset > int.MaxValue
			|| (ulong)offset + (uint)size > dataSize)
		{
			throw new NotSupportedException(
				"The field is outside ordinary native static storage.");
		}
		nint data = il2cpp_class_get_static_field_data(declaringClass);
		if (data == nint.Zero)
		{
			throw new MissingFieldException(
				"The native static storage is unavailable.");
		}
		return new nint(checked(data.ToInt64() + (long)offset));
	}
}
