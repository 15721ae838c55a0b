// Stand-in for bolt (Bolt.NetworkState): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class NetworkState : global::Bolt.NetworkObj
    {
        public NetworkState(nint pointer) : base(pointer) { }
        public NetworkState() : base(global::System.IntPtr.Zero) { }
        public new global::Bolt.NetworkState_Meta Meta { get; set; }
        public global::Bolt.Entity Entity { get; set; }
        public global::Il2CppSystem.Collections.Generic.List<global::Bolt.NetworkObj> RootObjects { get; set; }
        public global::BoltDoubleList<global::Bolt.NetworkStorage> Frames { get; set; }
        public new global::Bolt.NetworkStorage Storage { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Il2CppSystem.Object GetDynamicInternal(string arg0, out int arg1) { arg1 = default!; return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsNetworkValueDefault(int arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Bolt_IEntitySerializer_Read(global::BoltConnection arg0, global::UdpKit.UdpPacket arg1, int arg2) {  }
    }
}
