// Stand-in for Il2CppInterop.Runtime fork (Il2CppInterop.Runtime.Injection.NativeStyleEnumState): only the members Dortelio calls.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>The style-enum object a style value owns, kept beside the native value.</summary>
public static partial class NativeStyleEnumState
{
    private static readonly NativeStateTable State = new();

    public static Il2CppObjectBase? Get(Il2CppObjectBase owner) => State.Get<Il2CppObjectBase>(owner, "enum");

    public static void Set(Il2CppObjectBase owner, Il2CppObjectBase? value) => State.Set(owner, "enum", value);
}
