/*
 * Binds a Bolt network id to a live NPC actor and reads that actor's health, treating any sign
 * that the entity, its networked wrapper or the actor has changed as a failed read.
 * NpcActorProbe.TryBind resolves the entity with BoltNetwork.FindEntity, checks that the native
 * objects point back at each other, and then snapshots identity values. TryRead calls IsCurrent,
 * finds the health stat, then finds and compares it all again, so only a stable read is reported.
 * The remaining record structs are value snapshots of pointers, counts and statuses for log sleds,
 * free-form structure links and golf cart occupants.
 */
using System;
using System.Collections.Generic;
using Entity = Bolt.Entity;
using Il2CppInterop.Runtime;
using Sons.Ai.Vail;
using Sons.StatSystem;
using UnityEngine;
using Bolt;

namespace Dortelio.Sons;

public static partial class ServerWorld
{
        private readonly partial record struct LogSledBinding : IEquatable<LogSledBinding>
        {
            /// <summary>
            /// Two bindings are equal only when the entity binding, all three native pointers and
            /// the translation controller network id all match; pointers compare by address, not by
            /// the objects they point at.
            /// </summary>
            public bool Equals(LogSledBinding other)
            {
                return EqualityComparer<VehicleEntityBinding>.Default.Equals(Entity, other.Entity) &&
                    EqualityComparer<IntPtr>.Default.Equals(ControllerPointer, other.ControllerPointer) &&
                    EqualityComparer<IntPtr>.Default.Equals(MobilePointer, other.MobilePointer) &&
                    EqualityComparer<IntPtr>.Default.Equals(StatePointer, other.StatePointer) &&
                    EqualityComparer<ulong>.Default.Equals(TranslationControllerNetworkId, other.TranslationControllerNetworkId);
            }

            /// <summary>
            /// Out parameters follow the same order as the Equals comparison, so positional
            /// deconstruction yields entity, controller, mobile, state, then network id.
            /// </summary>
            public void Deconstruct(
                out VehicleEntityBinding Entity,
                out IntPtr ControllerPointer,
                out IntPtr MobilePointer,
                out IntPtr StatePointer,
                out ulong TranslationControllerNetworkId)
            {
                Entity = this.Entity;
                ControllerPointer = this.ControllerPointer;
                MobilePointer = this.MobilePointer;
                StatePointer = this.StatePointer;
                TranslationControllerNetworkId = this.TranslationControllerNetworkId;
            }
        }

        /// <summary>
        /// A probe is immutable once built and can only come from TryBind, so every instance has
        /// passed the full set of binding checks at least once.
        /// </summary>
        internal sealed class NpcActorProbe
        {
            /// <summary>
            /// The entity, networked wrapper and actor kept here are the exact objects validated in
            /// TryBind; IsCurrent re-tests them rather than looking them up again.
            /// </summary>
            private readonly BoltEntity _entity;
            private readonly VailActorNetworked _network;
            private readonly VailActor _actor;

            private NpcActorProbe(
                ulong networkId,
                BoltEntity entity,
                VailActorNetworked network,
                VailActor actor)
            {
                NetworkId = networkId;
                _entity = entity;
                _network = network;
                _actor = actor;
                // The instance id and the integer form of _id are captured once so IsCurrent can
                // notice if the same wrapper now points at a different or retyped actor.
                ActorInstanceId = actor.GetInstanceID();
                ActorTypeId = (int)actor._id;
                // Ownership at bind time is stored; IsCurrent fails if isOwner later differs from
                // this value.
                IsServerOwned = entity.isOwner;
            }

            internal ulong NetworkId { get; }
            internal int ActorInstanceId { get; }
            internal int ActorTypeId { get; }
            internal bool IsServerOwned { get; }

            /// <summary>
            /// Returns the actor captured at bind time without calling IsCurrent, unlike TryRead.
            /// </summary>
            internal VailActor Actor => _actor;

            /// <summary>
            /// Checks run from cheapest to most specific and stop at the first failure: zero id
            /// gives InvalidQuery, a missing or mismatched entity gives EntityUnavailable,
            /// FindNpcStateActor may return its own status, and broken cross-links give
            /// BindingChanged.
            /// </summary>
            internal static NpcStateReadStatus TryBind(
                ulong networkId,
                out NpcActorProbe probe)
            {
                probe = null;
                // Zero is rejected before any network lookup is made.
                if (networkId == 0u)
                    return NpcStateReadStatus.InvalidQuery;

                BoltEntity entity = BoltNetwork.FindEntity(new Bolt.NetworkId(networkId));
                // The packed id of the found entity is compared with the request, so a lookup that
                // yields an entity under another id is treated as unavailable.
                if (!NpcStateLive(entity) ||
                    !entity.isAttached ||
                    entity.networkId.PackedValue != networkId)
                    return NpcStateReadStatus.EntityUnavailable;

                Entity coreEntity = entity._entity;
                Transform transform = entity.transform;
                // The core entity's UnityObject must be this same BoltEntity, and its transform
                // must be live before it is passed to the actor search.
                if (!NpcStateNative(coreEntity) ||
                    !NpcStateSame(coreEntity.UnityObject, entity) ||
                    !NpcStateLive(transform))
                    return NpcStateReadStatus.EntityUnavailable;

                NpcStateReadStatus status = FindNpcStateActor(
                    entity,
                    transform,
                    out VailActorNetworked network,
                    out VailActor actor);
                if (status != NpcStateReadStatus.Success)
                    return status;
                // Links are checked in both directions: wrapper to entity, wrapper to actor, and
                // actor back to wrapper. One stale reference on either side makes the result
                // BindingChanged.
                if (!NpcStateLive(actor) ||
                    !NpcStateLive(network) ||
                    !NpcStateSame(network._entity, entity) ||
                    !NpcStateSame(network._vailActor, actor) ||
                    !NpcStateSame(actor._actorNetworked, network))
                    return NpcStateReadStatus.BindingChanged;

                probe = new NpcActorProbe(networkId, entity, network, actor);
                return NpcStateReadStatus.Success;
            }

            /// <summary>
            /// Repeats the TryBind checks against the stored objects and adds that the id lookup
            /// still resolves to the stored entity, ownership is unchanged, and the actor's
            /// instance id and type id equal the captured values; any mismatch returns false.
            /// </summary>
            internal bool IsCurrent()
            {
                return NpcStateLive(_entity) &&
                    _entity.isAttached &&
                    _entity.networkId.PackedValue == NetworkId &&
                    _entity.isOwner == IsServerOwned &&
                    NpcStateSame(
                        BoltNetwork.FindEntity(new Bolt.NetworkId(NetworkId)),
                        _entity) &&
                    NpcStateLive(_network) &&
                    NpcStateSame(_network._entity, _entity) &&
                    NpcStateLive(_actor) &&
                    NpcStateSame(_network._vailActor, _actor) &&
                    NpcStateSame(_actor._actorNetworked, _network) &&
                    _actor.GetInstanceID() == ActorInstanceId &&
                    (int)_actor._id == ActorTypeId;
            }

            /// <summary>
            /// The outputs are zeroed first, so every non-success return leaves health 0, maxHealth
            /// 0 and dead false.
            /// </summary>
            internal NpcStateReadStatus TryRead(
                out float health,
                out float maxHealth,
                out bool dead)
            {
                health = maxHealth = 0.0f;
                dead = false;
                if (!IsCurrent())
                    return NpcStateReadStatus.BindingChanged;

                // The first lookup keeps the manager, list, count and stat so the second lookup
                // can be compared against each of them.
                NpcStateReadStatus status = FindHealthStat(
                    _actor,
                    out StatsManager manager,
                    out Il2CppSystem.Collections.Generic.List<Stat> stats,
                    out int count,
                    out Stat stat);
                if (status != NpcStateReadStatus.Success)
                    return status;

                health = stat._currentValue;
                maxHealth = stat._max;
                dead = _actor._isDead;
                // The search and read are repeated and compared field by field, then IsCurrent is
                // called again. A change to any reference, the count, either value or the dead
                // flag between the two reads returns BindingChanged instead of mixed data.
                if (FindHealthStat(
                        _actor,
                        out StatsManager manager2,
                        out Il2CppSystem.Collections.Generic.List<Stat> stats2,
                        out int count2,
                        out Stat stat2) != NpcStateReadStatus.Success ||
                    !NpcStateSame(manager2, manager) ||
                    !NpcStateSame(stats2, stats) ||
                    count2 != count ||
                    !NpcStateSame(stat2, stat) ||
                    BitConverter.SingleToInt32Bits(stat2._currentValue) !=
                        BitConverter.SingleToInt32Bits(health) ||
                    BitConverter.SingleToInt32Bits(stat2._max) !=
                        BitConverter.SingleToInt32Bits(maxHealth) ||
                    _actor._isDead != dead ||
                    !IsCurrent())
                    return NpcStateReadStatus.BindingChanged;
                // The finite check comes after the stability check. The floats were compared as
                // raw bits, so a NaN health matches itself (NaN == NaN would be false), passes the
                // stability check, and ends here as HealthUnavailable rather than BindingChanged.
                if (!float.IsFinite(health) || !float.IsFinite(maxHealth))
                    return NpcStateReadStatus.HealthUnavailable;

                return NpcStateReadStatus.Success;
            }

            /// <summary>
            /// Walks actor to VailStatsManager to StatsManager to its stat list, and returns the
            /// first entry whose native class is exactly HealthStat's class. A stat whose runtime
            /// class is a subclass has a different class pointer and does not match.
            /// </summary>
            private static NpcStateReadStatus FindHealthStat(
                VailActor actor,
                out StatsManager manager,
                out Il2CppSystem.Collections.Generic.List<Stat> stats,
                out int count,
                out Stat stat)
            {
                manager = null;
                stats = null;
                count = 0;
                stat = null;
                VailStatsManager vailStats = actor._statsManager;
                if (!NpcStateLive(vailStats))
                    return NpcStateReadStatus.HealthUnavailable;

                manager = vailStats._statsManager;
                if (!NpcStateNative(manager))
                    return NpcStateReadStatus.HealthUnavailable;

                stats = manager._stats;
                if (!NpcStateNative(stats))
                    return NpcStateReadStatus.HealthUnavailable;

                count = stats.Count;
                // A negative count from the native list is treated as unreadable health, not as an
                // empty list.
                if (count < 0)
                    return NpcStateReadStatus.HealthUnavailable;
                // A count equal to the limit is still scanned; only a larger count returns
                // LookupLimitExceeded, before any entry is read.
                if (count > MaximumNpcStateLookupEntries)
                    return NpcStateReadStatus.LookupLimitExceeded;

                // The HealthStat class pointer is fetched once, outside the loop, and each entry's
                // class is compared with it by address.
                IntPtr healthClass =
                    Il2CppClassPointerStore<HealthStat>.NativeClassPtr;
                for (int index = 0; index < count; ++index)
                {
                    Stat candidate = stats[index];
                    // One unusable entry stops the whole search with HealthUnavailable instead of
                    // being skipped.
                    if (!NpcStateNative(candidate))
                        return NpcStateReadStatus.HealthUnavailable;
                    if (IL2CPP.il2cpp_object_get_class(candidate.Pointer) ==
                        healthClass)
                    {
                        stat = candidate;
                        return NpcStateReadStatus.Success;
                    }
                }

                // Reached when every entry was usable but none had the HealthStat class, including
                // an empty list.
                return NpcStateReadStatus.HealthUnavailable;
            }
        }

        /// <summary>
        /// Snapshot of one structure link: its native pointer, how the read went, and nullable type
        /// and instance ids so a frame can also hold no id.
        /// </summary>
        private readonly record struct FreeFormStructureLinkFrame : IEquatable<FreeFormStructureLinkFrame>
        {
            public FreeFormStructureLinkFrame(
                IntPtr Pointer,
                FreeFormStructureLinkReadStatus Status,
                int? StructureTypeId,
                uint? StructureInstanceId)
            {
                this.Pointer = Pointer;
                this.Status = Status;
                this.StructureTypeId = StructureTypeId;
                this.StructureInstanceId = StructureInstanceId;
            }

            public IntPtr Pointer { get; init; }
            public FreeFormStructureLinkReadStatus Status { get; init; }
            public int? StructureTypeId { get; init; }
            public uint? StructureInstanceId { get; init; }

            public void Deconstruct(
                out IntPtr Pointer,
                out FreeFormStructureLinkReadStatus Status,
                out int? StructureTypeId,
                out uint? StructureInstanceId)
            {
                Pointer = this.Pointer;
                Status = this.Status;
                StructureTypeId = this.StructureTypeId;
                StructureInstanceId = this.StructureInstanceId;
            }
        }
        /// <summary>
        /// Equality is the synthesized record equality, which compares the Values array by
        /// reference. Two frames whose arrays hold the same numbers but are different arrays are
        /// unequal.
        /// </summary>
        private readonly record struct FreeFormStructureDirectionsFrame : IEquatable<FreeFormStructureDirectionsFrame>
        {
            public FreeFormStructureDirectionsFrame(
                IntPtr Pointer,
                int? Count,
                int[] Values)
            {
                this.Pointer = Pointer;
                this.Count = Count;
                this.Values = Values;
            }

            public IntPtr Pointer { get; init; }
            /// <summary>
            /// Count is nullable and stored apart from Values, so a frame can hold a count while
            /// Values is null or of another length.
            /// </summary>
            public int? Count { get; init; }
            public int[] Values { get; init; }

            public void Deconstruct(
                out IntPtr Pointer,
                out int? Count,
                out int[] Values)
            {
                Pointer = this.Pointer;
                Count = this.Count;
                Values = this.Values;
            }
        }

        /// <summary>
        /// Groups the link slots with the two direction lists. Links compares by array reference
        /// under record equality, and the two direction frames compare with their own equality.
        /// </summary>
        private readonly record struct FreeFormStructureLinksFrame : IEquatable<FreeFormStructureLinksFrame>
        {
            public FreeFormStructureLinksFrame(
                IntPtr LinksPointer,
                int? LinkSlotCount,
                FreeFormStructureLinkFrame[] Links,
                FreeFormStructureDirectionsFrame Supporting,
                FreeFormStructureDirectionsFrame SupportedBy)
            {
                this.LinksPointer = LinksPointer;
                this.LinkSlotCount = LinkSlotCount;
                this.Links = Links;
                this.Supporting = Supporting;
                this.SupportedBy = SupportedBy;
            }

            public IntPtr LinksPointer { get; init; }
            public int? LinkSlotCount { get; init; }
            public FreeFormStructureLinkFrame[] Links { get; init; }
            public FreeFormStructureDirectionsFrame Supporting { get; init; }
            public FreeFormStructureDirectionsFrame SupportedBy { get; init; }

            public void Deconstruct(
                out IntPtr LinksPointer,
                out int? LinkSlotCount,
                out FreeFormStructureLinkFrame[] Links,
                out FreeFormStructureDirectionsFrame Supporting,
                out FreeFormStructureDirectionsFrame SupportedBy)
            {
                LinksPointer = this.LinksPointer;
                LinkSlotCount = this.LinkSlotCount;
                Links = this.Links;
                Supporting = this.Supporting;
                SupportedBy = this.SupportedBy;
            }
        }
        /// <summary>
        /// Snapshot of a golf cart binding plus the pointers and nullable counts of its local
        /// connection and local actor collections.
        /// </summary>
        private readonly record struct GolfCartOccupantsBinding : IEquatable<GolfCartOccupantsBinding>
        {
            public GolfCartOccupantsBinding(
                GolfCartBinding Cart,
                IntPtr LocalConnectionsPointer,
                int? LocalConnectionCount,
                IntPtr LocalActorsPointer,
                int? LocalActorCount)
            {
                this.Cart = Cart;
                this.LocalConnectionsPointer = LocalConnectionsPointer;
                this.LocalConnectionCount = LocalConnectionCount;
                this.LocalActorsPointer = LocalActorsPointer;
                this.LocalActorCount = LocalActorCount;
            }

            public GolfCartBinding Cart { get; init; }
            public IntPtr LocalConnectionsPointer { get; init; }
            public int? LocalConnectionCount { get; init; }
            public IntPtr LocalActorsPointer { get; init; }
            public int? LocalActorCount { get; init; }

            public void Deconstruct(
                out GolfCartBinding Cart,
                out IntPtr LocalConnectionsPointer,
                out int? LocalConnectionCount,
                out IntPtr LocalActorsPointer,
                out int? LocalActorCount)
            {
                Cart = this.Cart;
                LocalConnectionsPointer = this.LocalConnectionsPointer;
                LocalConnectionCount = this.LocalConnectionCount;
                LocalActorsPointer = this.LocalActorsPointer;
                LocalActorCount = this.LocalActorCount;
            }
        }

        private readonly partial struct GolfCartOccupantSlotValues : IEquatable<GolfCartOccupantSlotValues>
        {
            /// <summary>
            /// Each slot value is a nullable flag, pointer or id plus a reference status and
            /// binding, so a slot can record which parts were read and which were not.
            /// </summary>
            public GolfCartOccupantSlotValues(
                bool? LocalConnected,
                bool? HasLocalActor,
                IntPtr ActorPointer,
                ulong? NetworkId,
                GolfCartSlotReferenceStatus ReferenceStatus,
                VehicleEntityBinding ReferenceBinding)
            {
                this.LocalConnected = LocalConnected;
                this.HasLocalActor = HasLocalActor;
                this.ActorPointer = ActorPointer;
                this.NetworkId = NetworkId;
                this.ReferenceStatus = ReferenceStatus;
                this.ReferenceBinding = ReferenceBinding;
            }

            public bool? LocalConnected { get; init; }
            public bool? HasLocalActor { get; init; }
            public IntPtr ActorPointer { get; init; }
            public ulong? NetworkId { get; init; }
            public GolfCartSlotReferenceStatus ReferenceStatus { get; init; }
            private readonly VehicleEntityBinding elt;
        }
}
