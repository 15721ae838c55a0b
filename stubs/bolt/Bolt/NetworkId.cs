// Stand-in for bolt (Bolt.NetworkId): only the members Dortelio calls; the entity id value type, its packed value kept as given.
#nullable disable
namespace Bolt
{
    public partial struct NetworkId
    {
        public NetworkId(ulong arg0) { PackedValue = arg0; }
        /// <summary>The connection's part in the high half, the entity's in the low half.</summary>
        public NetworkId(uint arg0, uint arg1) { PackedValue = (ulong)arg0 << 32 | arg1; }
        public ulong PackedValue { get; set; }
    }
}
