// Stand-in for bolt (Bolt.NetworkProperty_Bool): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class NetworkProperty_Bool : global::Bolt.NetworkProperty
    {
        public NetworkProperty_Bool(nint pointer) : base(pointer) { }
        public NetworkProperty_Bool() : base(global::System.IntPtr.Zero) { }
    }
}
