// Stand-in for Il2CppInterop.Runtime fork (Il2CppInterop.Runtime.Injection.NativeWebFormState): only the members Dortelio calls.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.Injection;

/// <summary>The restored fields of a web form: its collections and arrays by slot, and whether it holds files.</summary>
public static partial class NativeWebFormState
{
    private static readonly NativeStateTable State = new();

    public static Il2CppObjectBase? GetReference(Il2CppObjectBase owner, int index) => State.Get<Il2CppObjectBase>(owner, "reference", index);

    public static void SetReference(Il2CppObjectBase owner, Il2CppObjectBase? value, int index) => State.Set(owner, "reference", value, index);

    public static bool GetContainsFiles(Il2CppObjectBase owner) => State.Get<bool>(owner, "containsFiles");

    public static void SetContainsFiles(Il2CppObjectBase owner, bool value) => State.Set(owner, "containsFiles", value);
}
