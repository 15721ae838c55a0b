// Stand-in for bolt (UdpKit.UdpPlatformSocket): the platform socket a UdpSocket runs on; no members are read.
#nullable disable
namespace UdpKit
{
    public partial class UdpPlatformSocket : global::Il2CppSystem.Object
    {
        public UdpPlatformSocket(nint pointer) : base(pointer) { }
        public UdpPlatformSocket() : base(global::System.IntPtr.Zero) { }
    }
}
