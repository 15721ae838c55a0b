// Stand-in for Il2Cppmscorlib (Il2CppSystem.Guid): a GUID as the runtime lays it out (its eleven fields).
namespace Il2CppSystem;

public partial struct Guid : IEquatable<Guid>
{
    public int _a;
    public short _b;
    public short _c;
    public byte _d;
    public byte _e;
    public byte _f;
    public byte _g;
    public byte _h;
    public byte _i;
    public byte _j;
    public byte _k;

    public Guid(string g) : this(System.Guid.Parse(g).ToByteArray())
    {
    }

    public Guid(byte[] b)
    {
        // Reads the first 16 bytes and accepts a longer array; Guid(byte[]) throws unless there
        // are exactly 16.
        _a = BitConverter.ToInt32(b, 0);
        _b = BitConverter.ToInt16(b, 4);
        _c = BitConverter.ToInt16(b, 6);
        (_d, _e, _f, _g, _h, _i, _j, _k) = (b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15]);
    }

    public static Guid NewGuid() => new(System.Guid.NewGuid().ToByteArray());

    public byte[] ToByteArray() => ToManaged().ToByteArray();

    /// <summary>The same GUID as a managed Guid.</summary>
    public System.Guid ToManaged() => new(_a, _b, _c, _d, _e, _f, _g, _h, _i, _j, _k);

    public override string ToString() => ToManaged().ToString();

    public string ToString(string format) => ToManaged().ToString(format);

    public bool Equals(Guid other) => ToManaged() == other.ToManaged();

    public override bool Equals(object? obj) => obj is Guid other && Equals(other);

    public override int GetHashCode() => ToManaged().GetHashCode();
}
