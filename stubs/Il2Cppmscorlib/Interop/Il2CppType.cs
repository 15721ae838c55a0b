// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.Il2CppType): the wrapped runtime type of a managed type. It sits with Il2CppSystem.Type, which it returns (Il2CppInterop.Runtime cannot reference Il2Cppmscorlib).
namespace Il2CppInterop.Runtime;

public static partial class Il2CppType
{
    public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.From(typeof(T));

    public static Il2CppSystem.Type Of<T>(bool throwOnFailure) => Of<T>();

    public static Il2CppSystem.Type From(Type type) => Il2CppSystem.Type.From(type);

    public static Il2CppSystem.Type From(Type type, bool throwOnFailure) => From(type);

    public static Il2CppSystem.Type? TypeFromPointer(IntPtr classPointer, string typeName = "<unknown type>") =>
        InteropTypes.Il2CppObjectBase.FromPointer(classPointer) as Il2CppSystem.Type;
}
