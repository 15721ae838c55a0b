// Stand-in for what a generated Assembly-CSharp wrapper does for its native class: the static constructor's class lookup by name and the constructor's il2cpp_object_new.
using Il2CppInterop.Runtime;

/// <summary>
/// The game's event classes that live in the IL2CPP runtime: the class pointer store is filled by name
/// from the loaded runtime, and a new event is a native object of that class. Where no runtime is
/// loaded (the DllImport finds no GameAssembly) the class stays unknown and an event has no object.
/// </summary>
internal static class NativeGameClass
{
    /// <summary>Fills T's class pointer store from the runtime's Assembly-CSharp.dll, as T's static constructor.</summary>
    internal static void Register<T>()
    {
        try
        {
            Il2CppClassPointerStore<T>.NativeClassPtr = IL2CPP.GetIl2CppClass("Assembly-CSharp.dll", typeof(T).Namespace ?? "", typeof(T).Name);
        }
        catch (System.DllNotFoundException)
        {
        }
    }

    /// <summary>A new native object of T's class, or zero while the class is unknown.</summary>
    internal static System.IntPtr New<T>() =>
        Il2CppClassPointerStore<T>.NativeClassPtr is var klass && klass != System.IntPtr.Zero ? IL2CPP.il2cpp_object_new(klass) : System.IntPtr.Zero;
}
