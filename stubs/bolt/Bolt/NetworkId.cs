// Stand-in for bolt (Bolt.NetworkId): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class NetworkId : global::Il2CppSystem.Object
    {
        public NetworkId(nint pointer) : base(pointer) { }
        public NetworkId() : base(global::System.IntPtr.Zero) { }
        public NetworkId(ulong arg0) : base(global::System.IntPtr.Zero) {  }
        public ulong PackedValue { get; set; }
        public NetworkId(uint arg0, uint arg1) : base(global::System.IntPtr.Zero) {  }
    }
}
