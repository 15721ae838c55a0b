// Stand-in for SonsSdk (SonsSdk.Networking.NetEvent): only the members Dortelio calls.
using UdpKit;

namespace SonsSdk.Networking;

/// <summary>A mod's network event, named by its id; Read takes its packets.</summary>
public abstract partial class NetEvent
{
    public abstract string Id { get; }

    /// <summary>When set, the server relays the event from clients to the others.</summary>
    public virtual bool AllowClientRelay => false;

    public abstract void Read(UdpPacket packet, BoltConnection fromConnection);

    /// <summary>A hash of Id that is the same in every process (FNV-1a).</summary>
    public int GetIdHash()
    {
        uint hash = 2166136261;
        foreach (char character in Id)
        {
            hash ^= character;
            hash *= 16777619;
        }
        return unchecked((int)hash);
    }
}
