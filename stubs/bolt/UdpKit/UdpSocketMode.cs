// Stand-in for bolt (UdpKit.UdpSocketMode): whether a socket hosts or joins; only the values Dortelio names.
#nullable disable
namespace UdpKit
{
    public enum UdpSocketMode
    {
        Host,
    }
}
