/*
 * Takes a snapshot of a dismember hit event's target ID, damage, part and pose, plus the sender's
 * connection, session and registered ID, and lets handlers veto it. Reject only succeeds on the
 * thread that built the request and before Close runs; otherwise it returns false and leaves the
 * flag as it was.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Threading;

namespace Dortelio.Sons
{
    public sealed class DismemberHitRequest
    {
        private bool _rejected;
        /// <summary>
        /// Set when the request is constructed; Reject compares the calling thread against it.
        /// </summary>
        private readonly int _dispatchThreadId = Environment.CurrentManagedThreadId;
        private bool _acceptingDecisions = true;
        internal DismemberHitRequest(
            DismemberHitEvent source,
            uint? sourceConnectionId,
            ulong? registeredSteamId,
            ServerSession sourceSession)
        {
            SourceConnectionId = sourceConnectionId;
            SourceSession = sourceSession;
            RegisteredSteamId = registeredSteamId;
            RequestedTargetNetworkId = source.GetTargetNetworkIdValue().PackedValue;
            RequestedDamage = source.Damage;
            RequestedPartId = source.PartId;
            var position = source.PartPosition;
            // Copies the components into System.Numerics types, so later reads do not go back to
            // the source event.
            RequestedPartPosition = new Vector3(position.x, position.y, position.z);
            var rotation = source.PartRotation;
            RequestedPartRotation = new Quaternion(rotation.x, rotation.y, rotation.z, rotation.w);
            ReceivedAt = DateTimeOffset.UtcNow;
        }

        public uint? SourceConnectionId { get; }

        public ServerSession? SourceSession { get; }

        public ulong? RegisteredSteamId { get; }

        public ulong RequestedTargetNetworkId { get; }

        public float RequestedDamage { get; }

        public int RequestedPartId { get; }

        public Vector3 RequestedPartPosition { get; }

        public Quaternion RequestedPartRotation { get; }

        public DateTimeOffset ReceivedAt { get; }

        /// <summary>
        /// Volatile read, so other threads see a rejection written by Reject.
        /// </summary>
        public bool IsRejected => Volatile.Read(in _rejected);

        public bool Reject()
        {
            // Calls from any other thread, or after Close, are refused rather than applied.
            if (Environment.CurrentManagedThreadId != _dispatchThreadId || !_acceptingDecisions)
            {
                return false;
            }

            Volatile.Write(ref _rejected, true);
            return true;
        }

        internal void Close()
        {
            // After this, Reject returns false, but a rejection already recorded stays set.
            _acceptingDecisions = false;
        }
    }
}
