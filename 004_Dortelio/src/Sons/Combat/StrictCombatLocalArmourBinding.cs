/*
 * Binds a client to the armour it owned at the start of a life. TryCreate accepts only an alive,
 * provisioned observation whose pieces are all unbroken and whose native slots, order and
 * identities agree with the owned pieces; that owned state and snapshot become the baseline.
 * Matches checks a later owned state and snapshot against the baseline in the same life.
 * TryCompleteBreak records a slot as broken, but only once the new snapshot shows that slot
 * emptied. CanRetainNativeForNextLife decides whether the same native armour may carry over into
 * the next life generation. Each check sets a status before every step, so a failure reports the
 * step that failed, and once retired the binding fails every check.
 */
using System;
using System.Threading;

namespace Dortelio.Sons.Combat
{
    public sealed class StrictCombatLocalArmourBinding
    {
        /// <summary>
        /// Holds 0 or 1. Retire writes it with Interlocked and IsRetired reads it with Volatile.
        /// </summary>
        private int _retired;
        /// <summary>
        /// One bit per native slot number, not per resource index, for each break this binding has
        /// confirmed. Only TryCompleteBreak sets bits, and it never clears them.
        /// </summary>
        private uint _completedBreakSlots;

        private StrictCombatLocalArmourBinding(
            StrictCombatClient owner,
            StrictCombatOwnedArmourState owned,
            StrictCombatArmourSnapshot native)
        {
            Owner = owner;
            InitialState = owned;
            Original = native;
        }

        internal StrictCombatClient Owner { get; }
        internal StrictCombatArmourSnapshot Original { get; }
        internal StrictCombatOwnedArmourState InitialState { get; }
        public bool IsRetired { get { return Volatile.Read(ref _retired) != 0; } }
        public StrictCombatBinding Binding { get { return Original.Binding; } }
        public ulong LifeGeneration { get { return Original.ServerState.LifeGeneration; } }
        public int ResourceCount { get { return InitialState.Count; } }

        internal static bool TryCreate(
            StrictCombatClient owner,
            StrictCombatOwnedArmourState owned,
            StrictCombatArmourSnapshot native,
            out StrictCombatLocalArmourBinding binding,
            out StrictCombatArmourBindingStatus status)
        {
            binding = null;
            status = StrictCombatArmourBindingStatus.Unavailable;
            if (owner is null
                || !ValidateObservation(owner, owned, native, out status))
            {
                return false;
            }

            // A binding can only start on a living player; any other stage of a started life
            // reports LifeChanged.
            status = StrictCombatArmourBindingStatus.LifeChanged;
            if (native.ServerState.LifeStage != StrictCombatLifeStage.Alive)
            {
                return false;
            }

            // Creation demands that every owned piece is unbroken and that no break is recorded
            // yet. The same snapshot is passed as both original and current because no earlier
            // baseline exists.
            if (!ValidateResources(owned, native, true, 0u, out status)
                || !ValidateNativeIdentities(native, native, owned, 0u, out status))
            {
                return false;
            }

            binding = new StrictCombatLocalArmourBinding(owner, owned, native);
            status = StrictCombatArmourBindingStatus.Success;
            return true;
        }

        internal bool Matches(
            StrictCombatOwnedArmourState owned,
            StrictCombatArmourSnapshot current,
            out StrictCombatArmourBindingStatus status)
        {
            // Uses the break bits recorded so far, so slots broken earlier must still read as
            // empty.
            return Matches(owned, current, _completedBreakSlots, out status);
        }

        internal bool CanRetainNativeForNextLife(
            StrictCombatArmourSnapshot current,
            out StrictCombatArmourBindingStatus status)
        {
            // Any exception raised while reading the snapshots is reported as Failed instead of
            // being thrown.
            try
            {
                status = StrictCombatArmourBindingStatus.Retired;
                if (IsRetired
                    || !ValidateObservation(Owner, InitialState, current, out status))
                {
                    return false;
                }

                status = StrictCombatArmourBindingStatus.LifeChanged;
                // The new life must be exactly one generation later: a baseline of 5 only accepts
                // 6. A baseline of 0 or ulong.MaxValue is refused, so the +1 cannot wrap.
                if (LifeGeneration == 0ul
                    || LifeGeneration == ulong.MaxValue
                    || current.ServerState.LifeStage != StrictCombatLifeStage.Alive
                    || current.ServerState.LifeGeneration != LifeGeneration + 1ul)
                {
                    return false;
                }

                status = StrictCombatArmourBindingStatus.StaleObservation;
                // Same player object by reference and the same combat binding; a respawned or
                // rebound player counts as a stale observation.
                if (!ReferenceEquals(Original.Player.Player, current.Player.Player)
                    || !Binding.SameBinding(current.Binding))
                {
                    return false;
                }

                status = StrictCombatArmourBindingStatus.LayoutMismatch;
                // The golden multipliers read from the native component must not have changed
                // between the two observations.
                if (!StrictCombatOwnedArmourState.SameFloat(
                        Original.GoldenGeneralMultiplier,
                        current.GoldenGeneralMultiplier)
                    || !StrictCombatOwnedArmourState.SameFloat(
                        Original.GoldenDemonicMultiplier,
                        current.GoldenDemonicMultiplier))
                {
                    return false;
                }

                // A local copy keeps the loop and the identity check on one set of break bits.
                uint completedBreakSlots = _completedBreakSlots;
                for (int index = 0; index < ResourceCount; index++)
                {
                    status = StrictCombatArmourBindingStatus.ResourceMismatch;
                    if (!InitialState.TryGetPiece(index, out StrictCombatArmourResource resource)
                        || !Original.TryGetSlot(resource.Slot, out StrictCombatArmourSlotSnapshot first)
                        || !current.TryGetSlot(resource.Slot, out StrictCombatArmourSlotSnapshot second))
                    {
                        return false;
                    }

                    // A slot broken earlier must still be empty, meaning not equipped and item id
                    // 0. Any other owned slot must still hold the same item with a nonzero
                    // instance id.
                    if ((completedBreakSlots & (1u << resource.Slot)) != 0u)
                    {
                        if (second.IsEquipped || second.ItemId != 0)
                        {
                            return false;
                        }
                    }
                    else if (!second.IsEquipped
                        || !second.HasInstance
                        || second.InstanceId == 0u
                        || second.ItemId != resource.ItemId)
                    {
                        return false;
                    }

                    status = StrictCombatArmourBindingStatus.LayoutMismatch;
                    // The slot's order index must be the same as in the original snapshot, and the
                    // order table must still map that index back to this slot.
                    if (second.OrderIndex != first.OrderIndex
                        || !current.TryGetOrderSlot(second.OrderIndex, out int slot)
                        || slot != resource.Slot)
                    {
                        return false;
                    }
                }

                // Extra equipped slots are checked against the baseline owned state, since no new
                // owned state is supplied for a next-life check.
                if (!ValidateNoExtraPieces(InitialState, current, out status)
                    || !ValidateNativeIdentities(
                        Original,
                        current,
                        InitialState,
                        completedBreakSlots,
                        out status))
                {
                    return false;
                }

                // Retirement is read again at the end, so a Retire that happened during the checks
                // still makes the call fail.
                status = IsRetired ? StrictCombatArmourBindingStatus.Retired : StrictCombatArmourBindingStatus.Success;
                return status == StrictCombatArmourBindingStatus.Success;
            }
            catch (Exception)
            {
                status = StrictCombatArmourBindingStatus.Failed;
                return false;
            }
        }

        internal bool HasCompletedBreak(int resourceIndex)
        {
            // Looks up the piece's slot and tests that slot's bit. An out-of-range index gives
            // false.
            return InitialState.TryGetPiece(resourceIndex, out StrictCombatArmourResource resource)
                && (_completedBreakSlots & (1u << resource.Slot)) != 0u;
        }

        internal bool TryCompleteBreak(
            StrictCombatOwnedArmourState owned,
            StrictCombatArmourSnapshot current,
            int resourceIndex,
            out StrictCombatArmourBindingStatus status)
        {
            status = StrictCombatArmourBindingStatus.Retired;
            if (IsRetired)
            {
                return false;
            }

            status = StrictCombatArmourBindingStatus.ResourceMismatch;
            if (!InitialState.TryGetPiece(resourceIndex, out StrictCombatArmourResource resource))
            {
                return false;
            }

            // The break is keyed by slot, so two resource indexes that name the same slot share
            // one bit.
            uint bit = 1u << resource.Slot;
            if ((_completedBreakSlots & bit) != 0u)
            {
                status = StrictCombatArmourBindingStatus.AlreadyBroken;
                return false;
            }

            // The supplied owned state must already mark this piece broken. Otherwise the status
            // stays ResourceMismatch.
            if (owned is null
                || !owned.TryGetPiece(resourceIndex, out StrictCombatArmourResource receipted)
                || !receipted.IsBroken)
            {
                return false;
            }

            // The candidate bits are fully validated before they are stored. If matching fails,
            // _completedBreakSlots is left unchanged.
            uint nextBreakSlots = _completedBreakSlots | bit;
            if (!Matches(owned, current, nextBreakSlots, out status))
            {
                return false;
            }

            // Retirement is checked again so a binding retired during the match cannot still
            // record a break.
            status = StrictCombatArmourBindingStatus.Retired;
            if (IsRetired)
            {
                return false;
            }

            _completedBreakSlots = nextBreakSlots;
            status = StrictCombatArmourBindingStatus.Success;
            return true;
        }

        /// <summary>
        /// Shared by the public Matches and by TryCompleteBreak. It checks an owned state and a
        /// snapshot against the baseline, with a given set of break bits that may include one not
        /// yet committed.
        /// </summary>
        private bool Matches(
            StrictCombatOwnedArmourState owned,
            StrictCombatArmourSnapshot current,
            uint completedBreakSlots,
            out StrictCombatArmourBindingStatus status)
        {
            status = StrictCombatArmourBindingStatus.Retired;
            if (IsRetired)
            {
                return false;
            }

            if (!ValidateObservation(Owner, owned, current, out status))
            {
                return false;
            }

            status = StrictCombatArmourBindingStatus.LifeChanged;
            // Any change of life generation, in either direction, invalidates the binding.
            if (current.ServerState.LifeGeneration != LifeGeneration)
            {
                return false;
            }

            status = StrictCombatArmourBindingStatus.StaleObservation;
            if (!ReferenceEquals(Original.Player.Player, current.Player.Player)
                || !Binding.SameBinding(current.Binding))
            {
                return false;
            }

            status = StrictCombatArmourBindingStatus.ResourceMismatch;
            // An owned state may differ from the baseline only in revision, broken flags and
            // remaining points. Count, golden flag, multipliers and each piece's slot, resource id
            // and item id must match at the same index.
            if (owned.Count != ResourceCount
                || owned.Golden != InitialState.Golden
                || !StrictCombatOwnedArmourState.SameFloat(
                    owned.GeneralMultiplier,
                    InitialState.GeneralMultiplier)
                || !StrictCombatOwnedArmourState.SameFloat(
                    owned.DemonicMultiplier,
                    InitialState.DemonicMultiplier))
            {
                return false;
            }

            for (int index = 0; index < ResourceCount; index++)
            {
                if (!InitialState.TryGetPiece(index, out StrictCombatArmourResource first)
                    || !owned.TryGetPiece(index, out StrictCombatArmourResource second)
                    || first.Slot != second.Slot
                    || first.ResourceId != second.ResourceId
                    || first.ItemId != second.ItemId)
                {
                    return false;
                }
            }

            status = StrictCombatArmourBindingStatus.LayoutMismatch;
            if (!StrictCombatOwnedArmourState.SameFloat(
                    Original.GoldenGeneralMultiplier,
                    current.GoldenGeneralMultiplier)
                || !StrictCombatOwnedArmourState.SameFloat(
                    Original.GoldenDemonicMultiplier,
                    current.GoldenDemonicMultiplier)
                || !ValidateResources(owned, current, false, completedBreakSlots, out status)
                || !ValidateNativeIdentities(
                    Original,
                    current,
                    owned,
                    completedBreakSlots,
                    out status))
            {
                return false;
            }

            status = IsRetired ? StrictCombatArmourBindingStatus.Retired : StrictCombatArmourBindingStatus.Success;
            return status == StrictCombatArmourBindingStatus.Success;
        }

        internal void Retire()
        {
            Interlocked.Exchange(ref _retired, 1);
        }

        /// <summary>
        /// Checks, in order: an owned state exists and is provisioned, the native snapshot and
        /// player are present, the snapshot belongs to this owner by reference, the life has
        /// started, and the native component is enabled and active in the hierarchy.
        /// </summary>
        private static bool ValidateObservation(
            StrictCombatClient owner,
            StrictCombatOwnedArmourState owned,
            StrictCombatArmourSnapshot native,
            out StrictCombatArmourBindingStatus status)
        {
            status = StrictCombatArmourBindingStatus.StateUnavailable;
            if (owned is null)
            {
                return false;
            }

            status = StrictCombatArmourBindingStatus.Unprovisioned;
            if (!owned.IsProvisioned)
            {
                return false;
            }

            status = StrictCombatArmourBindingStatus.NativeStateUnavailable;
            if (native is null || native.Player is null || native.Player.Player == null || native.Native == null)
            {
                return false;
            }

            status = StrictCombatArmourBindingStatus.StaleObservation;
            if (!ReferenceEquals(owner, native.Player.Owner))
            {
                return false;
            }

            status = StrictCombatArmourBindingStatus.LifeChanged;
            if (native.ServerState.LifeGeneration == 0ul
                || native.ServerState.LifeStage == StrictCombatLifeStage.Uninitialized)
            {
                return false;
            }

            status = StrictCombatArmourBindingStatus.NativeStateUnavailable;
            if (!native.IsEnabled || !native.ActiveInHierarchy)
            {
                return false;
            }

            status = StrictCombatArmourBindingStatus.Success;
            return true;
        }

        /// <summary>
        /// Checks each owned piece, in owned order, against its native slot, then rejects native
        /// slots holding armour that is not owned.
        /// </summary>
        private static bool ValidateResources(
            StrictCombatOwnedArmourState owned,
            StrictCombatArmourSnapshot native,
            bool requireUnbroken,
            uint completedBreakSlots,
            out StrictCombatArmourBindingStatus status)
        {
            int lastOrder = -1;
            for (int index = 0; index < owned.Count; index++)
            {
                status = StrictCombatArmourBindingStatus.ResourceMismatch;
                if (!owned.TryGetPiece(index, out StrictCombatArmourResource resource))
                {
                    return false;
                }

                if (requireUnbroken && resource.IsBroken)
                {
                    status = StrictCombatArmourBindingStatus.AlreadyBroken;
                    return false;
                }

                if (!native.TryGetSlot(resource.Slot, out StrictCombatArmourSlotSnapshot slot))
                {
                    return false;
                }

                // A slot with its break bit set must belong to a piece marked broken and be empty;
                // every other slot must be equipped with the owned item and a nonzero instance.
                if ((completedBreakSlots & (1u << resource.Slot)) != 0u)
                {
                    if (!resource.IsBroken
                        || slot.IsEquipped
                        || slot.ItemId != 0)
                    {
                        return false;
                    }
                }
                else if (!slot.IsEquipped
                    || !slot.HasInstance
                    || slot.InstanceId == 0u
                    || slot.ItemId != resource.ItemId)
                {
                    return false;
                }

                status = StrictCombatArmourBindingStatus.LayoutMismatch;
                // Native order indexes must rise strictly in owned order and stay below
                // OrderCount, with the order table pointing back to the slot. Indexes 0, 2, 5
                // pass; 0, 2, 2 fail.
                if (slot.OrderIndex <= lastOrder
                    || slot.OrderIndex >= native.OrderCount
                    || !native.TryGetOrderSlot(slot.OrderIndex, out int orderSlot)
                    || orderSlot != resource.Slot)
                {
                    return false;
                }
                lastOrder = slot.OrderIndex;

                status = StrictCombatArmourBindingStatus.ResourceMismatch;
                // No two pieces may share a nonzero native instance id. Zero ids, as on emptied
                // slots, are not compared.
                for (int prior = 0; prior < index; prior++)
                {
                    if (!owned.TryGetPiece(prior, out StrictCombatArmourResource other)
                        || !native.TryGetSlot(other.Slot, out StrictCombatArmourSlotSnapshot priorSlot)
                        || (priorSlot.InstanceId != 0u
                            && slot.InstanceId != 0u
                            && priorSlot.InstanceId == slot.InstanceId))
                    {
                        return false;
                    }
                }
            }

            return ValidateNoExtraPieces(owned, native, out status);
        }

        private static bool ValidateNoExtraPieces(
            StrictCombatOwnedArmourState owned,
            StrictCombatArmourSnapshot native,
            out StrictCombatArmourBindingStatus status)
        {
            status = StrictCombatArmourBindingStatus.ResourceMismatch;
            // A slot is occupied if it is equipped or has an instance. Exactly one owned piece
            // must name each occupied slot, so duplicate slot entries in the owned state also
            // fail.
            for (int slot = 0; slot < native.SlotCount; slot++)
            {
                if (!native.TryGetSlot(slot, out StrictCombatArmourSlotSnapshot snapshot))
                {
                    return false;
                }

                if (!snapshot.IsEquipped && !snapshot.HasInstance)
                {
                    continue;
                }

                int ownedCount = 0;
                for (int index = 0; index < owned.Count; index++)
                {
                    if (owned.TryGetPiece(index, out StrictCombatArmourResource resource)
                        && resource.Slot == snapshot.Slot)
                    {
                        ownedCount++;
                    }
                }

                if (ownedCount != 1)
                {
                    return false;
                }
            }

            status = StrictCombatArmourBindingStatus.Success;
            return true;
        }

        /// <summary>
        /// Native layout is compared first. Each piece is then compared as broken or intact
        /// depending on its slot bit, and any exception is reported as Failed.
        /// </summary>
        private static bool ValidateNativeIdentities(
            StrictCombatArmourSnapshot original,
            StrictCombatArmourSnapshot current,
            StrictCombatOwnedArmourState owned,
            uint completedBreakSlots,
            out StrictCombatArmourBindingStatus status)
        {
            try
            {
                status = StrictCombatArmourBindingStatus.LayoutMismatch;
                if (!original.Native.HasSameLayout(current.Native))
                {
                    return false;
                }

                status = StrictCombatArmourBindingStatus.ResourceMismatch;
                for (int index = 0; index < owned.Count; index++)
                {
                    if (!owned.TryGetPiece(index, out StrictCombatArmourResource resource))
                    {
                        return false;
                    }

                    bool identityMatches = (completedBreakSlots & (1u << resource.Slot)) != 0u
                        ? original.Native.HasSameBrokenPiece(current.Native, resource.Slot)
                        : original.Native.HasSamePiece(current.Native, resource.Slot);
                    if (!identityMatches)
                    {
                        return false;
                    }
                }

                status = StrictCombatArmourBindingStatus.Success;
                return true;
            }
            catch (Exception)
            {
                status = StrictCombatArmourBindingStatus.Failed;
                return false;
            }
        }
    }
}
