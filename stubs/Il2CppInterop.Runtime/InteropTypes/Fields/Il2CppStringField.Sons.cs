// Stand-in for Il2CppInterop.Runtime (Il2CppInterop.Runtime.InteropTypes.Fields.Il2CppStringField): only the members Dortelio calls.
namespace Il2CppInterop.Runtime.InteropTypes.Fields;

/// <summary>A string field of an injected class: it holds the value its owner sets.</summary>
public sealed partial class Il2CppStringField
{
    private string? _value;

    public string? Get() => _value;

    public void Set(string? value) => _value = value;
}
