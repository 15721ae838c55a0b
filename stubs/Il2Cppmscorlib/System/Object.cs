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

    /// <summary>The wrapped object's runtime type, one Il2CppSystem.Type per managed type.</summary>
    public Type GetIl2CppType() => Type.From(GetType());
}
