// Stand-in for bolt (Bolt.NetworkState_Meta): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class NetworkState_Meta : global::Bolt.NetworkObj_Meta
    {
        public NetworkState_Meta(nint pointer) : base(pointer) { }
        public NetworkState_Meta() : base(global::System.IntPtr.Zero) { }
        public new global::TypeId TypeId { get; set; }
    }
}
