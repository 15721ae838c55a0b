// Stand-in for bolt (UdpKit.UdpChannelMode): how a stream channel delivers; only the values Dortelio names.
#nullable disable
namespace UdpKit
{
    public enum UdpChannelMode
    {
        RELIABLE,
    }
}
