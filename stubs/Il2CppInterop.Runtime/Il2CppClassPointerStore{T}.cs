// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.Il2CppClassPointerStore<T>): only the members Dortelio calls.
namespace Il2CppInterop.Runtime;

/// <summary>The native class of T; generated and injected types set it, zero means none is known.</summary>
public static partial class Il2CppClassPointerStore<T>
{
    public static IntPtr NativeClassPtr;
}
