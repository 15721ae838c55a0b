// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.Runtime.INativeTypeStruct): only the members Dortelio calls.
namespace Il2CppInterop.Runtime.Runtime;

public partial interface INativeTypeStruct
{
    IntPtr Data { get; }

    Il2CppTypeEnum Type { get; }

    bool ByRef { get; }

    bool ValueType { get; }
}
