// Stand-in for bolt (UdpKit.UdpPipeConfig): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace UdpKit
{
    public partial class UdpPipeConfig : global::Il2CppSystem.Object
    {
        public UdpPipeConfig(nint pointer) : base(pointer) { }
        public UdpPipeConfig() : base(global::System.IntPtr.Zero) { }
        public int SequenceBytes { get; set; }
        public int AckBytes { get; set; }
        public int DatagramSize { get; set; }
        public long HeaderSize { get; set; }
    }
}
