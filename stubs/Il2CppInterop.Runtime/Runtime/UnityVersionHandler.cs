// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.Runtime.UnityVersionHandler): only the members Dortelio calls.
namespace Il2CppInterop.Runtime.Runtime;

/// <summary>
/// Reads native descriptors in the layout of the Unity 2021.2+ runtime: a type is a data pointer then a
/// 32-bit field of attrs:16, type:8, num_mods:5, byref:1, pinned:1, valuetype:1; a method starts with its
/// method pointer, virtual method pointer and invoker.
/// </summary>
public static unsafe partial class UnityVersionHandler
{
    public static INativeTypeStruct Wrap(Il2CppTypeStruct* type) => new NativeType((byte*)type);

    public static INativeMethodInfoStruct Wrap(Il2CppMethodInfo* method) => new NativeMethod((IntPtr*)method);

    private sealed partial class NativeType(byte* address) : INativeTypeStruct
    {
        private uint Bits => *(uint*)(address + sizeof(IntPtr));

        public IntPtr Data => *(IntPtr*)address;

        public Il2CppTypeEnum Type => (Il2CppTypeEnum)((Bits >> 16) & 0xFF);

        public bool ByRef => ((Bits >> 29) & 1) != 0;

        public bool ValueType => ((Bits >> 31) & 1) != 0;
    }

    private sealed partial class NativeMethod(IntPtr* address) : INativeMethodInfoStruct
    {
        public IntPtr MethodPointer => address[0];

        public IntPtr InvokerMethod => address[2];
    }
}
