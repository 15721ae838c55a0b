// Stand-in for Il2CppInterop.Runtime fork (Il2CppInterop.Runtime.Injection.NativeParticleTriggerCalls): only the members Dortelio calls.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>Trigger particles live in the engine's particle system; the stand-in runtime has none.</summary>
public static partial class NativeParticleTriggerCalls
{
    public static int Get<TParticle, TComponent>(Il2CppObjectBase system, int type, Il2CppObjectBase particles,
        ref Il2CppReferenceArray<TComponent> colliders, ref Il2CppStructArray<int> colliderIndices, ref Il2CppStructArray<int> particleStartIndices,
        Func<Il2CppObjectBase, Exception> exceptionFactory) where TParticle : unmanaged where TComponent : Il2CppObjectBase =>
        throw new NotSupportedException("Reading trigger particles needs the engine's particle system.");
}
