// Stand-in for Il2Cppmscorlib (Il2CppSystem.String): a wrapped string.
namespace Il2CppSystem;

public sealed partial class String : Object
{
    private readonly string _value;

    public String(IntPtr pointer) : base(pointer)
    {
        // Ignores the pointer and reads empty, unlike the interop wrapper.
        _value = string.Empty;
    }

    private String(string value)
    {
        _value = value;
    }

    public int Length => _value.Length;

    public static implicit operator String?(string? value) => value == null ? null : new String(value);

    public static implicit operator string?(String? value) => value?._value;

    public override string ToString() => _value;
}
