// Stand-in for bolt (Bolt.NetworkProperty_Entity): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class NetworkProperty_Entity : global::Bolt.NetworkProperty
    {
        public NetworkProperty_Entity(nint pointer) : base(pointer) { }
        public NetworkProperty_Entity() : base(global::System.IntPtr.Zero) { }
    }
}
