/*
 * Nested state types that PlayerInventoryEnforcement uses for equipment intents, held-only item
 * hooks and swimming stows, plus a record for one frame of craft effects. HeldRoutine and HeldCall
 * hold per-coroutine and per-call state for hooked held-item methods, and each call links to its
 * parent. HeldOnlyIntent fixes its request at creation and captures an identity for its donor
 * item, which is rechecked before the donor is handed out.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes;
using global::Sons.Inventory;
using TheForest.Items.Special;
using UnityEngine;

namespace Dortelio.Sons;

public sealed partial class PlayerInventoryEnforcement : IDisposable {
    public sealed partial class EquipmentIntent {
        /// <summary>
        /// Refreshes the intent through its owner. An exception during the refresh becomes the
        /// Unconfirmed state with the message in Detail instead of propagating.
        /// </summary>
        public EquipmentIntentState ReadState() {
            if (!Owner.OnThread) throw new InvalidOperationException("Read equipment intent on its game thread.");
            try { Owner.RefreshEquipmentIntent(this); }
            catch (Exception e) { StateValue = EquipmentIntentState.Unconfirmed; Detail = "Equipment receipt lost its native source lifetime: " + e.Message; }
            return StateValue;
        }

        /// <summary>
        /// Settled, Refused and Unconfirmed are terminal; any other state is not.
        /// </summary>
        internal bool Terminal => StateValue is EquipmentIntentState.Settled or EquipmentIntentState.Refused or EquipmentIntentState.Unconfirmed;
    }

    internal enum HeldHook {
        Lift, PutDown, Remove, DropAll, Infinite, FullLoad,
        LiftRoutine, RendererRoutine, SpawnRoutine, ForcedDrop
    }

    internal sealed class HeldRoutine {
        internal Il2CppObjectBase Instance;
        internal HeldOnlyItemController Controller;
        internal HeldOnlySource Source;
        internal HeldHook Kind;
        internal int Phase, NextPhase, DropIndex;
        internal bool Running, Done, SpawnCaptured;
        internal GameObject Target;
        internal float Delay;
        internal ItemInstance Outgoing;
        internal PlayerHeldOnlyAuthority.RepresentativeIdentity OutgoingIdentity;
        internal PlayerInventoryBaseline.Entry OutgoingState;
    }

    internal sealed class HeldCall {
        /// <summary>
        /// Points to the enclosing hooked call, so nested calls form a chain back to the outermost
        /// entry.
        /// </summary>
        internal HeldCall Parent;
        internal HeldOnlyItemController Controller;
        internal HeldOnlySource Source;
        internal HeldHook Kind;
        internal HeldRoutine Routine;
        internal bool Entry, CreatedDelay;
        internal int BeforeCount;
    }

    private readonly record struct EquipmentWriterState(
        bool Entered, EquipmentTransfer Operation);
    /// <summary>
    /// StoredDrop defaults to null when a removal carries no drop.
    /// </summary>
    private readonly record struct RemovalWriterState(
        bool Entered, EquipmentTransfer Operation,
        PlayerInventoryEnforcement CraftGuard, bool CraftAdmitted,
        Inventory.StoredDrop Drop = null);

    public sealed class HeldOnlyIntent {
        internal readonly ItemInstance Donor;
        internal readonly GameObject PreSpawned;
        internal readonly PlayerHeldOnlyAuthority.RepresentativeIdentity Identity;
        public ulong Sequence { get; }
        public PlayerHeldOnlyAuthority.MutationKind Kind { get; }
        public int ItemId { get; }
        public bool Drop { get; }
        public bool Fake { get; }
        public bool EquipPrevious { get; }
        public float Delay { get; }
        public bool InfiniteHack { get; }
        public bool PlaceFullLoadHack { get; }
        public bool RequiresLifeOwner { get; }

        internal HeldOnlyIntent(
            ulong sequence, PlayerHeldOnlyAuthority.MutationKind kind, int id,
            ItemInstance donor, bool drop, bool fake, bool equipPrevious,
            GameObject preSpawned, float delay, bool infinite, bool full,
            bool requiresLifeOwner) {
            Sequence = sequence; Kind = kind; ItemId = id; Donor = donor;
            Drop = drop; Fake = fake; EquipPrevious = equipPrevious;
            PreSpawned = preSpawned; Delay = delay; InfiniteHack = infinite;
            PlaceFullLoadHack = full; RequiresLifeOwner = requiresLifeOwner;
            // An identity is created only for a non-null donor, so an intent without a donor never
            // returns one from TryReadExactLiftDonor.
            if (donor != null) Identity = new(donor);
        }

        /// <summary>
        /// Returns the donor only while it still matches the identity captured
        /// when this intent was created.
        /// </summary>
        public bool TryReadExactLiftDonor(out ItemInstance donor) {
            donor = null; if (Identity?.Matches(Donor) != true) return false;
            donor = Donor; return true;
        }
    }

    private sealed class SourceItem(PlayerInventoryBaseline.Entry entry, ItemInstance instance) {
        internal readonly PlayerInventoryBaseline.Entry Entry = entry;
        internal readonly ItemInstance Instance = instance;
        /// <summary>
        /// Starts at the baseline entry's quantity and can change independently of the entry.
        /// </summary>
        internal int Quantity = entry.Quantity;
    }

    private sealed class SwimmingStow(SourceItem item, int slot, string modules) {
        internal readonly SourceItem Item = item; internal readonly int Slot = slot;
        internal readonly string Modules = modules; internal bool Captured;
        internal EquipmentIntent Intent;
    }
}

/// <summary>
/// Craft-effect frame that carries the same bridge identity fields as a consumption receipt
/// (migration id, generation, network id, baseline fingerprint) plus the recipe fingerprint,
/// request and transaction. Rows is a slice of craft counters located by Offset within Total.
/// </summary>
internal readonly record struct CraftEffectFrame(
    Guid MigrationId, ulong Generation, ulong NetworkId,
    string BaselineFingerprint, string RecipeFingerprint,
    ulong Request, ulong Transaction, bool IsReceipt, bool RecipeWasNew,
    int Total, int Offset, CraftCounter[] Rows);
