// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase): only the members Dortelio calls.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes;

/// <summary>
/// Managed wrapper over an object pointer. In the stand-in runtime an object made in managed code gets a
/// pointer of its own (a weak GC handle), so a wrapper built later from that pointer finds the object again
/// and Cast/TryCast answer by the object's real type; a native object casts to a wrapper whose class the runtime
/// says it is or derives from.
/// </summary>
public partial class Il2CppObjectBase
{
    private static readonly ConcurrentDictionary<IntPtr, GCHandle> Objects = new();

    private IntPtr _pointer;

    public Il2CppObjectBase(IntPtr pointer)
    {
        _pointer = pointer;
    }

    /// <summary>A new object owned by managed code: it gets its own pointer.</summary>
    protected Il2CppObjectBase()
    {
        AttachNewPointer();
    }

    public IntPtr Pointer => _pointer;

    /// <summary>The native class of the object.</summary>
    public IntPtr ObjectClass => IL2CPP.il2cpp_object_get_class(Pointer);

    public bool WasCollected => _pointer == IntPtr.Zero || (Objects.TryGetValue(_pointer, out var handle) && handle.Target == null);

    /// <summary>The object a pointer was handed out for, or null when the pointer is not known.</summary>
    public static Il2CppObjectBase? FromPointer(IntPtr pointer) =>
        pointer != IntPtr.Zero && Objects.TryGetValue(pointer, out var handle) ? handle.Target as Il2CppObjectBase : null;

    /// <summary>Marks the object as gone: its pointer no longer resolves and WasCollected turns true.</summary>
    public void Collect()
    {
        if (_pointer != IntPtr.Zero && Objects.TryRemove(_pointer, out var handle))
            handle.Free();
        _pointer = IntPtr.Zero;
    }

    /// <summary>Gives the object a pointer of its own, as for an object made in managed code.</summary>
    internal void AttachNewPointer()
    {
        var handle = GCHandle.Alloc(this, GCHandleType.Weak);
        _pointer = GCHandle.ToIntPtr(handle);
        Objects[_pointer] = handle;
    }

    public T Cast<T>() where T : Il2CppObjectBase =>
        TryCast<T>() ?? throw new InvalidCastException(
            $"Can't cast object of type {(FromPointer(_pointer) ?? this).GetType().Name} to type {typeof(T).Name}");

    public T? TryCast<T>() where T : Il2CppObjectBase
    {
        if (this is T self)
            return self;
        if (_pointer == IntPtr.Zero || Objects.ContainsKey(_pointer))
            return FromPointer(_pointer) as T;
        // A native object: a new T over it where the runtime says its class is T's class or derives from it.
        var klass = Il2CppClassPointerStore<T>.NativeClassPtr;
        return klass != IntPtr.Zero && IL2CPP.il2cpp_class_is_assignable_from(klass, ObjectClass)
            ? (T)Activator.CreateInstance(typeof(T), _pointer)!
            : null;
    }
}
