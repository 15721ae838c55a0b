// Stand-in for bolt (UdpKit.EventPacket): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace UdpKit
{
    public partial class EventPacket : global::Il2CppSystem.Object
    {
        public EventPacket(nint pointer) : base(pointer) { }
        public EventPacket() : base(global::System.IntPtr.Zero) { }
        public EventPacket(global::UdpKit.UdpPacket arg0, global::Bolt.GlobalTargets arg1, uint arg2) : base(global::System.IntPtr.Zero) {  }
        public global::UdpKit.UdpPacket Packet { get; set; }
        public global::Bolt.GlobalTargets Targets { get; set; }
        public uint TargetConnectionId { get; set; }
        public EventPacket(global::UdpKit.UdpPacket arg0, global::Bolt.GlobalTargets arg1, int arg2) : base(global::System.IntPtr.Zero) {  }
    }
}
