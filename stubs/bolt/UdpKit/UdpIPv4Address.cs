// Stand-in for bolt (UdpKit.UdpIPv4Address): an IPv4 address packed big-end first into one integer; plain field.
#nullable disable
namespace UdpKit
{
    public partial struct UdpIPv4Address
    {
        public uint Packed;
    }
}
