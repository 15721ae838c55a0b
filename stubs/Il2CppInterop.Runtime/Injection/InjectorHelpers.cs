// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.Injection.InjectorHelpers): only the members Dortelio calls.
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Runtime;

namespace Il2CppInterop.Runtime.Injection;

public static unsafe partial class InjectorHelpers
{
    /// <summary>The runtime's Class::Init; the preloader resolves it and stores it here.</summary>
    internal static d_ClassInit? ClassInit;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void d_ClassInit(Il2CppClass* klass);
}
