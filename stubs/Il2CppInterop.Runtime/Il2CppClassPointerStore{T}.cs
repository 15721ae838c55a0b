// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.Il2CppClassPointerStore<T>): only the members Dortelio calls.
using System.Runtime.CompilerServices;

namespace Il2CppInterop.Runtime;

/// <summary>The native class of T; generated and injected types set it, zero means none is known.</summary>
public static partial class Il2CppClassPointerStore<T>
{
    public static IntPtr NativeClassPtr;

    /// <summary>
    /// A generated type sets its class in its own static constructor, so the first read runs that. The CLR's
    /// primitives and string, and the Il2CppSystem wrappers of mscorlib, take the runtime's mscorlib class of
    /// their name (none where the runtime is not loaded).
    /// </summary>
    static Il2CppClassPointerStore()
    {
        RuntimeHelpers.RunClassConstructor(typeof(T).TypeHandle);
        if (NativeClassPtr != IntPtr.Zero || !(typeof(T).IsPrimitive || typeof(T) == typeof(string) || typeof(T).Namespace == "Il2CppSystem"))
            return;
        try
        {
            NativeClassPtr = IL2CPP.GetIl2CppClass("mscorlib.dll", "System", typeof(T).Name);
        }
        catch (DllNotFoundException)
        {
        }
    }
}
