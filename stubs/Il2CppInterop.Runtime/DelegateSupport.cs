// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.DelegateSupport): only the members Dortelio calls.
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime;

public static partial class DelegateSupport
{
    /// <summary>
    /// An engine delegate of type TIl2Cpp that calls the managed delegate. The engine delegate types live
    /// in the engine's corlib (Il2CppSystem.Delegate and its subtypes), so the wrap is found there by name.
    /// </summary>
    public static TIl2Cpp? ConvertDelegate<TIl2Cpp>(Delegate? @delegate) where TIl2Cpp : Il2CppObjectBase
    {
        if (@delegate == null)
            return null;
        var root = typeof(TIl2Cpp);
        while (root != null && root.FullName != "Il2CppSystem.Delegate")
            root = root.BaseType;
        var wrap = root?.GetMethod("Wrap", BindingFlags.Public | BindingFlags.Static, [typeof(Delegate)])
                   ?? throw new ArgumentException(typeof(TIl2Cpp).FullName + " is not an engine delegate type.");
        return (TIl2Cpp?)wrap.MakeGenericMethod(typeof(TIl2Cpp)).Invoke(null, [@delegate]);
    }
}
