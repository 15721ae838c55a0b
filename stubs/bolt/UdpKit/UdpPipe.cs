// Stand-in for bolt (UdpKit.UdpPipe): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace UdpKit
{
    public partial class UdpPipe : global::Il2CppSystem.Object
    {
        public UdpPipe(nint pointer) : base(pointer) { }
        public UdpPipe() : base(global::System.IntPtr.Zero) { }
        public global::UdpKit.UdpPipeConfig Config { get; set; }
    }
}
