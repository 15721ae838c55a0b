// Stand-in for bolt (UdpKit.UdpChannelConfig): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace UdpKit
{
    public partial class UdpChannelConfig : global::Il2CppSystem.Object
    {
        public UdpChannelConfig(nint pointer) : base(pointer) { }
        public UdpChannelConfig() : base(global::System.IntPtr.Zero) { }
        public int Priority { get; set; }
        public global::UdpKit.UdpChannelName ChannelName { get; set; }
        public global::UdpKit.UdpChannelMode Mode { get; set; }
    }
}
