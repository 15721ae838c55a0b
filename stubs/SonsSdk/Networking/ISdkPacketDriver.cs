// Stand-in for SonsSdk (SonsSdk.Networking.ISdkPacketDriver): the members its Dortelio implementers provide.
using Bolt;
using UdpKit;

namespace SonsSdk.Networking;

public partial interface ISdkPacketDriver
{
    void Initialize();

    void Register(NetEvent netEvent);

    bool Unregister(NetEvent netEvent);

    void HandlePacket(UdpPacket packet, BoltConnection? fromConnection);

    void SendPacket(EventPacket packet, uint? skipConnection);

    EventPacket GetPacket(int typeId, int size, GlobalTargets targets);

    EventPacket GetPacket(int typeId, int size, uint targetConnectionId);
}
