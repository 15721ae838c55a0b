using System;

namespace Dortelio.Sons;

// Borrowed packet bytes are copied before Harmony stops Bolt.
public sealed class Datagram
{
    internal Datagram(ControlPeer peer, byte[] payload)
    {
        Peer = peer;
        Payload = payload;
    }

    public ControlPeer Peer { get; }

    /// <summary>
    /// Owns its own array, so it stays valid after the packet is released.
    /// </summary>
    public ReadOnlyMemory<byte> Payload { get; }
}
