// Stand-in for bolt (Bolt.NetworkProperty_Float): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class NetworkProperty_Float : global::Bolt.NetworkProperty
    {
        public NetworkProperty_Float(nint pointer) : base(pointer) { }
        public NetworkProperty_Float() : base(global::System.IntPtr.Zero) { }
    }
}
