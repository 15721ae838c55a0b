// Stand-in for Il2Cppmscorlib (Il2CppSystem.Guid): a GUID as the runtime lays it out.
namespace Il2CppSystem;

public partial struct Guid
{
    private System.Guid _value;

    public Guid(string g)
    {
        _value = System.Guid.Parse(g);
    }

    public Guid(byte[] b)
    {
        _value = new System.Guid(b);
    }

    public static Guid NewGuid() => new() { _value = System.Guid.NewGuid() };

    public byte[] ToByteArray() => _value.ToByteArray();

    public override string ToString() => _value.ToString();

    public string ToString(string format) => _value.ToString(format);
}
