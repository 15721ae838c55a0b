// Stand-in for Il2Cppmscorlib (Il2CppSystem.Object): the root of the game's wrapped objects.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem;

public partial class Object : Il2CppObjectBase
{
    public Object(IntPtr pointer) : base(pointer)
    {
    }

    public Object()
    {
    }

    private object? _boxed;

    /// <summary>A boxed value: an object that carries a value of a value type.</summary>
    public static Object Box(object value) => new() { _boxed = value };

    public T Unbox<T>() where T : unmanaged =>
        _boxed is T value ? value : throw new InvalidCastException($"The object does not hold a {typeof(T).Name}.");

    /// <summary>The wrapped object's runtime type, one Il2CppSystem.Type per managed type.</summary>
    public Type GetIl2CppType() => Type.From(GetType());
}
