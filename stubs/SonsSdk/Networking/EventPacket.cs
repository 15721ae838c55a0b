// Stand-in for SonsSdk (SonsSdk.Networking.EventPacket): only the members Dortelio calls.
using Bolt;
using UdpKit;

namespace SonsSdk.Networking;

/// <summary>A packet of a mod's network event, and who it goes to.</summary>
public partial class EventPacket(UdpPacket packet, GlobalTargets targets, uint targetConnectionId)
{
    public UdpPacket Packet { get; } = packet;

    public GlobalTargets Targets { get; } = targets;

    /// <summary>The one connection the packet goes to, when Targets names no group.</summary>
    public uint TargetConnectionId { get; } = targetConnectionId;

    /// <summary>Sends the packet through the packet driver.</summary>
    public void Send(uint? skipConnection = null) => Packets.Driver.SendPacket(this, skipConnection);
}
