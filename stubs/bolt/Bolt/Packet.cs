// Stand-in for bolt (Bolt.Packet): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class Packet : global::Il2CppSystem.Object
    {
        public Packet(nint pointer) : base(pointer) { }
        public Packet() : base(global::System.IntPtr.Zero) { }
        public global::UdpKit.UdpPacket UdpPacket { get; set; }
        public bool Pooled { get; set; }
    }
}
