// Stand-in for bolt (Bolt.EntityProxy): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class EntityProxy : global::Il2CppSystem.Object
    {
        public EntityProxy(nint pointer) : base(pointer) { }
        public EntityProxy() : base(global::System.IntPtr.Zero) { }
        public global::Bolt.NetworkId NetworkId { get; set; }
        public global::Bolt.Entity Entity { get; set; }
        public global::Il2CppSystem.Object Connection { get; set; }
    }
}
