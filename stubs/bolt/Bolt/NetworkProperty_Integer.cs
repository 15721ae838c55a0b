// Stand-in for bolt (Bolt.NetworkProperty_Integer): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class NetworkProperty_Integer : global::Bolt.NetworkProperty
    {
        public NetworkProperty_Integer(nint pointer) : base(pointer) { }
        public NetworkProperty_Integer() : base(global::System.IntPtr.Zero) { }
    }
}
