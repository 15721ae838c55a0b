// Stand-in for bolt (Bolt.EntityBehaviour): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class EntityBehaviour : global::UnityEngine.MonoBehaviour
    {
        public EntityBehaviour(nint pointer) : base(pointer) { }
        public EntityBehaviour() : base() { }
        public global::BoltEntity entity;
        public object state;
        public global::BoltEntity _entity;
    }
}
