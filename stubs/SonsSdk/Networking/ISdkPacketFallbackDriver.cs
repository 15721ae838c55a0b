// Stand-in for SonsSdk (SonsSdk.Networking.ISdkPacketFallbackDriver): the members its Dortelio implementers provide.
using Bolt;
using UdpKit;

namespace SonsSdk.Networking;

public partial interface ISdkPacketFallbackDriver
{
    void Initialize();

    void Register(NetEvent ev);

    bool Unregister(NetEvent ev);

    UdpPacket ClonePacket(UdpPacket packet);

    void HandlePacket(UdpPacket packet, BoltConnection fromConnection);

    void SendPacket(EventPacket packet, uint? skipConn);

    EventPacket GetPacket(int typeId, int size, GlobalTargets targets);

    EventPacket GetPacket(int typeId, int size, uint targetConnectionId);

    bool PacketReceived(BoltConnection __instance, UdpPacket udpPacket);

    bool PacketDelivered(BoltConnection __instance, Packet packet);

    bool ChatEventPatch(CoopServerCallbacks __instance, global::ChatEvent evnt);

    void Patch();
}
