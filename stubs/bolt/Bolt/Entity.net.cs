// Stand-in for bolt (Bolt.Entity): the entity's flags.
#nullable disable
namespace Bolt
{
    public partial class Entity
    {
        public global::Bolt.EntityFlags Flags;
    }
}
