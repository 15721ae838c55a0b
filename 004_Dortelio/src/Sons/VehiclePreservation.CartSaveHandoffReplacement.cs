/*
 * Moves a cart's local world-item save registration from a destroyed source attachment to a
 * replacement, then re-enables saving and the native writers. The public steps must run in order:
 * Prepared, Bound, KnownValuesRestored, SavingResumed, WritersResumed. A cancelled handoff instead
 * goes from Cancelled straight to writer resumption. Each step checks the registry, session and
 * thread through RequireRegistry and FindSlot, then sets the stage to Unconfirmed before its main
 * mutation. A failure after that quarantines writers and stores a result that blocks later steps;
 * an earlier failure is only reported as rejected. Record equality on CartSaveRecord proves that
 * the reserved record still equals the captured snapshot.
 */
using Endnight.Types;
using RedLoader;
using HarmonyLib;
using UnityEngine;
using System;
using System.Linq;
using System.Text.Json;
using System.Numerics;
using System.Reflection;
using System.Collections.Concurrent;

namespace Dortelio.Sons;

public static partial class VehiclePreservation {
    public sealed partial class CartSaveHandoff {
        /// <summary>
        /// Points the replacement's saver at the record reserved from the source, so the cart keeps
        /// its save identity. Saving stays paused. The source entity and saver must already be
        /// destroyed, and the stage must be Prepared.
        /// </summary>
        public VehicleSaveHandoffResult TryBindReplacement(BoltEntity replacement) {
            if (!Enter()) return Rejected("Replacement binding requires the selected game thread without reentry.");
            bool attempted = false;
            try {
                // Any stored terminal result, whether confirmed or quarantined, ends binding for
                // this handoff.
                if (_terminalResult != null) return Rejected("A completed or unconfirmed handoff cannot bind another replacement.");
                Require(Stage == VehicleSaveHandoffStage.Prepared, "The save handoff is not prepared.");
                RequireRegistry();
                Require(!Live(_source.Entity) && !Live(_source.Saver), "Source entity and saver must be destroyed, not merely detached or disabled.");
                var next = new Binding(replacement);
                // A parked occupant set means the occupants are waiting on a logical replacement.
                // Staging it is the first mutation, so the attempt counts as unconfirmed from here
                // on.
                bool occupiedLogicalReplacement = _occupants?.IsParked ?? false;
                if (occupiedLogicalReplacement) {
                    _occupants.StageReplacement(next); attempted = true; Stage = VehicleSaveHandoffStage.Unconfirmed;
                }
                RequireLifecycleCart(next);
                // When occupants exist, only their precreated target is accepted: same native
                // entity pointer and same id.
                if (_occupants != null) {
                    Require(next.Entity.Pointer == _occupants.Target.Entity.Pointer && next.Id == _occupants.Target.Id, "Only the exact precreated occupied replacement can receive this save reservation.");
                }
                // The id must differ from the source's, because the source is gone and this must
                // be a new attachment.
                Require(next.Entity.isOwner && next.Id != _source.Id && next.Prefab == _source.Prefab, "Replacement must be a new owned attachment of the exact source prefab.");
                Require(next.Saver._ignorePosition == _ignorePosition && next.Saver._ignoreRotation == _ignoreRotation, "Replacement save transform policy differs from the source.");
                // Proves that nothing wrote to the reserved record since the snapshot was taken.
                Require(ReadCartSaveRecord(_reservedRecord) == _snapshot, "Reserved save record was changed.");
                // New writers are held only when there was no occupant set or the occupants were
                // parked. Otherwise the hold created earlier for the precreated target must
                // already be suspended.
                if (_occupants == null || occupiedLogicalReplacement) {
                    _replacementWriters = new CartWriterHold(next, false);
                    _sourceWriters.RequireCompatible(_replacementWriters);
                } else {
                    _replacementWriters.RequireSuspended();
                }
                // From here on a failure leaves native state uncertain, so Failed quarantines and
                // stores a terminal result.
                attempted = true; Stage = VehicleSaveHandoffStage.Unconfirmed;
                if (_occupants == null || occupiedLogicalReplacement) _replacementWriters.Suspend();
                if (occupiedLogicalReplacement) _occupants.BindAfterRetirement(next);
                _replacementValues.ValidateReplacement(next);
                Binding boundProxy;
                // In this branch the native registration already reused the reserved record. That
                // is accepted only if the slot, the save-active flag and the binding still match;
                // saving is then switched off.
                if (next.Saver._itemState.Pointer == _reservedRecord.Pointer) {
                    var slot = FindSlot(_snapshot, next.Saver);
                    Require(_records[slot].Pointer == _reservedRecord.Pointer && next.Saver._saveActive == _saveActive && next.Matches() && !_reentered, "Native replacement registration does not match the reservation.");
                    next.Saver.SetSaveActive(false);
                } else {
                    // The game gave the replacement a fresh record, which must be discarded and
                    // swapped for the reserved one.
                    RequireReservedSlot();
                    var fresh = ReadCartSaveRecord(next.Saver._itemState);
                    // The fresh record must have a different name from the snapshot but the same
                    // ItemId. That keeps FindSlot from matching two slots for one identity.
                    Require(fresh.Name != _snapshot.Name && fresh.ItemId == _snapshot.ItemId, "Replacement does not have a distinct temporary save identity of the same item type.");
                    var index = FindSlot(fresh, next.Saver);
                    var original = _records[index];
                    var observed = ReadCartSaveRecord(original);
                    var pose = next.Saver.transform;
                    // The with expression copies observed's pose into fresh, so the equality
                    // compares every other field. The pose is then checked separately against the
                    // live transform. DataLength of -1 together with the equal fields shows an
                    // untouched, unsaved registration that is safe to drop.
                    Require(original.Pointer != next.Saver._itemState.Pointer && fresh.DataLength == -1 && observed == fresh with { Position = observed.Position, Rotation = observed.Rotation } && observed.Position == V(pose.position) && observed.Rotation == V(pose.eulerAngles), "Replacement save slot is not a fresh, unsaved registration; it cannot be discarded.");
                    Require(next.Matches() && !_reentered, "Replacement changed before save binding.");
                    next.Saver.SetSaveActive(false);
                    // Unregistering can shift list indexes, so the reserved slot is searched again
                    // afterwards rather than reusing an earlier index.
                    _manager.UnregisterItemInternal(next.Saver, true);
                    var reserved = RequireReservedSlot();
                    // The saver takes the reserved record and the reserved slot's saver entry.
                    // This makes the reserved slot owned by the replacement.
                    next.Saver._itemState = _reservedRecord; _savers[reserved] = next.Saver;
                }
                // A fresh binding is read after the native changes, so later checks see the
                // current state rather than values cached before the swap.
                boundProxy = new Binding(replacement);
                _occupants?.RebindTarget(boundProxy);
                RequireSaveHandoffCart(boundProxy);
                var finalSlot = FindSlot(_snapshot, boundProxy.Saver);
                // Readback: the replacement must own the reserved slot, hold that record, still be
                // inactive for saving, and the record must still equal the snapshot.
                Require(_records[finalSlot].Pointer == _reservedRecord.Pointer && boundProxy.Saver._itemState.Pointer == _reservedRecord.Pointer && !boundProxy.Saver._saveActive && ReadCartSaveRecord(_reservedRecord) == _snapshot && !_reentered, "Replacement save registration readback failed.");
                // The source writers are released only after the replacement writers are rebound.
                // Stage becomes Bound, which is the only stage that allows value restoration.
                _replacement = boundProxy; _replacementWriters.Rebind(boundProxy); _sourceWriters.ReleaseRetired(); Stage = VehicleSaveHandoffStage.Bound;
                return new VehicleSaveHandoffResult(attempted, true, Stage, "Local cart save registration bound; saving remains paused. Restore captured values before resuming saving. Migration is unsupported.");
            } catch (Exception error) { return Failed(attempted, "Cart replacement save binding", error); }
            finally { _busy = false; }
        }

        /// <summary>
        /// Writes the captured cart, body and transform values onto the bound replacement. It can
        /// succeed only once, because the stage moves away from Bound.
        /// </summary>
        public VehicleSaveHandoffResult TryRestoreReplacementKnownValues() {
            if (!Enter()) return Rejected("Value restoration requires the selected game thread without reentry.");
            bool attempted = false;
            try {
                Require(_terminalResult == null, "A completed or unconfirmed handoff cannot restore values.");
                Require(Stage == VehicleSaveHandoffStage.Bound && _replacement != null, "A freshly bound replacement is required; value restoration is single-use.");
                RequireBoundReplacement();
                // Destinations are validated before the attempt is marked, so a bad target is only
                // a rejection.
                var destinations = _replacementValues.ValidateReplacement(_replacement);
                Require(!_reentered, "Reentry occurred before value restoration.");
                attempted = true; Stage = VehicleSaveHandoffStage.Unconfirmed;
                _replacementValues.Restore(_replacement, destinations);
                _sourceWriters.RestoreLocalState(_replacementWriters);
                // Checks again after writing, so that restoring values did not disturb the save
                // registration or the writer suspension.
                RequireBoundReplacement();
                RequireSaveInputs(_replacement);
                Stage = VehicleSaveHandoffStage.KnownValuesRestored;
                return new VehicleSaveHandoffResult(true, true, Stage, "Captured cart/body/transform values restored on the new attachment. Saving and vehicle remain paused; complete migration remains unsupported.");
            } catch (Exception error) { return Failed(attempted, "Cart replacement value restoration", error); }
            finally { _busy = false; }
        }

        /// <summary>
        /// Restores the source's original save-active flag on the replacement. A repeat call after
        /// success returns the same stored result.
        /// </summary>
        public VehicleSaveHandoffResult TryResumeReplacementSaving() {
            if (!Enter()) return Rejected("Save resumption requires the selected game thread without reentry.");
            bool attempted = false;
            try {
                // A successful resume leaves Stage at SavingResumed, so its stored result is
                // returned again. Any other terminal result means cancellation or quarantine.
                if (_terminalResult != null) return Stage == VehicleSaveHandoffStage.SavingResumed ? _terminalResult : Rejected("A cancelled or unconfirmed handoff cannot resume saving.");
                Require(Stage == VehicleSaveHandoffStage.KnownValuesRestored && _replacement != null, "The bound replacement's captured values have not been restored.");
                RequireBoundReplacement();
                _replacementValues.RequireRestored(_replacement);
                RequireSaveInputs(_replacement);
                Require(!_reentered, "Reentry occurred before save resumption.");
                attempted = true; Stage = VehicleSaveHandoffStage.Unconfirmed;
                // Serialization is allowed before the save-active flag is set, so the saver can
                // write as soon as it is active.
                _replacementWriters.SerializeAllowed = true;
                _replacement.Saver.SetSaveActive(_saveActive);
                Require(_replacement.Matches() && _replacement.Saver._saveActive == _saveActive && !_reentered, "Replacement save-active readback failed.");
                Stage = VehicleSaveHandoffStage.SavingResumed;
                // This confirmed terminal result is what ResumeWriters requires before it can
                // resume the replacement's writers.
                return _terminalResult = new VehicleSaveHandoffResult(true, true, Stage, "Original save-active policy restored. Vehicle remains inactive/frozen; explicitly resume supported writers after the caller's remaining barriers are satisfied.");
            } catch (Exception error) { return Failed(attempted, "Cart saving resumption", error); }
            finally { _busy = false; }
        }

        /// <summary>
        /// Shared precondition for the steps after binding: same registry, unchanged replacement,
        /// writers suspended, reserved slot still owned and saving still off.
        /// </summary>
        private void RequireBoundReplacement() {
            RequireRegistry();
            Require(_replacement != null && _replacement.Matches(), "Replacement attachment changed.");
            _replacementWriters.RequireSuspended();
            RequireSaveHandoffCart(_replacement);
            var slot = FindSlot(_snapshot, _replacement.Saver);
            Require(_records[slot].Pointer == _reservedRecord.Pointer && _replacement.Saver._itemState.Pointer == _reservedRecord.Pointer && ReadCartSaveRecord(_reservedRecord) == _snapshot && !_replacement.Saver._saveActive && !_reentered, "Replacement save registration changed or saving resumed before completion.");
        }

        private void RequireSaveInputs(Binding binding) {
            // A position or rotation is compared only when its ignore flag is off. Power passes
            // through Finite before it is compared with the captured source power.
            Require(binding.Saver._ignorePosition == _ignorePosition && binding.Saver._ignoreRotation == _ignoreRotation && (_ignorePosition || V(binding.Saver.transform.position) == _sourceSavePosition) && (_ignoreRotation || V(binding.Saver.transform.eulerAngles) == _sourceSaveRotation) && Finite(binding.Cart._currentPower) == _sourcePower, "Restore the original serializer pose, power and save policy before enabling replacement saving.");
        }

        private void RequireSource(bool saveActive) {
            // The source must still hold its original record, unchanged, with the expected
            // save-active flag and the same ignore flags.
            Require(_source.Matches() && _source.Saver._itemState.Pointer == _originalLocalState.Pointer && ReadCartSaveRecord(_originalLocalState) == _snapshot && _source.Saver._saveActive == saveActive && _source.Saver._ignorePosition == _ignorePosition && _source.Saver._ignoreRotation == _ignoreRotation && !_reentered, "Original source save state or attachment changed.");
            RequireSaveInputs(_source);
        }

        private void RequireRegistry() {
            RequireContext();
            var life = SaveLifecycle.State;
            // Save and load must both be idle: each Before count equals its After count, and the
            // load count matches the one captured earlier. The manager must also not be loading.
            Require(life.HarmonyPatchesInstalled && life.BeforeSaveCount == life.AfterSaveCount && life.BeforeLoadCount == life.AfterLoadCount && life.BeforeLoadCount == _loadCount && SingletonBehaviour<global::Sons.Save.SaveGameManager>.TryGetInstance(out var manager) && Live(manager) && !manager._loadingInProgress, "Save/load is active, changed, or cannot be observed; save registration cannot be modified.");
            // The session must be the same one that was captured: thread, server role, UDP socket,
            // item manager, save data and the two parallel lists. The lists must be equal in
            // length and hold at most 65536 entries.
            Require(Environment.CurrentManagedThreadId == _thread && BoltNetwork.isServer == _server && _socket != null && !_socket.WasCollected && BoltCore._udpSocket?.Pointer == _socket.Pointer && Live(_manager) && SingletonBehaviour<global::Sons.Inventory.WorldItemManager>.TryGetInstance(out var current) && Live(current) && current.Pointer == _manager.Pointer && _saveData != null && !_saveData.WasCollected && _manager._saveData?.Pointer == _saveData.Pointer && _savers != null && !_savers.WasCollected && _records != null && !_records.WasCollected && _manager._worldItems?.Pointer == _savers.Pointer && _saveData.WorldItemStates?.Pointer == _records.Pointer && _savers.Count == _records.Count && _records.Count <= 65536, "Local save registry/session changed or is outside the supported bound.");
        }

        private int RequireReservedSlot() {
            RequireRegistry();
            // Passing a null owner makes FindSlot accept only a slot whose saver entry is null,
            // meaning the reservation is still unclaimed.
            var index = FindSlot(_snapshot, null);
            Require(_records[index].Pointer == _reservedRecord.Pointer && ReadCartSaveRecord(_reservedRecord) == _snapshot, "Reserved save record changed or was claimed.");
            return index;
        }

        /// <summary>
        /// Returns the single index whose record has the wanted ItemId and an ordinally equal name.
        /// That slot's saver must be the owner, or null when no owner is given. The owner must also
        /// appear exactly once in the saver list.
        /// </summary>
        private int FindSlot(CartSaveRecord wanted, global::Sons.Inventory.WorldItemSaver owner) {
            RequireRegistry();
            int found = -1, ownerCount = 0;
            for (int i = 0; i < _records.Count; i++) {
                var state = _records[i]; var saver = _savers[i];
                Require(state != null && !state.WasCollected, "World-item registry contains an unavailable record.");
                // Counts the owner across every slot, not only the matching one. An owner found at
                // indexes 3 and 7 gives ownerCount 2 and fails below.
                if (owner != null && saver?.Pointer == owner.Pointer) ownerCount++;
                if (state.ItemId == wanted.ItemId && string.Equals(state.ObjectNameId, wanted.Name, StringComparison.Ordinal)) {
                    // A second match fails immediately, so a duplicate identity is never resolved
                    // by picking one.
                    Require(found < 0 && (owner == null ? saver == null : saver?.Pointer == owner.Pointer), "Duplicate or differently owned save identity; no registration will be replaced.");
                    found = i;
                }
            }
            Require(found >= 0 && (owner == null || ownerCount == 1), "Save registration is missing or ambiguous.");
            return found;
        }

        /// <summary>
        /// Reports without changing Stage or any stored result, so the caller may try again.
        /// </summary>
        private VehicleSaveHandoffResult Rejected(string detail) => new(false, false, Stage, detail);

        /// <summary>
        /// Quarantines each writer hold that is set. The staged replacement is quarantined only
        /// while the occupants are parked and have a target.
        /// </summary>
        internal void QuarantineNativeWriters() {
            _sourceWriters?.QuarantineIfHeld();
            _replacementWriters?.QuarantineIfHeld();
            if ((_occupants?.IsParked ?? false) && _occupants.Target != null) _occupants.QuarantineStagedReplacement();
        }

        /// <summary>
        /// An attempted failure quarantines and becomes the stored terminal result, which blocks
        /// every later step. An unattempted failure is returned without being stored.
        /// </summary>
        private VehicleSaveHandoffResult Failed(bool attempted, string operation, Exception error) {
            if (attempted) QuarantineNativeWriters();
            var result = new VehicleSaveHandoffResult(attempted, false, Stage, Failure(operation + (attempted ? " unconfirmed; keep suspended and do not retry" : " rejected"), error));
            if (attempted) _terminalResult = result;
            return result;
        }

        /// <summary>
        /// Valid only for a handoff in the Cancelled stage whose source is intact.
        /// </summary>
        public VehicleSaveHandoffResult TryResumeCancelledSourceWriters() => ResumeWriters(false);

        public VehicleSaveHandoffResult TryResumeReplacementWriters() => ResumeWriters(true);

        /// <summary>
        /// Resumes either the replacement's writers or the cancelled source's writers. The first
        /// attempted outcome is cached in _writerResult and returned on every later call.
        /// </summary>
        private VehicleSaveHandoffResult ResumeWriters(bool replacement) {
            if (!Enter()) return Rejected("Writer resumption requires the selected game thread without reentry.");
            bool attempted = false;
            CartWriterHold active = null;
            try {
                if (_writerResult != null) return _writerResult;
                // Needs a confirmed terminal result from an earlier step.
                Require(_terminalResult?.Confirmed == true, "Save cancellation or replacement save resumption must be confirmed first.");
                RequireRegistry();
                if (replacement) {
                    // The source must be destroyed, so two carts never write for the same save
                    // identity.
                    Require(Stage == VehicleSaveHandoffStage.SavingResumed && _replacement != null && !Live(_source.Entity) && !Live(_source.Saver), "No completed replacement save handoff exists.");
                    active = _replacementWriters;
                    // Only the real owner resumes; a network proxy is refused even when the
                    // binding matches.
                    Require(_replacement.Matches() && _replacement.Entity.isOwner && !_replacement.Cart.IsNetworkProxy, "Only the exact actual owner can resume the replacement cart.");
                    var slot = FindSlot(_snapshot, _replacement.Saver);
                    Require(_records[slot].Pointer == _reservedRecord.Pointer && _replacement.Saver._itemState.Pointer == _reservedRecord.Pointer && _replacement.Saver._saveActive == _saveActive, "Replacement save identity or policy changed before writer resumption.");
                    _replacementValues.RequireRestored(_replacement); RequireSaveInputs(_replacement);
                    // The source hold's captured state must be unchanged when checked against the
                    // replacement and the active hold's components.
                    _sourceWriters.State.RequireUnchanged(_replacement, active.Components);
                } else {
                    Require(Stage == VehicleSaveHandoffStage.Cancelled, "Only an intact cancelled source can resume.");
                    active = _sourceWriters;
                    RequireSource(_saveActive);
                    var slot = FindSlot(_snapshot, _source.Saver);
                    // The cancelled source must still own its original record object, not only a
                    // record with equal contents.
                    Require(_records[slot].Pointer == _originalRecord.Pointer, "Original save registration changed.");
                    _replacementValues.RequireSourceUnchanged(_source);
                    _sourceWriters.State.RequireUnchanged(_source, active.Components);
                }
                active.RequireSuspended();
                Require(!_reentered, "Reentry occurred before writer resumption.");
                attempted = true; Stage = VehicleSaveHandoffStage.Unconfirmed;
                // The radio is resumed before the writers, and the occupants are unregistered only
                // after the writers resume.
                _occupants?.ResumeRadio(replacement);
                active.Resume(_sourceWriters); _occupants?.Unregister();
                Stage = VehicleSaveHandoffStage.WritersResumed;
                // The catch below keeps the active hold suspended on an attempted failure and
                // caches that failure, so writer resumption is never retried.
                return _writerResult = new VehicleSaveHandoffResult(true, true, Stage, "Original local writer and activation policy restored; no complete cross-peer migration certification.");
            } catch (Exception error) { if (attempted) active?.KeepSuspended(); var result = new VehicleSaveHandoffResult(attempted, false, Stage, Failure(attempted ? "Writer resumption unconfirmed; keep quarantined and do not retry" : "Writer resumption rejected", error)); if (attempted) _writerResult = result; return result; }
            finally { _busy = false; }
        }
    }

    private sealed partial record CartSaveRecord(string Name, int ItemId, int State, bool RuntimeCreated, System.Numerics.Vector3 Position, System.Numerics.Vector3 Rotation, int DataLength, string Version, int BaseTypeId, int CartTypeId, float Power);
}
