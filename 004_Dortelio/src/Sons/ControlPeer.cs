/*
 * Holds the fixed identity of one accepted control connection, all set once by the internal
 * constructor: run id, native connection, transport and socket pointers, connection id and server
 * session. IsCurrent asks ControlTransport whether this peer is still the live one.
 */
using System;

namespace Dortelio.Sons
{
    /// <summary>
    /// Public identity for one accepted control connection.
    /// </summary>
    public sealed class ControlPeer
    {
        /// <summary>
        /// A new value is generated for each instance, so even two peers built from the same
        /// pointers get different ids.
        /// </summary>
        public Guid PeerId { get; } = Guid.NewGuid();

        internal ControlPeer(
            Guid runId,
            IntPtr connection,
            IntPtr transport,
            IntPtr socket,
            uint connectionId,
            ServerSession serverSession)
        {
            RunId = runId;
            ConnectionPointer = connection;
            TransportPointer = transport;
            SocketPointer = socket;
            ConnectionId = connectionId;
            ServerSession = serverSession;
        }

        internal Guid RunId { get; }
        internal IntPtr ConnectionPointer { get; }
        internal IntPtr TransportPointer { get; }
        internal IntPtr SocketPointer { get; }
        public uint ConnectionId { get; }
        public ServerSession ServerSession { get; }
        public bool IsCurrent => ControlTransport.IsCurrent(this);
    }
}
