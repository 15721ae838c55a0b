// Stand-in for bolt (Bolt.NetworkProperty_NetworkId): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class NetworkProperty_NetworkId : global::Bolt.NetworkProperty
    {
        public NetworkProperty_NetworkId(nint pointer) : base(pointer) { }
        public NetworkProperty_NetworkId() : base(global::System.IntPtr.Zero) { }
    }
}
