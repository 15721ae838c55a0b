/*
 * Forwards the SDK packet driver to Packets. This covers event registration, packet creation and
 * sending, and the handlers for received packets, delivery notices and chat events.
 */
using RedLoader;
using RedLoader.Unity.IL2CPP;
using SonsSdk.Networking;
using static SonsSdk.Networking.Packets;
using TheForest.Utils;
using UdpKit;
using UnityEngine.Assertions;

namespace Dortelio.Loader;

internal sealed class PacketFallback : ISdkPacketFallbackDriver
{
    private static readonly PacketFallback Driver = new();

    internal static ISdkPacketFallbackDriver Create() => Driver;

    public void Initialize() => Packets.Instance.Initialize();

    public void Register(NetEvent ev) => Packets.Instance.Register(ev);

    public bool Unregister(NetEvent ev) => Packets.Instance.Unregister(ev);

    public UdpPacket ClonePacket(UdpPacket packet) => Packets.ClonePacket(packet);

    public void HandlePacket(UdpPacket packet, BoltConnection fromConnection)
        => Packets.Instance.HandlePacket(packet, fromConnection);

    public void SendPacket(EventPacket packet, uint? skipConn) => Packets.Instance.SendPacket(packet, skipConn);

    /// <summary>
    /// The two GetPacket overloads differ only in addressing: a Bolt GlobalTargets group or a
    /// single connection id.
    /// </summary>
    public EventPacket GetPacket(int typeId, int size, Bolt.GlobalTargets targets)
    {
        return Packets.Instance.GetPacket(typeId, size, targets);
    }

    public EventPacket GetPacket(int typeId, int size, uint targetConnectionId)
    {
        return Packets.Instance.GetPacket(typeId, size, targetConnectionId);
    }

    /// <summary>
    /// The receiving connection is passed to ReceivePacket as the sender. PacketDelivered and
    /// ChatEventPatch pass only the packet or event, and each method returns the handler's result.
    /// </summary>
    public bool PacketReceived(BoltConnection __instance, UdpPacket udpPacket)
        => Packets.ReceivePacket(udpPacket, __instance);

    public bool PacketDelivered(BoltConnection __instance, Bolt.Packet packet)
        => Packets.DeliverPacket(packet);

    public bool ChatEventPatch(CoopServerCallbacks __instance, global::ChatEvent evnt)
        => Packets.ReceiveChatEvent(evnt);

    /// <summary>
    /// Patch runs the same Packets initialization as Initialize.
    /// </summary>
    public void Patch() => Packets.Instance.Initialize();
}
