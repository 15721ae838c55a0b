/*
 * Keeps a cart's world-item save registration in custody while the cart is moved from a source
 * binding to a replacement binding. The constructor snapshots the source saver's record, flags and
 * pose into Captured. If the source saver owns a registry slot, it also keeps that slot's state
 * object plus a copy. Reserve swaps the copy into the slot and detaches the saver. Bind then drops
 * the reserved slot and gives the target the imported record, and ResumeSaving re-enables saving;
 * before Bind, Cancel restores the original slot instead. Every step rechecks through
 * RequireRegistry that the manager, its parallel saver and state lists, socket, server role and
 * save/load counters still match what the constructor saw.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Numerics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Endnight.Types;
using FMOD;
using FMOD.Studio;
using HarmonyLib;
using SonsSdk;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using RedLoader;
using Sons.Ai.Vail;
using Sons.Areas;
using Sons.Construction;
using Sons.Environment;
using Sons.Gameplay.GameSetup;
using Sons.Input;
using Sons.Interfaces;
using Sons.Inventory;
using Sons.Item;
using Sons.Save;
using Sons.StatSystem;
using Sons.Weapon;
using Sons.Gui;
using UnityEngine;
using Vector3 = System.Numerics.Vector3;

namespace Dortelio.Sons;

public static partial class VehiclePreservation
{
    private sealed partial record CartSaveTransfer
    {
    }

    /// <summary>
    /// Single-use sequence: Reserve sets _held, Bind sets _bound, and ResumeSaving, Cancel or
    /// QuarantineSaving set _finished, after which RequireHeld, Reserve and Cancel all reject any
    /// further step.
    /// </summary>
    private sealed class CartMigrationSaveCustody
    {
        /// <summary>
        /// Snapshot of the source record, save-active flag, ignore flags and transform pose; later
        /// checks compare against it, and imports must keep its ItemId and ignore flags.
        /// </summary>
        internal readonly CartSaveTransfer Captured;
        private readonly Binding _source;
        private readonly WorldItemManager _manager;
        private readonly WorldItemManager.WorldItemSaveData _data;
        private readonly Il2CppSystem.Collections.Generic.List<WorldItemSaver> _savers;
        private readonly Il2CppSystem.Collections.Generic.List<WorldItemState> _records;
        /// <summary>
        /// _original is the state object in the source's registry slot and _reserved is a copy of
        /// it; both stay null when the source had no slot, which selects the unregistered branch in
        /// every later step.
        /// </summary>
        private readonly WorldItemState _original;
        private readonly WorldItemState _reserved;
        /// <summary>
        /// The state object the source saver itself points at, tracked apart from the registry's
        /// entry and compared by native pointer.
        /// </summary>
        private readonly WorldItemState _localState;
        private readonly CartSaveRecord _registered;
        /// <summary>
        /// Socket, server role and load count are fixed here; RequireRegistry rejects the custody
        /// if any of them later differs.
        /// </summary>
        private readonly IntPtr _socket;
        private readonly int _loadCount;
        private readonly bool _server;
        private bool _held;
        private bool _bound;
        private bool _finished;
        private Binding _target;
        private CartWriterHold _sourceWriters;
        private CartWriterHold _targetWriters;
        private WorldItemState _imported;
        private CartSaveTransfer _transfer;

        internal CartMigrationSaveCustody(Binding source)
        {
            _source = source;
            Require(WorldItemManager.TryGetInstance(out _manager) && Live(_manager), "World-item registry is unavailable.");
            _data = _manager._saveData;
            _savers = _manager._worldItems;
            _records = _data?.WorldItemStates;
            // A missing socket is stored as zero, which RequireRegistry rejects, so construction
            // fails at its RequireRegistry call.
            _socket = BoltCore._udpSocket?.Pointer ?? IntPtr.Zero;
            _server = BoltNetwork.isServer;
            _loadCount = SaveLifecycle.State.BeforeLoadCount;
            _localState = source.Saver._itemState;
            Captured = new(ReadCartSaveRecord(_localState), source.Saver._saveActive,
                source.Saver._ignorePosition, source.Saver._ignoreRotation,
                V(source.Saver.transform.position), V(source.Saver.transform.eulerAngles));
            Validate(Captured);
            RequireRegistry();
            var owner = FindOwner(source.Saver);
            // An owner must hold exactly one slot; a non-owner replica may have none, but then its
            // identity must not appear anywhere in the registry.
            Require(owner >= 0 || !source.Entity.isOwner, "The source owner has no exact save registration.");
            if (owner >= 0)
            {
                _original = _records[owner];
                _registered = ReadCartSaveRecord(_original);
                Require(_registered == Captured.Record, "Source live and registered save records differ.");
                Require(FindIdentity(_registered) == owner, "Source save identity is not unique.");
                // The copy keeps the slot's identity occupied after Reserve, while the original
                // object is kept aside for Cancel.
                _reserved = CopyCartSaveRecord(_original);
            }
            else Require(FindIdentity(Captured.Record) < 0, "Unregistered replica collides with another saved identity.");
        }

        /// <summary>
        /// Needs the source frozen and inactive with an existing writer hold. Its inputs are
        /// verified before anything is mutated, and it ends by checking the held invariants.
        /// </summary>
        internal void Reserve()
        {
            Require(!_held && !_bound && !_finished && _source.Matches() && _source.Entity.isFrozen && !_source.Entity.gameObject.activeInHierarchy, "Save reservation requires the single-use held source.");
            RequireRegistry(); RequireSource();
            _sourceWriters = CartWriterHooks.RequireExistingHold(_source);
            _held = true;
            if (_original != null)
            {
                var owner = FindOwner(_source.Saver);
                Require(owner >= 0 && _records[owner].Pointer == _original.Pointer, "Source save claim changed.");
                // The slot gets the copy before the saver is unregistered; RequireHeld later
                // expects that slot still present with a null saver, so the unregister call is
                // expected to clear the saver entry rather than remove it.
                _records[owner] = _reserved;
                _manager.UnregisterItemInternal(_source.Saver, false);
            }
            _source.Saver.SetSaveActive(false);
            RequireHeld();
        }

        /// <summary>
        /// Once bound, only RequireBound applies; before that, the reserved slot or free identity
        /// and the source's detachment are rechecked.
        /// </summary>
        internal void RequireHeld()
        {
            Require(_held && !_finished, "Save custody is not held.");
            RequireRegistry();
            if (_bound) { RequireBound(); return; }
            if (_reserved != null)
            {
                var reserved = FindIdentity(_registered);
                Require(reserved >= 0 && _savers[reserved] is null
                    && _records[reserved].Pointer == _reserved.Pointer
                    && ReadCartSaveRecord(_reserved) == _registered, "Reserved save custody changed or was claimed.");
            }
            else Require(FindIdentity(Captured.Record) < 0, "Unregistered source identity was claimed while held.");
            Require(FindOwner(_source.Saver) < 0, "Retired or held source saver regained a registry slot.");
            // After the source entity is destroyed only the registry checks remain; while it
            // lives, its writers must stay suspended and its fields must match Captured with
            // saving off.
            if (Live(_source.Entity))
            {
                _sourceWriters.RequireSuspended();
                Require(_source.Matches() && !_source.Saver._saveActive
                    && _source.Saver._itemState?.Pointer == _localState.Pointer
                    && _source.Saver._ignorePosition == Captured.IgnorePosition
                    && _source.Saver._ignoreRotation == Captured.IgnoreRotation
                    && ReadCartSaveRecord(_localState) == Captured.Record,
                    "Original saver changed while held.");
            }
        }

        /// <summary>
        /// An incoming identity must either be free or be exactly the source's own registered slot:
        /// the copy with a null saver while held, or the original with the source saver before
        /// Reserve.
        /// </summary>
        internal void ValidateImport(CartSaveTransfer transfer)
        {
            Validate(transfer); RequireRegistry();
            Require(transfer.Record.ItemId == Captured.Record.ItemId
                && transfer.IgnorePosition == Captured.IgnorePosition
                && transfer.IgnoreRotation == Captured.IgnoreRotation,
                "Authoritative save item or serializer policy differs from this cart.");
            var dst = FindIdentity(transfer.Record);
            Require(dst < 0 || (_registered != null && SameIdentity(_registered, transfer.Record)
                && _records[dst].Pointer == (_held ? _reserved.Pointer : _original.Pointer)
                && (_held ? _savers[dst] is null
                    : _savers[dst]?.Pointer == _source.Saver.Pointer)),
                "Destination save identity already belongs to an unrelated record.");
        }

        /// <summary>
        /// Runs only after the source is destroyed; the target must be a different, frozen,
        /// inactive entity of the same prefab whose ownership equals destination.
        /// </summary>
        internal Binding Bind(Binding target, CartSaveTransfer transfer, bool destination)
        {
            RequireHeld(); ValidateImport(transfer);
            Require(!_bound && !Live(_source.Entity) && !Live(_source.Saver) && target.Matches()
                && target.Entity.isFrozen && !target.Entity.gameObject.activeInHierarchy
                && target.Entity.isOwner == destination && target.Id != _source.Id
                && target.Prefab == _source.Prefab
                && target.Saver._ignorePosition == transfer.IgnorePosition
                && target.Saver._ignoreRotation == transfer.IgnoreRotation,
                "Save import requires the exact replacement role after source destruction.");
            _targetWriters = CartWriterHooks.RequireExistingHold(target);
            // The target's own state must be a fresh temporary one: DataLength -1, same ItemId,
            // different identity, and registered whenever it is the destination.
            var saveState = ReadCartSaveRecord(target.Saver._itemState);
            var slot = FindOwner(target.Saver);
            Require((slot >= 0 || !destination) && !SameIdentity(saveState, transfer.Record)
                && saveState.ItemId == transfer.Record.ItemId && saveState.DataLength == -1,
                "Replacement must have its own proven fresh temporary registration.");
            if (slot >= 0)
            {
                var slotState = ReadCartSaveRecord(_records[slot]);
                // The slot must be a separate object equal to the saver's state apart from pose,
                // with pose equal to the transform; the with expression copies slotState's pose
                // into saveState so that equality compares only the other fields.
                Require(_records[slot].Pointer != target.Saver._itemState.Pointer
                    && slotState == saveState with { Position = slotState.Position, Rotation = slotState.Rotation }
                    && slotState.Position == V(target.Saver.transform.position)
                    && slotState.Rotation == V(target.Saver.transform.eulerAngles)
                    && FindIdentity(saveState) == slot, "Replacement registration is not a unique unsaved native registration.");
            }
            else Require(FindIdentity(saveState) < 0, "Unregistered replacement collides with a saved identity.");
            // The import is materialized before any registry mutation, so a failure here leaves
            // the registry untouched.
            _imported = MaterializeCartSaveRecord(transfer.Record);
            _target = target;

            target.Saver.SetSaveActive(false);
            // The temporary registration is released with the second argument true, then confirmed
            // gone by both saver and identity.
            if (slot >= 0) _manager.UnregisterItemInternal(target.Saver, true);
            Require(FindOwner(target.Saver) < 0 && FindIdentity(saveState) < 0,
                "Temporary replacement save registration was not released.");
            if (_reserved != null)
            {
                // The index is looked up again because the unregister call above may have shifted
                // the lists; both lists lose the same index so their counts stay equal for
                // RequireRegistry.
                slot = FindIdentity(_registered);
                Require(slot >= 0 && _savers[slot] is null && _records[slot].Pointer == _reserved.Pointer,
                    "Reserved slot changed during replacement unregister.");
                _savers.RemoveAt(slot);
                _records.RemoveAt(slot);
            }
            Require(FindIdentity(transfer.Record) < 0, "Imported save identity was claimed during binding.");
            target.Saver._itemState = _imported;
            // Only the destination appends saver and state together; a non-destination keeps the
            // imported state with no slot, as RequireBound requires.
            if (destination) { _savers.Add(target.Saver); _records.Add(_imported); }
            // A fresh binding is built after the saver's state changed, and occupants and the
            // writer hold are rebound to it.
            _target = new(target.Entity);
            OccupantsFor(target.Cart)?.RebindTarget(_target);
            _targetWriters.Rebind(_target);
            _transfer = transfer; _bound = true;
            RequireBound();
            return _target;
        }

        /// <summary>
        /// Only the owner restores saving; a non-owner just finishes with saving off.
        /// </summary>
        internal void ResumeSaving()
        {
            RequireHeld(); Require(_bound, "Replacement save custody is not bound.");
            if (_target.Entity.isOwner)
            {
                // Pose must already equal the transfer's pose unless that axis is ignored by the
                // serializer.
                Require((_transfer.IgnorePosition || V(_target.Saver.transform.position) == _transfer.Position)
                    && (_transfer.IgnoreRotation || V(_target.Saver.transform.eulerAngles) == _transfer.Rotation),
                    "Restore serializer pose before resuming saving.");
                _targetWriters.SerializeAllowed = true;
                _target.Saver.SetSaveActive(_transfer.Active);
            }
            // Example: owner with Active true reads back true; owner with Active false, or any
            // non-owner, reads back false.
            Require(_target.Saver._saveActive == (_target.Entity.isOwner && _transfer.Active), "Replacement saving-policy readback failed.");
            _finished = true;
        }

        /// <summary>
        /// Allowed only before Bind while the source still matches its captured inputs.
        /// </summary>
        internal void Cancel()
        {
            RequireRegistry();
            Require(!_finished && !_bound && _source.Matches() && _source.Saver._itemState?.Pointer == _localState.Pointer
                && _source.Saver._ignorePosition == Captured.IgnorePosition
                && _source.Saver._ignoreRotation == Captured.IgnoreRotation
                && ReadCartSaveRecord(_localState) == Captured.Record, "Cannot cancel changed save custody or a retired source.");
            if (_reserved != null)
            {
                var i = FindIdentity(_registered);
                // The slot may hold the original or the copy and a null or source saver, since
                // Cancel can run before or after Reserve; both become the original state and
                // source saver again.
                Require(i >= 0 && (_records[i].Pointer == _original.Pointer || _records[i].Pointer == _reserved.Pointer)
                    && (_savers[i] is null || _savers[i].Pointer == _source.Saver.Pointer)
                    && ReadCartSaveRecord(_records[i]) == _registered
                    && ReadCartSaveRecord(_original) == _registered, "Original save slot changed or was claimed before cancellation.");
                var owner = FindOwner(_source.Saver);
                Require(owner < 0 || owner == i, "Original saver acquired a different registry slot.");
                _records[i] = _original;
                _savers[i] = _source.Saver;
            }
            else Require(FindOwner(_source.Saver) < 0 && FindIdentity(Captured.Record) < 0,
                "Originally unregistered replica acquired save custody.");
            // Restores the captured save-active flag, then RequireSource confirms every captured
            // input.
            _source.Saver.SetSaveActive(Captured.Active);
            RequireSource(); _finished = true;
        }

        /// <summary>
        /// Like the RequireHeld source checks, but also requires the save-active flag to equal
        /// Captured.Active.
        /// </summary>
        private void RequireSource() => Require(_source.Matches() && _source.Saver._itemState?.Pointer == _localState.Pointer
            && _source.Saver._ignorePosition == Captured.IgnorePosition
            && _source.Saver._ignoreRotation == Captured.IgnoreRotation
            && ReadCartSaveRecord(_localState) == Captured.Record
            && _source.Saver._saveActive == Captured.Active, "Original save input changed.");

        /// <summary>
        /// Target writers must be suspended, saving still off, and the saver must point at the
        /// unchanged imported state.
        /// </summary>
        private void RequireBound() { _targetWriters.RequireSuspended(); Require(_target != null && _target.Matches()
            && !_target.Saver._saveActive && _target.Saver._ignorePosition == _transfer.IgnorePosition
            && _target.Saver._ignoreRotation == _transfer.IgnoreRotation
            && _target.Saver._itemState.Pointer == _imported.Pointer
            && ReadCartSaveRecord(_imported) == _transfer.Record,
            "Imported saver changed or resumed early.");
            var i = FindIdentity(_transfer.Record);
            // The owner must hold exactly the imported slot; a non-owner must hold none and leave
            // the identity free.
            Require(_target.Entity.isOwner
                ? i >= 0 && _savers[i]?.Pointer == _target.Saver.Pointer && _records[i].Pointer == _imported.Pointer
                : i < 0 && FindOwner(_target.Saver) < 0, "Only the exact destination may own the imported registry slot.");
        }

        /// <summary>
        /// Marks the custody finished first so no other step can run, quarantines any held writers,
        /// then turns saving off on each saver in its own try so a failure on one side still
        /// reaches the other.
        /// </summary>
        internal void QuarantineSaving()
        {
            _finished = true;
            _sourceWriters?.QuarantineIfHeld();
            _targetWriters?.QuarantineIfHeld();

            try { if (Live(_source.Saver)) _source.Saver.SetSaveActive(false); } catch (Exception) { }
            try { if (_target != null && Live(_target.Saver)) _target.Saver.SetSaveActive(false); }
            catch (Exception) { }
        }

        private void RequireRegistry()
        {
            RequireContext(); var life = SaveLifecycle.State;
            // Equal before/after counters mean no save or load is running, and the load count must
            // equal the constructor's.
            Require(life.HarmonyPatchesInstalled && life.BeforeSaveCount == life.AfterSaveCount
                && life.BeforeLoadCount == life.AfterLoadCount && life.BeforeLoadCount == _loadCount
                && SaveGameManager.TryGetInstance(out var save) && Live(save) && !save._loadingInProgress,
                "Save/load is active or changed during cart custody.");
            // The registry must be the same native objects, with parallel lists of equal length
            // holding at most 65,536 entries.
            Require(_socket != IntPtr.Zero && BoltCore._udpSocket?.Pointer == _socket
                && BoltNetwork.isServer == _server && Live(_manager)
                && WorldItemManager.TryGetInstance(out var m) && m?.Pointer == _manager.Pointer
                && _data != null && !_data.WasCollected && _savers != null && !_savers.WasCollected
                && _records != null && !_records.WasCollected
                && _manager._saveData?.Pointer == _data.Pointer
                && _manager._worldItems?.Pointer == _savers.Pointer
                && _data.WorldItemStates?.Pointer == _records.Pointer
                && _savers.Count == _records.Count && _records.Count <= 65_536, "World-item registry lifetime changed.");
        }

        /// <summary>
        /// Identity is the pair ItemId and name; example: records (5,"x") and (5,"y") searched for
        /// (5,"y") return 1, and a second match is rejected.
        /// </summary>
        private int FindIdentity(CartSaveRecord value)
        {
            RequireRegistry();
            var found = -1;
            for (var i = 0; i < _records.Count; i++)
            {
                var state = _records[i]; Require(state != null && !state.WasCollected, "Registry contains an unavailable save record.");
                if (state.ItemId == value.ItemId && state.ObjectNameId == value.Name)
                {
                    Require(found < 0, "Duplicate save identity."); found = i;
                }
            }
            return found;
        }

        /// <summary>
        /// Matches by native pointer; null entries never match, and a saver registered twice is
        /// rejected.
        /// </summary>
        private int FindOwner(WorldItemSaver saver)
        {
            RequireRegistry();
            var found = -1;
            for (var i = 0; i < _savers.Count; i++)
                if (_savers[i]?.Pointer == saver.Pointer) { Require(found < 0, "Duplicate saver registration."); found = i; }
            return found;
        }

        /// <summary>
        /// Uses the same ItemId and name pair that FindIdentity compares.
        /// </summary>
        private static bool SameIdentity(CartSaveRecord a, CartSaveRecord b) =>
            a.ItemId == b.ItemId && a.Name == b.Name;

        internal static void Validate(CartSaveTransfer transfer)
        {
            // Bounds the name, version and DataLength; unless DataLength is 1, version, type ids
            // and power must be empty or zero, so DataLength 0 with Power 2.5 is rejected.
            var r = transfer?.Record; Require(r != null && !string.IsNullOrEmpty(r.Name) && r.Name.Length <= 256
                && r.ItemId > 0 && r.State != 1 && r.DataLength is >= -1 and <= 1
                && (r.Version == null || r.Version.Length <= 128)
                && (r.DataLength == 1 || (r.Version == null && r.BaseTypeId == 0 && r.CartTypeId == 0 && r.Power == 0f)),
                "Invalid cart save transfer.");
            // Both the record's pose and the transfer's serializer pose must be finite.
            RequireFinite(r.Position); RequireFinite(r.Rotation);
            RequireFinite(transfer.Position); RequireFinite(transfer.Rotation);
            Finite(r.Power);
        }

        private static void RequireFinite(Vector3 value) =>
            Require(float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z),
                "Cart save pose contains a non-finite component.");
    }
}
