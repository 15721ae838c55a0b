// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<T>): only the members Dortelio calls.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public partial class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
{
    /// <summary>A wrapper over the runtime array at the pointer (not public, so an int size binds to the size constructor).</summary>
    internal Il2CppStructArray(IntPtr pointer) : base(pointer)
    {
    }

    public Il2CppStructArray(long size) : base(size)
    {
    }

    public Il2CppStructArray(T[] arr) : base(arr)
    {
    }

    public static implicit operator Il2CppStructArray<T>?(T[]? arr) => arr == null ? null : new Il2CppStructArray<T>(arr);
}
