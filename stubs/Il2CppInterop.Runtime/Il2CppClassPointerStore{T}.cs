// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.Il2CppClassPointerStore<T>): only the members Dortelio calls.
using System.Runtime.CompilerServices;

namespace Il2CppInterop.Runtime;

/// <summary>The native class of T; generated and injected types set it, zero means none is known.</summary>
public static partial class Il2CppClassPointerStore<T>
{
    public static IntPtr NativeClassPtr;

    /// <summary>A generated type sets its class in its own static constructor, so the first read runs that.</summary>
    static Il2CppClassPointerStore() => RuntimeHelpers.RunClassConstructor(typeof(T).TypeHandle);
}
