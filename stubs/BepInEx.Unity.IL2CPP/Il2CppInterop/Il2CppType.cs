// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.Il2CppType): kept in this project because it returns the engine's Il2CppSystem.Type, which Il2CppInterop.Runtime cannot reference.
namespace Il2CppInterop.Runtime;

/// <summary>The engine type object of a managed interop or injected type.</summary>
public static partial class Il2CppType
{
    public static Il2CppSystem.Type Of<T>() => From(typeof(T));

    public static Il2CppSystem.Type From(Type type)
    {
        ArgumentNullException.ThrowIfNull(type);
        return Il2CppSystem.Type.From(type);
    }
}
