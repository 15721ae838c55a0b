// Stand-in for Il2CppInterop.Runtime fork (Il2CppInterop.Runtime.Injection.NativeShaderWarmupCalls): only the members Dortelio calls.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>Shader warmup runs inside the engine's renderer; the stand-in runtime has none.</summary>
public static partial class NativeShaderWarmupCalls
{
    public static void Warmup<TVertex>(Il2CppObjectBase shader, Il2CppStructArray<TVertex> vertices,
        Func<Il2CppObjectBase, Exception> exceptionFactory) where TVertex : unmanaged =>
        throw new NotSupportedException("Shader warmup needs the engine's renderer.");

    public static void WarmupFromCollection<TVertex>(Il2CppObjectBase collection, Il2CppObjectBase shader, Il2CppStructArray<TVertex> vertices,
        Func<Il2CppObjectBase, Exception> exceptionFactory) where TVertex : unmanaged =>
        throw new NotSupportedException("Shader warmup needs the engine's renderer.");
}
