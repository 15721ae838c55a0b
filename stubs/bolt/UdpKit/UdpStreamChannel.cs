// Stand-in for bolt (UdpKit.UdpStreamChannel): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace UdpKit
{
    public partial class UdpStreamChannel : global::Il2CppSystem.Object
    {
        public UdpStreamChannel(nint pointer) : base(pointer) { }
        public UdpStreamChannel() : base(global::System.IntPtr.Zero) { }
        public global::UdpKit.UdpChannelConfig Config;
    }
}
