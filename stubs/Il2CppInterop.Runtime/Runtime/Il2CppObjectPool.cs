// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.Runtime.Il2CppObjectPool): only the members Dortelio calls.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.Runtime;

public static partial class Il2CppObjectPool
{
    /// <summary>The wrapper already made for a pointer, else a new T over it; null for zero.</summary>
    public static T? Get<T>(IntPtr ptr) => IL2CPP.PointerToValueGeneric<T>(ptr, false, false);
}
