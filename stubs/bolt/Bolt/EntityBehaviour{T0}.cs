// Stand-in for bolt (Bolt.EntityBehaviour`1): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class EntityBehaviour<T0> : global::Bolt.EntityBehaviour where T0 : global::Il2CppSystem.Object
    {
        public EntityBehaviour(nint pointer) : base(pointer) { }
        public EntityBehaviour() : base() { }
        public new T0 state;
    }
}
