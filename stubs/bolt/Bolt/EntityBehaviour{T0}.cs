// Stand-in for bolt (Bolt.EntityBehaviour`1): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class EntityBehaviour<T0> : global::Bolt.EntityBehaviour
    {
        public EntityBehaviour(nint pointer) : base(pointer) { }
        public EntityBehaviour() : base(global::System.IntPtr.Zero) { }
        public new object state;
    }
}
