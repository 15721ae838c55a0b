// Stand-in for Il2CppInterop.Runtime fork (Il2CppInterop.Runtime.Injection.NativeVfxSpawnerState): only the members Dortelio calls.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.Injection;

public static partial class NativeVfxSpawnerState
{
    /// <summary>Gives a spawner state made in managed code its native object.</summary>
    public static void InitializeOwned(Il2CppObjectBase value, Func<Il2CppObjectBase, Exception> exceptionFactory) =>
        NativeOwnedObjects.Initialize(value, "UnityEngine.VFX.VFXSpawnerState::Internal_Create");
}
