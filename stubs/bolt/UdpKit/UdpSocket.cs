// Stand-in for bolt (UdpKit.UdpSocket): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace UdpKit
{
    public partial class UdpSocket : global::Il2CppSystem.Object
    {
        public UdpSocket(nint pointer) : base(pointer) { }
        public UdpSocket() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Collections.Generic.Dictionary<global::UdpKit.UdpChannelName, global::UdpKit.UdpStreamChannel> streamChannels;
        public global::UdpKit.UdpPipeConfig StreamPipeConfig { get; set; }
        public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> sendBuffer;
        public global::UdpKit.UdpConfig Config { get; set; }
        /// <summary>
        /// Always 0 here, unlike UdpKit's running socket clock.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public uint GetCurrentTime() {  return default!; }
        public object State { get; set; }
        public global::UdpKit.UdpSocketMode Mode { get; set; }
        public global::UdpKit.UdpPlatformSocket PlatformSocket { get; set; }
    }
}
