// Stand-in for bolt (UdpKit.UdpStreamData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace UdpKit
{
    public partial class UdpStreamData : global::Il2CppSystem.Object
    {
        public UdpStreamData(nint pointer) : base(pointer) { }
        public UdpStreamData() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> Data { get; set; }
        public global::UdpKit.UdpChannelName Channel { get; set; }
    }
}
