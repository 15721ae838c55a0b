// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.Il2CppClassPointerStore): only the members Dortelio calls.
using System.Reflection;

namespace Il2CppInterop.Runtime;

public static partial class Il2CppClassPointerStore
{
    /// <summary>The stored native class of a type (<see cref="Il2CppClassPointerStore{T}.NativeClassPtr"/>).</summary>
    public static IntPtr GetNativeClassPointer(Type type)
    {
        if (type == typeof(void))
            return IntPtr.Zero;
        return (IntPtr)typeof(Il2CppClassPointerStore<>).MakeGenericType(type)
            .GetField(nameof(Il2CppClassPointerStore<object>.NativeClassPtr), BindingFlags.Public | BindingFlags.Static)!
            .GetValue(null)!;
    }
}
