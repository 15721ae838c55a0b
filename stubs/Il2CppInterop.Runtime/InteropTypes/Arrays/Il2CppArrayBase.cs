// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase): only the members Dortelio calls.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

/// <summary>Base of the array wrappers: an array object with a length.</summary>
public abstract partial class Il2CppArrayBase : Il2CppObjectBase
{
    /// <summary>A new array owned by managed code.</summary>
    protected Il2CppArrayBase()
    {
    }

    public abstract int Length { get; }
}
