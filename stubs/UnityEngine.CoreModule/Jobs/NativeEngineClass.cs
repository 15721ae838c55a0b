// Stand-in for the generated engine wrappers' class lookup: an engine value type's static constructor fills its class pointer store by name from the game's runtime.
using Il2CppInterop.Runtime;

namespace UnityEngine;

internal static class NativeEngineClass
{
    /// <summary>
    /// T's class in the runtime's assembly file (a nested T's within its enclosing class), as T's static
    /// constructor; none where the runtime is not loaded.
    /// </summary>
    internal static void Register<T>(string assembly)
    {
        try
        {
            Il2CppClassPointerStore<T>.NativeClassPtr = typeof(T).DeclaringType is { } enclosing
                ? IL2CPP.GetIl2CppNestedType(Il2CppClassPointerStore.GetNativeClassPointer(enclosing), typeof(T).Name)
                : IL2CPP.GetIl2CppClass(assembly, typeof(T).Namespace ?? "", typeof(T).Name);
        }
        catch (DllNotFoundException)
        {
        }
    }
}
