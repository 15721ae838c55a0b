// Stand-in for bolt (Bolt.EntityFlags): an entity's flag bits; only the flags Dortelio reads.
#nullable disable
namespace Bolt
{
    public partial struct EntityFlags
    {
        public int bits;

        public EntityFlags(int bits) => this.bits = bits;

        public static readonly global::Bolt.EntityFlags HAS_CONTROL = new(1 << 0);
        public static readonly global::Bolt.EntityFlags ATTACHED = new(1 << 1);
    }
}
