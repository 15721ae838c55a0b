// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<T>): only the members Dortelio calls.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public partial class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
{
    /// <summary>A wrapper over the runtime array at the pointer (not public, so an int size binds to the size constructor).</summary>
    internal Il2CppReferenceArray(IntPtr pointer) : base(pointer)
    {
    }

    public Il2CppReferenceArray(long size) : base(size)
    {
    }

    public Il2CppReferenceArray(T[] arr) : base(arr)
    {
    }

    public static implicit operator Il2CppReferenceArray<T>?(T[]? arr) => arr == null ? null : new Il2CppReferenceArray<T>(arr);
}
