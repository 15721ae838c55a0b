// Stand-in for Il2Cppmscorlib (Il2CppSystem.Runtime.Serialization.SerializationInfo): named values an object serializes.
namespace Il2CppSystem.Runtime.Serialization;

public sealed partial class SerializationInfo : Object
{
    private readonly Dictionary<string, object?> _values = new();

    public SerializationInfo(IntPtr pointer) : base(pointer)
    {
    }

    public SerializationInfo()
    {
    }

    public int MemberCount => _values.Count;

    /// <summary>
    /// A repeated name overwrites here; the runtime's AddValue throws on a duplicate.
    /// </summary>
    public void AddValue(string name, object? value) => _values[name] = value;

    public object? GetValue(string name) => _values.TryGetValue(name, out var value) ? value : null;
}
