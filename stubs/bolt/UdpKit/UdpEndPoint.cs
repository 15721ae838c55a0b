// Stand-in for bolt (UdpKit.UdpEndPoint): a connection's remote end point; plain fields.
#nullable disable
namespace UdpKit
{
    public partial struct UdpEndPoint
    {
        public global::UdpKit.UdpSteamID SteamId;
        public global::UdpKit.UdpIPv4Address Address;
        public ushort Port;
    }
}
