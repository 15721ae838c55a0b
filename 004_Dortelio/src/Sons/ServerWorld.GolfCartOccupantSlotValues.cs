/*
 * Holds the observed state of one golf-cart occupant slot as an immutable value and gives it
 * memberwise equality, hashing, text output and deconstruction. Equals, both operators and
 * GetHashCode all cover the same six members, so equal values always hash alike. ToString and
 * Deconstruct expose those members in the same order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Dortelio.Sons;

public static partial class ServerWorld
{
    private readonly partial struct GolfCartOccupantSlotValues : IEquatable<GolfCartOccupantSlotValues>
    {
        /// <summary>
        /// This is the public name for the field elt, and init allows it to be set only while the
        /// value is being created.
        /// </summary>
        public VehicleEntityBinding ReferenceBinding
        {
            get => elt;
            init => elt = value;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append(nameof(GolfCartOccupantSlotValues));
            builder.Append(" { ");
            // PrintMembers always returns true, so the text always ends with a space before the
            // closing brace, as in GolfCartOccupantSlotValues { LocalConnected = True, ... }.
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("LocalConnected = ");
            // A null nullable prints as empty text, so an unknown value appears as "LocalConnected
            // = " with nothing after it.
            builder.Append(LocalConnected.ToString());
            builder.Append(", HasLocalActor = ");
            builder.Append(HasLocalActor.ToString());
            builder.Append(", ActorPointer = ");
            builder.Append(ActorPointer.ToString());
            builder.Append(", NetworkId = ");
            builder.Append(NetworkId.ToString());
            builder.Append(", ReferenceStatus = ");
            builder.Append(ReferenceStatus.ToString());
            builder.Append(", ReferenceBinding = ");
            builder.Append(ReferenceBinding.ToString());
            return true;
        }

        public static bool operator !=(GolfCartOccupantSlotValues left, GolfCartOccupantSlotValues right) => !(left == right);

        /// <summary>
        /// == delegates to Equals and != negates it, so both operators agree with the memberwise
        /// comparison.
        /// </summary>
        public static bool operator ==(GolfCartOccupantSlotValues left, GolfCartOccupantSlotValues right) => left.Equals(right);

        public override int GetHashCode()
        {
            // Each step multiplies the running hash by this constant and adds the next member's
            // hash, so the order of the members affects the result.
            const int factor = -1521134295;
            var hash = EqualityComparer<bool?>.Default.GetHashCode(LocalConnected);
            hash = hash * factor + EqualityComparer<bool?>.Default.GetHashCode(HasLocalActor);
            hash = hash * factor + EqualityComparer<nint>.Default.GetHashCode(ActorPointer);
            hash = hash * factor + EqualityComparer<ulong?>.Default.GetHashCode(NetworkId);
            hash = hash * factor + EqualityComparer<GolfCartSlotReferenceStatus>.Default.GetHashCode(ReferenceStatus);
            hash = hash * factor + EqualityComparer<VehicleEntityBinding>.Default.GetHashCode(elt);
            return hash;
        }

        public override bool Equals(object obj) => obj is GolfCartOccupantSlotValues other && Equals(other);

        public bool Equals(GolfCartOccupantSlotValues other)
        {
            // The default comparer treats two nulls as equal and a null as unequal to any value,
            // so an unknown state matches only another unknown one; the comparison stops at the
            // first member that differs.
            return EqualityComparer<bool?>.Default.Equals(LocalConnected, other.LocalConnected)
                   && EqualityComparer<bool?>.Default.Equals(HasLocalActor, other.HasLocalActor)
                   && EqualityComparer<nint>.Default.Equals(ActorPointer, other.ActorPointer)
                   && EqualityComparer<ulong?>.Default.Equals(NetworkId, other.NetworkId)
                   && EqualityComparer<GolfCartSlotReferenceStatus>.Default.Equals(ReferenceStatus, other.ReferenceStatus)
                   && EqualityComparer<VehicleEntityBinding>.Default.Equals(elt, other.elt);
        }

        /// <summary>
        /// The parameter order matches PrintMembers, so var (a, b, c, d, e, f) = slot receives the
        /// members in that order.
        /// </summary>
        public void Deconstruct(
            out bool? LocalConnected,
            out bool? HasLocalActor,
            out nint ActorPointer,
            out ulong? NetworkId,
            out GolfCartSlotReferenceStatus ReferenceStatus,
            out VehicleEntityBinding ReferenceBinding)
        {
            LocalConnected = this.LocalConnected;
            HasLocalActor = this.HasLocalActor;
            ActorPointer = this.ActorPointer;
            NetworkId = this.NetworkId;
            ReferenceStatus = this.ReferenceStatus;
            ReferenceBinding = this.ReferenceBinding;
        }
    }
}
