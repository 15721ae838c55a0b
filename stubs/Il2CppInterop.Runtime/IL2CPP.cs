// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.IL2CPP): only the members Dortelio calls.
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime;

/// <summary>The il2cpp_* exports of the game's native GameAssembly library.</summary>
public static unsafe partial class IL2CPP
{
    private const string GameAssembly = "GameAssembly";

    [DllImport(GameAssembly, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr il2cpp_method_get_name(IntPtr method);
}
