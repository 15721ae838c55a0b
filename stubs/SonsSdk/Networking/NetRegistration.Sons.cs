// Stand-in for SonsSdk (SonsSdk.Networking.NetRegistration): only the members Dortelio calls.
using Bolt;
using UdpKit;

namespace SonsSdk.Networking;

/// <summary>One registered network event: its id and the reader the packet hub calls for it.</summary>
public partial class NetRegistration
{
    public NetRegistration(int id, Action<UdpPacket, BoltConnection> readFunc, bool allowClientRelay = false)
    {
        Id = id;
        ReadFunc = readFunc;
        AllowClientRelay = allowClientRelay;
    }

    public int Id { get; }

    public Action<UdpPacket, BoltConnection> ReadFunc { get; }

    public bool AllowClientRelay { get; }
}
