// Stand-in for bolt (UdpKit.UdpSteamID): the Steam id of an end point; plain field.
#nullable disable
namespace UdpKit
{
    public partial struct UdpSteamID
    {
        public ulong Id;
    }
}
