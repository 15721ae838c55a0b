// Stand-in for Il2CppInterop.Runtime fork (Il2CppInterop.Runtime.Injection.NativeJobCallbackKind): only the members Dortelio calls.
namespace Il2CppInterop.Runtime.Injection;

/// <summary>What a job callback is run for: a plain job or an animation job.</summary>
public enum NativeJobCallbackKind
{
    Generic,
    Animation
}
