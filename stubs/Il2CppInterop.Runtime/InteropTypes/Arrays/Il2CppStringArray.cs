// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStringArray): only the members Dortelio calls.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public partial class Il2CppStringArray : Il2CppArrayBase<string?>
{
    /// <summary>A wrapper over the runtime array at the pointer (not public, so an int size binds to the size constructor).</summary>
    internal Il2CppStringArray(IntPtr pointer) : base(pointer)
    {
    }

    public Il2CppStringArray(long size) : base(size)
    {
    }

    public Il2CppStringArray(string?[] arr) : base(arr)
    {
    }

    public static implicit operator Il2CppStringArray?(string?[]? arr) => arr == null ? null : new Il2CppStringArray(arr);
}
