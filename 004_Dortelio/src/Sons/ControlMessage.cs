using System;

namespace Dortelio.Sons
{
    /// <summary>
    /// One received control payload. <see cref="GetPayload"/> returns a fresh
    /// defensive copy on every call.
    /// </summary>
    public sealed class ControlMessage
    {
        private readonly byte[] _payload;

        internal ControlMessage(ControlPeer peer, byte[] payload)
        {
            Peer = peer;
            // Stored without copying, so the caller must not change the array afterwards.
            _payload = payload;
        }

        public ControlPeer Peer { get; }
        public int Length => _payload.Length;
        /// <summary>
        /// Read-only view of the stored array, without the copy GetPayload makes.
        /// </summary>
        internal ReadOnlySpan<byte> PayloadSpan => _payload;

        public byte[] GetPayload() => (byte[])_payload.Clone();
    }
}
