// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase): only the members Dortelio calls.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

/// <summary>Base of the array wrappers: an array object with a length.</summary>
public abstract partial class Il2CppArrayBase : Il2CppObjectBase
{
    /// <summary>An array object at the pointer (zero for one the subclass gives a pointer of its own).</summary>
    private protected Il2CppArrayBase(IntPtr pointer) : base(pointer)
    {
    }

    public abstract int Length { get; }
}
