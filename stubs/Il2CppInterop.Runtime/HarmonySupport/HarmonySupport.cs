// Stand-in for Il2CppInterop.HarmonySupport (Il2CppInterop.HarmonySupport.HarmonySupport): only the members Dortelio calls.
using Il2CppInterop.Runtime.Startup;

namespace Il2CppInterop.HarmonySupport;

public static partial class HarmonySupport
{
    /// <summary>Lets Harmony patch interop methods; the stand-in's methods are managed, so Harmony patches them as is.</summary>
    public static Il2CppInteropRuntime AddHarmonySupport(this Il2CppInteropRuntime runtime)
    {
        runtime.HarmonySupport = true;
        return runtime;
    }
}
