// Stand-in for Il2Cppmscorlib (Il2CppSystem.Uri): a wrapped URI.
namespace Il2CppSystem;

public partial class Uri : Object
{
    private readonly string _value = string.Empty;

    public Uri(IntPtr pointer) : base(pointer)
    {
    }

    public Uri(string uriString)
    {
        // Kept as given, with no check or normalising, unlike Uri, which throws on a malformed
        // string.
        _value = uriString;
    }

    public string AbsoluteUri => _value;

    public override string ToString() => _value;
}
