// Stand-in for bolt (UdpKit.UdpConnection): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace UdpKit
{
    public partial class UdpConnection : global::Il2CppSystem.Object
    {
        public UdpConnection(nint pointer) : base(pointer) { }
        public UdpConnection() : base(global::System.IntPtr.Zero) { }
        public global::UdpKit.UdpSocket Socket { get; set; }
        public global::UdpKit.UdpPipe StreamPipe { get; set; }
        public uint ConnectionId { get; set; }
        public global::Il2CppSystem.Object UserToken { get; set; }
        public global::UdpKit.UdpPipe PacketPipe { get; set; }
        /// <summary>
        /// Sends nothing here; UdpKit queues the packet to the peer.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Send(global::UdpKit.UdpPacket arg0) {  }
        public bool IsConnected { get; set; }
        public object State { get; set; }
        public uint RecvTime { get; set; }
        public float NetworkPing { get; set; }
        public float AliasedPing { get; set; }
        public global::UdpKit.UdpEndPoint EndPoint { get; set; }
    }
}
