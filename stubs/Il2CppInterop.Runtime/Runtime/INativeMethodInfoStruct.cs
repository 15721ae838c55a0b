// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.Runtime.INativeMethodInfoStruct): only the members Dortelio calls.
namespace Il2CppInterop.Runtime.Runtime;

public partial interface INativeMethodInfoStruct
{
    IntPtr MethodPointer { get; }

    IntPtr InvokerMethod { get; }
}
