// Stand-in for Assembly-CSharp (Sons.TerrainDetail.WorldLocatorId): a 12-byte locator id made from the first twelve bytes of a Guid, equal by its bytes.
#nullable disable
namespace Sons.TerrainDetail
{
    public partial class WorldLocatorId
    {
        public WorldLocatorId(global::Il2CppSystem.Guid guid) : base()
        {
            var bytes = new byte[12];
            global::System.BitConverter.TryWriteBytes(new global::System.Span<byte>(bytes, 0, 4), guid._a);
            global::System.BitConverter.TryWriteBytes(new global::System.Span<byte>(bytes, 4, 2), guid._b);
            global::System.BitConverter.TryWriteBytes(new global::System.Span<byte>(bytes, 6, 2), guid._c);
            (bytes[8], bytes[9], bytes[10], bytes[11]) = (guid._d, guid._e, guid._f, guid._g);
            _bytes = bytes;
        }

        public override bool Equals(object obj) =>
            obj is WorldLocatorId other && (ReferenceEquals(this, other)
                || _bytes != null && other._bytes != null && global::System.MemoryExtensions.SequenceEqual<byte>(_bytes.AsSpan(), other._bytes.AsSpan()));

        public override int GetHashCode()
        {
            var hash = new global::System.HashCode();
            if (_bytes != null) hash.AddBytes(_bytes.AsSpan());
            return hash.ToHashCode();
        }
    }
}
