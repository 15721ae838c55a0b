// Stand-in for bolt (UdpKit.UdpConnection): which side of the transport this connection is; plain property.
#nullable disable
namespace UdpKit
{
    public partial class UdpConnection
    {
        public bool IsServer { get; set; }
    }
}
