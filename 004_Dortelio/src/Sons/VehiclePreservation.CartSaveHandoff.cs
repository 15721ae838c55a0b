/*
 * Binds one networked vehicle, either a golf cart or a log sled, to the exact native objects
 * behind it, and moves a cart's save registration through a reversible handoff. Binding's
 * constructor captures the entity, its network state, its controller, its single Rigidbody and an
 * optional WorldItemSaver. Matches later re-reads all of these to confirm nothing was swapped or
 * detached and that the caller is on the same thread. CartSaveHandoff works from a cart Binding:
 * its constructor snapshots the registered save record and makes a reserved copy, Prepare quiets
 * writers and occupants and swaps that copy into the registry slot, and TryCancel puts the
 * original record and saver back. TryValidatePreparedSource and TryCancel both go through Enter
 * and clear _busy in their finally blocks.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using Bolt;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using RedLoader;
using Sons.Crafting.Structures;
using Sons.Gameplay;
using Sons.Inventory;
using Sons.Items.Core;
using UnityEngine;

namespace Dortelio.Sons
{
    public static partial class VehiclePreservation
    {
        internal sealed partial class Binding
        {
            /// <summary>
            /// Every Require here is a precondition, so a cart with a ghost controller, a sled
            /// without its linked storage, several rigidbodies, nested entities or more than one
            /// saver is refused at construction instead of being handled later.
            /// </summary>
            internal Binding(BoltEntity entity)
            {
                // The creating thread is recorded so Matches can refuse use from any other thread.
                _thread = Environment.CurrentManagedThreadId;
                Require(Live(entity) && entity.isAttached, "A live attached vehicle is required.");
                Entity = entity; Id = entity.networkId.PackedValue; Prefab = entity.prefabId.Value;
                _backing = entity._entity;
                Require(_backing != null && !_backing.WasCollected, "Entity backing is unavailable.");
                // TryCast yields null when the serializer is not a NetworkState, and the next
                // check turns that into a rejection.
                _state = _backing.Serializer?.TryCast<NetworkState>();
                Require(_state != null && !_state.WasCollected && _state.Meta != null, "Vehicle state is unavailable.");
                StateType = _state.Meta.TypeId.Value;
                // The socket, server flag and ownership are captured so Matches can detect a
                // restarted session or a change of owner.
                _socket = BoltCore._udpSocket; _server = BoltNetwork.isServer; _owner = entity.isOwner;
                // A missing source or controller is stored as IntPtr.Zero, so Matches can compare
                // both whether each one exists and which object it is with a single equality.
                _source = entity.source?.Pointer ?? IntPtr.Zero; _controller = entity.controller?.Pointer ?? IntPtr.Zero;
                // State type 233 selects the cart branch and 214 selects the sled branch; any
                // other type reaches the throw below.
                if (StateType == 233)
                {
                    // Runs the interop type's static constructor so its native class pointer is
                    // registered before the exact-class comparison on the next line.
                    RuntimeHelpers.RunClassConstructor(typeof(GolfCartState).TypeHandle);
                    // Comparing native class pointers accepts only this exact class, where a cast
                    // would also accept a derived schema.
                    Require(IL2CPP.il2cpp_object_get_class(_state.Pointer) == Il2CppClassPointerStore<GolfCartState>.NativeClassPtr, "Only the exact GolfCartState schema is supported.");
                    CartState = _state.Cast<GolfCartState>();
                    // Each iteration requires Cart to still be null, so a second controller fails
                    // the check instead of replacing the first.
                    foreach (GolfCartController controller in entity.GetComponentsInChildren<GolfCartController>(true))
                    { Require(Cart == null && Live(controller) && SameEntity(((EntityBehaviour)controller).entity, entity), "Ambiguous or differently owned cart controller."); Cart = controller; }
                    Require(Cart != null && entity.GetComponentsInChildren<GolfCartGhostController>(true).Length == 0, "Ghost carts and absent physical controllers are not supported.");
                    Body = Cart._rigidbody;
                }
                else if (StateType == 214)
                {
                    RuntimeHelpers.RunClassConstructor(typeof(ScrewStructureWithStorageMobileState).TypeHandle);
                    Require(IL2CPP.il2cpp_object_get_class(_state.Pointer) == Il2CppClassPointerStore<ScrewStructureWithStorageMobileState>.NativeClassPtr, "Only the exact mobile storage schema is supported.");
                    SledState = _state.Cast<ScrewStructureWithStorageMobileState>();
                    Mobile = entity.GetComponent<ScrewStructureWithStorageMobile>();
                    Require(Live(Mobile) && SameEntity(((EntityBehaviour)Mobile).entity, entity), "Missing linked mobile storage component.");
                    // The sled controller must point at this exact Mobile component, which ties
                    // the two together; as with carts, a second controller fails.
                    foreach (LogSledController controller in entity.GetComponentsInChildren<LogSledController>(true))
                    { Require(Sled == null && Live(controller) && controller._screwStructure?.Pointer == Mobile.Pointer && SameEntity(controller.GetBoltEntity(), entity), "Ambiguous or differently owned sled controller."); Sled = controller; }
                    Require(Sled != null, "The mobile structure is not a qualified LogSled.");
                    Body = Sled._rigidbody;
                }
                else throw new InvalidOperationException("Only physical GolfCart state 233 and linked LogSled mobile state 214 are supported.");
                // Body came from the chosen controller; this scan, which includes inactive
                // children, confirms it is the only Rigidbody under the entity.
                var bodies = entity.GetComponentsInChildren<Rigidbody>(true);
                Require(Live(Body) && bodies.Length == 1 && bodies[0].Pointer == Body.Pointer, "Exactly one linked Rigidbody is required; compound/multi-body vehicles are unsupported.");
                Require(entity.GetComponentsInChildren<BoltEntity>(true).Length == 1, "Nested network entities require independent preservation.");
                var savers = entity.GetComponentsInChildren<WorldItemSaver>(true);
                Require(savers.Length <= 1, "Multiple world-item save records are unsupported.");
                // With no saver, Saver stays null, and Matches then requires that no saver ever
                // appears.
                Saver = savers.Length == 1 ? savers[0] : null;
                // The item state and its data are held by reference so Matches can detect if
                // either object is replaced.
                _saveState = Saver?._itemState; _saveData = _saveState?.ItemStateData;
                Require(Saver == null || (_saveState != null && !_saveState.WasCollected), "World item save binding is unavailable.");
                // Running Matches last confirms the values just captured agree with each other,
                // for example that FindEntity on Id leads back to this same entity.
                Require(Matches(), "Vehicle attachment binding is unstable.");
            }

            /// <summary>
            /// Re-reads every identity captured at construction and returns true only if each still
            /// refers to the same native object.
            /// </summary>
            internal bool Matches()
            {
                // Checks the thread, the context, attachment, the socket, the server role, the
                // network id (which must not be 0), the prefab, ownership, the
                // backing/serializer/state chain in both directions, and a lookup by Id that must
                // return Entity.
                if (!(Environment.CurrentManagedThreadId == _thread && ContextAvailable() && Live(Entity) && Entity.isAttached && Live(Body) &&
                    !_backing.WasCollected && !_state.WasCollected && _socket != null && !_socket.WasCollected &&
                    BoltCore._udpSocket?.Pointer == _socket.Pointer && BoltNetwork.isServer == _server && Entity.networkId.PackedValue == Id &&
                    Id != 0 && Entity.prefabId.Value == Prefab && Entity.isOwner == _owner && Entity._entity?.Pointer == _backing.Pointer &&
                    _backing.Serializer?.Pointer == _state.Pointer && _state.Meta.TypeId.Value == StateType &&
                    _state.Entity?.Pointer == _backing.Pointer && _backing.UnityObject?.Pointer == Entity.Pointer &&
                    _backing.NetworkId.PackedValue == Id && SameEntity(BoltNetwork.FindEntity(new NetworkId(Id)), Entity) &&
                    (Entity.source?.Pointer ?? IntPtr.Zero) == _source && (Entity.controller?.Pointer ?? IntPtr.Zero) == _controller))
                { return false; }
                // The cart must still belong to Entity and still drive Body.
                if (Cart != null && !(Live(Cart) && SameEntity(((EntityBehaviour)Cart).entity, Entity) && Cart._rigidbody?.Pointer == Body.Pointer)) return false;
                // The sled and its storage must both still belong to Entity, stay linked to each
                // other, and drive Body.
                if (Sled != null && !(Live(Sled) && Live(Mobile) && SameEntity(((EntityBehaviour)Mobile).entity, Entity) && SameEntity(Sled.GetBoltEntity(), Entity) &&
                    Sled._screwStructure?.Pointer == Mobile.Pointer && Sled._rigidbody?.Pointer == Body.Pointer)) return false;
                // Component counts are checked again, not just the captured pointers, so a
                // controller added after construction also makes the binding stale.
                if (Cart != null)
                {
                    var carts = Entity.GetComponentsInChildren<GolfCartController>(true);
                    if (carts.Length != 1 || carts[0].Pointer != Cart.Pointer || Entity.GetComponentsInChildren<GolfCartGhostController>(true).Length != 0) return false;
                }
                else
                {
                    var sleds = Entity.GetComponentsInChildren<LogSledController>(true);
                    var mobiles = Entity.GetComponentsInChildren<ScrewStructureWithStorageMobile>(true);
                    if (sleds.Length != 1 || sleds[0].Pointer != Sled.Pointer || mobiles.Length != 1 || mobiles[0].Pointer != Mobile.Pointer) return false;
                }
                var bodies = Entity.GetComponentsInChildren<Rigidbody>(true);
                var savers = Entity.GetComponentsInChildren<WorldItemSaver>(true);
                // With a saver, the live saver must be the same object holding the same item state
                // and the same data pointer; data that was null at capture must still be null.
                return bodies.Length == 1 && bodies[0].Pointer == Body.Pointer && Entity.GetComponentsInChildren<BoltEntity>(true).Length == 1 &&
                    (Saver == null ? savers.Length == 0 : Live(Saver) && savers.Length == 1 && savers[0].Pointer == Saver.Pointer &&
                    _saveState != null && !_saveState.WasCollected && Saver._itemState?.Pointer == _saveState.Pointer &&
                    (_saveState.ItemStateData?.Pointer ?? IntPtr.Zero) == (_saveData?.Pointer ?? IntPtr.Zero) && (_saveData == null || !_saveData.WasCollected));
            }
        }
        public sealed partial class CartSaveHandoff
        {
            private readonly Binding _source;
            private readonly WorldItemManager _manager;
            private readonly WorldItemManager.WorldItemSaveData _saveData;
            /// <summary>
            /// Prepare and TryCancel write this list and _records at the same slot index found by
            /// FindSlot.
            /// </summary>
            private readonly Il2CppSystem.Collections.Generic.List<WorldItemSaver> _savers;
            private readonly Il2CppSystem.Collections.Generic.List<WorldItemState> _records;
            /// <summary>
            /// _originalRecord is the registry entry the handoff displaces; _originalLocalState is
            /// the saver's own item state at construction.
            /// </summary>
            private readonly WorldItemState _originalRecord, _originalLocalState;
            private readonly CartSaveRecord _snapshot;
            /// <summary>
            /// A copy of the source's item state that sits in the registry slot while the handoff
            /// is prepared.
            /// </summary>
            private readonly WorldItemState _reservedRecord;
            private readonly Il2CppObjectBase _socket;
            private readonly int _thread, _loadCount;
            private readonly bool _server, _saveActive, _ignorePosition, _ignoreRotation;
            private readonly System.Numerics.Vector3 _sourceSavePosition, _sourceSaveRotation;
            private readonly float _sourcePower;
            /// <summary>
            /// Stays null until Prepare captures it, and RemainingBlockers depends on that.
            /// </summary>
            private CartReplacementValues _replacementValues;
            private readonly CartWriterHold _sourceWriters;
            private CartWriterHold _replacementWriters;
            private Binding _replacement;
            private readonly CartOccupants _occupants;
            private VehicleSaveHandoffResult _terminalResult, _writerResult;
            /// <summary>
            /// Before Prepare this reports all seven blocker flags; after Prepare it reports
            /// whatever the captured replacement values hold.
            /// </summary>
            public VehiclePreservationBlockers RemainingBlockers => _replacementValues?.Blockers ?? (VehiclePreservationBlockers.WriterQuiescence | VehiclePreservationBlockers.NetworkTransformHistory | VehiclePreservationBlockers.SaveRegistryHandoff | VehiclePreservationBlockers.InboundReferences | VehiclePreservationBlockers.OccupantLifecycle | VehiclePreservationBlockers.LocalControllerLifecycle | VehiclePreservationBlockers.NativePhysicsHistory);
            /// <summary>
            /// Prepare sets Prepared and a successful cancel sets Cancelled.
            /// </summary>
            public VehicleSaveHandoffStage Stage { get; private set; } = VehicleSaveHandoffStage.Unconfirmed;
            /// <summary>
            /// Precondition: source must be a cart binding with a saver, because Cart and Saver are
            /// dereferenced directly. The registry slot is only read here; Prepare is the step that
            /// writes it.
            /// </summary>
            internal CartSaveHandoff(Binding source, WorldItemManager manager)
            {
                _source = source; _manager = manager;
                _occupants = VehiclePreservation.OccupantsFor(source.Cart);
                _saveData = manager._saveData; _savers = manager._worldItems; _records = _saveData?.WorldItemStates;
                _socket = BoltCore._udpSocket; _thread = Environment.CurrentManagedThreadId; _server = BoltNetwork.isServer;
                _originalLocalState = source.Saver._itemState; _snapshot = ReadCartSaveRecord(_originalLocalState);
                _saveActive = source.Saver._saveActive; _ignorePosition = source.Saver._ignorePosition; _ignoreRotation = source.Saver._ignoreRotation;
                _loadCount = SaveLifecycle.State.BeforeLoadCount;
                _sourceSavePosition = V(source.Saver.transform.position); _sourceSaveRotation = V(source.Saver.transform.eulerAngles);
                _sourcePower = Finite(source.Cart._currentPower);
                _sourceWriters = new CartWriterHold(source, false);
                // An occupied replacement target must have writers compatible with the source's
                // and a distinct, fresh save identity: the same item id, a different name, and the
                // DataLength the check requires.
                if (_occupants?.Target != null)
                {
                    _replacementWriters = new CartWriterHold(_occupants.Target, false);
                    _sourceWriters.RequireCompatible(_replacementWriters);
                    CartSaveRecord occupied = ReadCartSaveRecord(_occupants.Target.Saver._itemState);
                    Require(occupied.Name != _snapshot.Name && occupied.ItemId == _snapshot.ItemId && occupied.DataLength == -1, "Occupied replacement requires a distinct fresh save identity.");
                }
                // The slot is found from the snapshot and the source saver, and the record held
                // there is the one TryCancel restores.
                RequireRegistry(); int slot = FindSlot(_snapshot, source.Saver); _originalRecord = _records[slot];
                // The registry entry must equal the live snapshot, so the reserved copy and the
                // displaced record describe the same save.
                Require(ReadCartSaveRecord(_originalRecord) == _snapshot, "Live and registered save records differ; complete the ordinary save update before preparing a handoff.");
                _reservedRecord = CopyCartSaveRecord(_originalLocalState);
                // The check is repeated after copying, so a change to the record or the binding,
                // or a reentrant call during the copy, aborts construction.
                Require(ReadCartSaveRecord(_reservedRecord) == _snapshot && source.Matches() && !_reentered, "Save record changed while preparing the reservation.");
                if (_occupants?.Target != null) RequireFreshOccupiedReplacement(_occupants.Target);
            }

            /// <summary>
            /// Requires the occupied target to have its own registry entry. That entry must be a
            /// separate object from the target's live item state, equal to it in every field except
            /// position and rotation, and those two must match the target's current transform. For
            /// example, if the live record holds an old position, the with expression substitutes
            /// the registered position and rotation so only the remaining fields are compared.
            /// </summary>
            private void RequireFreshOccupiedReplacement(Binding target)
            {
                CartSaveRecord fresh = ReadCartSaveRecord(target.Saver._itemState);
                Require(fresh.Name != _snapshot.Name && fresh.ItemId == _snapshot.ItemId && fresh.DataLength == -1,
                    "Occupied replacement does not have a fresh distinct save identity.");
                int slot = FindSlot(fresh, target.Saver);
                WorldItemState registered = _records[slot];
                CartSaveRecord registeredRecord = ReadCartSaveRecord(registered);
                Require(registered.Pointer != target.Saver._itemState.Pointer &&
                    registeredRecord == (fresh with { Position = registeredRecord.Position, Rotation = registeredRecord.Rotation }) &&
                    registeredRecord.Position == V(target.Saver.transform.position) &&
                    registeredRecord.Rotation == V(target.Saver.transform.eulerAngles),
                    "Occupied replacement save record is not a fresh independent registration.");
            }

            /// <summary>
            /// Writers are suspended and occupants are parked or moved before the values are
            /// captured, and the slot is checked again just before the swap. Because of this order,
            /// the captured values and the displaced record describe the same quiet state.
            /// </summary>
            internal void Prepare()
            {
                RequireRegistry(); RequireSource(_saveActive);
                _sourceWriters.Suspend();
                _occupants?.PauseSourceRadio();
                if (_occupants != null)
                {
                    // With no target, the occupants are parked; with a target, its writers and
                    // saving are stopped before the occupants move into it.
                    if (_occupants.Target == null) _occupants.ParkBeforeRetirement();
                    else
                    {
                        _replacementWriters.Suspend();
                        _occupants.Target.Saver.SetSaveActive(false);
                        _occupants.Move();
                    }
                }
                _replacementValues = CartReplacementValues.CaptureFrom(_source);
                int slot = FindSlot(_snapshot, _source.Saver);
                Require(_records[slot].Pointer == _originalRecord.Pointer && _source.Matches() && !_reentered, "Source save registration changed before reservation.");
                // The swap puts the reserved copy into the slot, unregisters the saver from the
                // manager and turns its saving off; the following checks read the result back.
                _records[slot] = _reservedRecord; _manager.UnregisterItemInternal(_source.Saver, false); _source.Saver.SetSaveActive(false);
                RequireReservedSlot(); RequireSource(false);
                // Confirms that suspending and swapping did not move the source away from the
                // captured values before Stage becomes Prepared.
                _replacementValues.RequireSourceUnchanged(_source);
                Stage = VehicleSaveHandoffStage.Prepared;
            }

            /// <summary>
            /// Checks a prepared handoff without changing Stage; any exception becomes false with a
            /// detail message.
            /// </summary>
            public bool TryValidatePreparedSource(out string detail)
            {
                detail = "Source validation requires the selected game thread without reentry.";
                if (!Enter()) return false; try
                {
                    Require(Stage == VehicleSaveHandoffStage.Prepared && _terminalResult == null, "Only an intact prepared source can be validated.");
                    RequireReservedSlot(); RequireSource(false); _sourceWriters.RequireSuspended(); _sourceWriters.State.RequireUnchanged(_source, _sourceWriters.Components);
                    _replacementValues.RequireSourceUnchanged(_source);
                    // Occupants are checked in whichever state Prepare left them, parked or moved.
                    if (_occupants?.IsParked ?? false) _occupants.RequireParked(); else _occupants?.RequireMoved();
                    detail = "Reserved source and captured values are unchanged; complete migration remains unsupported.";
                    return true;
                } catch (Exception exception) { detail = Failure("Cart source validation rejected", exception); return false; } finally { _busy = false; }
            }

            /// <summary>
            /// After a successful cancel, a repeat call returns the same stored result instead of
            /// writing again.
            /// </summary>
            public VehicleSaveHandoffResult TryCancel()
            {
                if (!Enter()) return Rejected("Cancellation requires the selected game thread without reentry.");
                bool start = false;
                try
                {
                    if (_terminalResult != null) return Stage == VehicleSaveHandoffStage.Cancelled ? _terminalResult : Rejected("A completed or unconfirmed handoff cannot be cancelled.");
                    Require(Stage == VehicleSaveHandoffStage.Prepared, "The save handoff is not prepared.");
                    RequireRegistry(); RequireSource(false); _sourceWriters.RequireSuspended(); _sourceWriters.State.RequireUnchanged(_source, _sourceWriters.Components); RequireSaveHandoffCart(_source); int slot = RequireReservedSlot();
                    Require(ReadCartSaveRecord(_originalRecord) == _snapshot && !_reentered, "Original save record changed; cancellation cannot overwrite it.");
                    // Stage drops to Unconfirmed before the first write, so a failure partway
                    // leaves the handoff neither Prepared nor cancellable again; start tells
                    // Failed whether writes had begun.
                    start = true; Stage = VehicleSaveHandoffStage.Unconfirmed;
                    // The original record and the source saver go back at the same index in both
                    // lists; the source writers may serialize again but remain suspended.
                    _records[slot] = _originalRecord; _savers[slot] = _source.Saver; _sourceWriters.SerializeAllowed = true;
                    // Saving is restored to the flag captured at construction, not simply switched
                    // on.
                    _source.Saver.SetSaveActive(_saveActive); RequireSource(_saveActive);
                    // Reads the registration back so the cancel is reported only once the original
                    // record is found in place.
                    Require(FindSlot(_snapshot, _source.Saver) == slot && _records[slot].Pointer == _originalRecord.Pointer && !_reentered, "Original save registration readback failed.");
                    if (_occupants != null)
                    {
                        // Parked occupants are cancelled in place; moved occupants are rolled
                        // back, target saving is restored, and the target's writers may serialize
                        // again and are resumed.
                        if (_occupants.IsParked) _occupants.CancelParked();
                        else { _occupants.RollBack(); _occupants.RestoreCancelledTargetSaving(); _replacementWriters.SerializeAllowed = true; _replacementWriters.Resume(_replacementWriters); }
                    }
                    Stage = VehicleSaveHandoffStage.Cancelled; return _terminalResult = new VehicleSaveHandoffResult(true, true, Stage, "Original cart save registration restored. Vehicle remains inactive/frozen; writers were not resumed.");
                } catch (Exception exception) { return Failed(start, "Cart save cancellation", exception); }
                finally { _busy = false; }
            }
        }
    }
}
