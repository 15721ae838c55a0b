// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.Runtime.Il2CppTypeEnum): only the members Dortelio calls.
namespace Il2CppInterop.Runtime.Runtime;

/// <summary>The element-type codes of native type descriptors (the ECMA-335 values).</summary>
public enum Il2CppTypeEnum : byte
{
    IL2CPP_TYPE_END = 0x00,
    IL2CPP_TYPE_VOID = 0x01,
    IL2CPP_TYPE_I4 = 0x08,
    IL2CPP_TYPE_R4 = 0x0c,
    IL2CPP_TYPE_PTR = 0x0f,
    IL2CPP_TYPE_ARRAY = 0x14,
    IL2CPP_TYPE_SZARRAY = 0x1d
}
