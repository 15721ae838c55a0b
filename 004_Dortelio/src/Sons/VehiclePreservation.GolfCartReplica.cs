/*
 * Carries a golf cart across a Bolt entity migration. A snapshot is decoded and matched to the
 * preflighted cart, the replacement entity is held at birth and admitted, and it is restored from
 * the accepted transfer data; then either the replacement resumes or the original is cancelled
 * back into service. Each public step runs Enter, chains Require checks that throw on mismatch,
 * turns an exception into a false or Rejected result with a Failure detail, and clears _busy in
 * finally. Flags such as _held, _restored, _resumed, _cancelled and _uncertain, with the payload
 * accepted into _wire, carry state between calls, so steps must run in order: validate, quiesce,
 * admission, restore or rebind, then resume. Cancellation applies only before restoration, and
 * later failures call Quarantine, which leaves holds in place rather than releasing them.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bolt;
using Sons.Ai.Vail;
using Sons.Save;
using UnityEngine;

namespace Dortelio.Sons
{
    public static partial class VehiclePreservation
    {
        public sealed partial class GolfCartMigrationAdapter : IBoltMigrationAdapter,
            IBoltMigrationPlanParticipant, IBoltMigrationReplicaLifecycle,
            IBoltMigrationReplacementAdmission, IBoltMigrationReplacementIdentity,
            IBoltMigrationAdmission
        {
            /// <summary>
            /// Decodes the snapshot and checks that it names the preflighted candidate. Once a
            /// payload has been accepted into _wire, later calls must re-encode to exactly the same
            /// bytes. Before the hold, the live cart's seats and radio are compared with the source
            /// and the save import is validated. After the hold, every hold component is checked
            /// instead.
            /// </summary>
            public bool TryValidateSnapshot(BoltMigrationSnapshot snapshot, out string detail)
            {
                // The detail is set before Enter so that a refused Enter still returns a reason.
                detail = "Cart snapshot validation requires the selected game thread.";
                if (!Enter()) return false;
                try
                {
                    RequireContext(); RequireUsable();
                    CartTransferData data = Decode(snapshot);
                    Require(_candidate != null && data.Cart.OriginalNetworkId == _candidate.Id &&
                        data.Cart.PrefabId == _candidate.Prefab, "Snapshot does not name the preflighted cart.");
                    // Both sides are re-encoded, so equality means identical canonical bytes
                    // rather than the same object.
                    if (_wire != null) Require(EncodeTransfer(data).AsSpan().SequenceEqual(EncodeTransfer(_wire)), "Transaction payload changed.");
                    if (!_held)
                    {
                        CartSnapshotData local = CaptureCartSnapshotData(_candidate);
                        // The track hash is compared only when the radio is on, so an off radio
                        // with a different track still matches.
                        Require(Equal(local.Seats, data.Cart.Seats) && local.Radio.Present == data.Cart.Radio.Present &&
                            local.Radio.IsOn == data.Cart.Radio.IsOn &&
                            (!local.Radio.IsOn || local.Radio.TrackHash == data.Cart.Radio.TrackHash),
                            "Local exact occupants or radio intent differ from the source.");
                        new CartMigrationSaveCustody(_candidate).ValidateImport(data.Save);
                    }
                    else
                    {
                        _occupantWriters.RequireHeld();
                        _save.RequireHeld(); _players?.RequireHeld();
                        // Before restoration the occupants must still be parked; after it they
                        // must have moved to the replacement.
                        if (!_restored) _occupants.RequireParked();
                        else _occupants.RequireMoved();
                        // The original is checked only while its entity is live, which lets
                        // validation pass after the source has been retired.
                        if (Live(_candidate.Entity)) RequireHeldOriginal();
                    }
                    // _wire is assigned only after every check has passed, so a failed validation
                    // keeps any earlier accepted payload.
                    _wire = data;
                    detail = "Exact payload, retained local identities and save custody validated without resolving a retired source.";
                    return true;
                }
                catch (Exception error) { detail = Failure("Cart transfer validation rejected", error); return false; }
                finally { _busy = false; }
            }

            /// <summary>
            /// Valid only on a held, unrestored destination that owns a live, attached replacement.
            /// The replacement's packed network id is authorized, then it is claimed, then its
            /// physics are held. A throw at any of these steps quarantines, because part of the
            /// birth hold may already be installed.
            /// </summary>
            public bool TryQuiesceReplacement(BoltEntity replacement, BoltMigrationSnapshot snapshot, out string detail)
            {
                detail = "Replacement birth hold requires the destination game thread.";
                if (!Enter()) return false;
                try
                {
                    RequireContext(); RequireUsable(); RequirePayload(snapshot);
                    Require(_held && !_restored && _role == BoltMigrationRole.Destination,
                        "Only the prepared destination may hold its new owner.");
                    _players?.RequireHeld();
                    Require(Live(replacement) && replacement.isAttached && replacement.isOwner,
                        "The exact new native owner is required before startup hold acquisition.");
                    _birth.Authorize(replacement.networkId.PackedValue); _birth.Claim(replacement); _birth.HoldPhysics();
                    detail = "Fresh replacement physics and writer callbacks held; ordinary native Start remains enabled.";
                    return true;
                }
                catch (Exception error) { Quarantine(); detail = Failure("Replacement hold unconfirmed", error); return false; }
                finally { _busy = false; }
            }

            /// <summary>
            /// Returns Rejected on any failure and passes through any birth result that is not
            /// Ready. On a non-destination role it returns Pending until all four replicated
            /// ConnectedSlots carry the seat network ids in _wire. For example, if slot 2 still
            /// shows a stale id, the caller gets Pending and can ask again later.
            /// </summary>
            public BoltMigrationAdmission ReadReplacementAdmission(BoltEntity replacement,
                BoltMigrationRole role, BoltMigrationSnapshot snapshot, out string detail)
            {
                detail = "Replacement admission requires the selected game thread.";
                if (!Enter()) return BoltMigrationAdmission.Rejected;
                try
                {
                    RequireContext(); RequireUsable(); RequirePayload(snapshot);
                    Require(_held && role == _role && !_restored, "Replacement phase or role differs.");
                    _occupantWriters.RequireHeld();
                    _save.RequireHeld(); _occupants.RequireParked(); _players?.RequireHeld();
                    BoltMigrationAdmission birth = _birth.Read(replacement, out detail);
                    if (birth != BoltMigrationAdmission.Ready) return birth;
                    if (role != BoltMigrationRole.Destination)
                    {
                        // The four-slot schema is required because the loop below reads seats 0 to
                        // 3 from both the state and _wire.
                        Require(replacement.TryFindState<IGolfCartState>(out IGolfCartState state) &&
                            state.ConnectedSlots.Length == 4, "Replacement state schema differs.");
                        for (int slot = 0; slot < 4; slot++)
                            if (state.ConnectedSlots.GetValueNetworkId(slot).PackedValue !=
                                _wire.Cart.Seats[slot].NetworkId)
                            {
                                detail = "Waiting for exact authoritative seat replication.";
                                return BoltMigrationAdmission.Pending;
                            }
                    }
                    return BoltMigrationAdmission.Ready;
                }
                catch (Exception error) { detail = Failure("Replacement admission rejected", error); return BoltMigrationAdmission.Rejected; }
                finally { _busy = false; }
            }

            /// <summary>
            /// TryRestore always restores as destination; TryRebindReplica reaches Restore with
            /// destination false for the other roles.
            /// </summary>
            public bool TryRestore(BoltEntity replacement, BoltMigrationSnapshot snapshot, out string detail)
                => Restore(replacement, snapshot, true, out detail);
            /// <summary>
            /// On the destination, TryRestore has already done the restoration, so rebind only
            /// confirms that the same replacement is bound and that occupants and writers are still
            /// held.
            /// </summary>
            public bool TryRebindReplica(BoltEntity replacement, BoltMigrationSnapshot snapshot, out string detail)
            {
                if (_role != BoltMigrationRole.Destination)
                    return Restore(replacement, snapshot, false, out detail);
                detail = "Destination rebind validation requires the selected game thread.";
                if (!Enter()) return false;
                try
                {
                    RequireContext(); RequireUsable();
                    Require(_restored && SameEntity(_replacement.Binding.Entity, replacement), "Destination cart is not restored.");
                    RequirePayload(snapshot);
                    _occupantWriters.RequireHeld();
                    _occupants.RequireMoved(); _players?.RequireHeld();
                    detail = "Destination already restored; retained occupants remain held.";
                    return true;
                }
                catch (Exception error) { detail = Failure("Destination rebind validation rejected", error); return false; }
                finally { _busy = false; }
            }
            /// <summary>
            /// Single-use and role-bound: the replacement's ownership must match the destination
            /// flag. Before physics restoration begins, a failure is a plain rejection. After it
            /// begins, a failure quarantines, and the detail warns the caller not to replay.
            /// </summary>
            bool Restore(BoltEntity replacement, BoltMigrationSnapshot snapshot, bool destination, out string detail)
            {
                detail = "Cart restoration requires the exact initialized replacement.";
                if (!Enter()) return false;
                bool failureOpen = false; bool physicsInstalled = false;
                try
                {
                    RequireContext(); RequireUsable(); RequirePayload(snapshot);
                    Require(_held && !_restored && destination == (_role == BoltMigrationRole.Destination) &&
                        replacement.isOwner == destination, "Replacement restoration is single-use and role-bound.");
                    _occupantWriters.RequireHeld();
                    _save.RequireHeld(); _players?.RequireHeld();
                    // The birth Read's own detail becomes the failure message if the replacement
                    // is not Ready.
                    Require(_birth.Read(replacement, out detail) == BoltMigrationAdmission.Ready, detail);
                    physicsInstalled = true; failureOpen = true;
                    // Physics come back first. A writer hold is then built on the replacement and
                    // suspended before the birth hold is released, so the replacement's writers
                    // are never left without a hold.
                    _birth.RestorePhysicsBeforeHold();
                    Binding binding = new Binding(replacement);
                    _occupants.StageReplacement(binding);
                    _replacement = new CartWriterHold(binding, allowReplica: true);
                    _replacement.Suspend(); _birth.Release(); _occupants.BindAfterRetirement(binding);
                    // Only the destination writes cart values from _wire. Network seeds are
                    // prepared from the transforms before the cart and body are restored and
                    // applied afterwards, and a readback must then equal the payload exactly.
                    if (destination)
                    {
                        CartSeedBinding[]? networkSeeds = PrepareCartNetworkSeeds(
                            binding, _wire.Cart.Transforms);
                        RestoreCart(binding.Cart, binding.CartState, new GolfCartValues(_wire.Cart.Velocity,
                            _wire.Cart.Steering, _wire.Cart.Power, _wire.Cart.WheelRpms,
                            _wire.Cart.AudioParameters, _wire.Cart.Drive));
                        RestoreBody(binding.Body, _wire.Cart.Body);
                        RestoreCartNetworkSeeds(binding, _wire.Cart.Transforms,
                            networkSeeds);
                        _replacement.ImportLocalState(_wire.Lifecycle);
                        VehicleValues v = Capture(binding);
                        Require(v.Body == _wire.Cart.Body &&
                            v.GolfCart.Drive == _wire.Cart.Drive && v.GolfCart.Velocity == _wire.Cart.Velocity &&
                            v.GolfCart.SteeringWheelRotation == _wire.Cart.Steering && v.GolfCart.Power == _wire.Cart.Power &&
                            Equal(v.GolfCart.WheelRpms, _wire.Cart.WheelRpms) &&
                            Equal(v.GolfCart.AudioParameters, _wire.Cart.AudioParameters), "Restored cart/body value readback differs.");
                    }
                    else
                    {
                        // The other roles copy the source's local state but keep the replacement's
                        // own Kinematic flag.
                        _replacement.ImportLocalState(
                            _source.State.Export() with { Kinematic = _replacement.State.Export().Kinematic });
                    }
                    // The save binding returns the binding that the replacement, occupants and
                    // players rebind to. The retired source is released only after that, and
                    // _restored is set last, so a throw leaves it false.
                    Binding customary = _save.Bind(binding, _wire.Save, destination);
                    _replacement.Rebind(customary); _occupants.RebindTarget(customary);
                    _players?.Rebind(customary); _source.ReleaseRetired(); _replacement.RequireSuspended();
                    _occupants.RequireMoved(); _occupantWriters.RequireHeld();
                    _restored = true;
                    detail = "New cart restored, exact occupants rebound and destination-only save custody imported; all writers remain held.";
                    return true;
                }
                catch (Exception error) { if (physicsInstalled) Quarantine();
                    detail = Failure(failureOpen ? "Cart restoration unconfirmed; do not replay" : "Cart restoration rejected", error); return false; }
                finally { _busy = false; }
            }

            /// <summary>
            /// If the entity is the original candidate, resuming means cancelling the migration;
            /// otherwise the replacement is resumed.
            /// </summary>
            public bool TryResume(BoltEntity entity, out string detail)
            {
                if (_candidate != null && SameEntity(entity, _candidate.Entity)) return Cancel(entity, out detail);
                return Resume(entity, out detail);
            }

            public bool TryResumeReplica(BoltEntity replacement, BoltMigrationSnapshot snapshot, out string detail)
            {
                // The payload is checked before Enter, so a bad payload is reported without
                // touching _busy.
                try { RequirePayload(snapshot); }
                catch (Exception error) { detail = Failure("Cart resume payload rejected", error); return false; }
                return Resume(replacement, out detail);
            }

            /// <summary>
            /// A second call for the same restored replacement returns true without repeating any
            /// work. The player runtime decides the order: without it, saving and serialization are
            /// enabled before writers are released; with it, they are enabled only after the
            /// players resume.
            /// </summary>
            bool Resume(BoltEntity entity, out string detail)
            {
                detail = "Cart resumption requires aggregate repair authorization and the exact new cart.";
                if (!Enter()) return false;
                bool failureOpen = false;
                try
                {
                    RequireContext();
                    Require(!_uncertain && !_cancelled && _restored && SameEntity(entity, _replacement.Binding.Entity), "Replacement cart is not restored.");
                    if (_resumed) { detail = "This exact replacement was already resumed."; return true; }
                    _occupantWriters.RequireHeld(); _occupants.RequireMoved(); _replacement.RequireSuspended(); _save.RequireHeld();
                    _players?.PrepareResume(_replacement.Binding);
                    // From here on, part of the resumption may have happened, so any failure
                    // quarantines.
                    failureOpen = true;
                    if (_players == null) { _save.ResumeSaving(); _replacement.SerializeAllowed = entity.isOwner; }
                    _occupants.ResumeRadio(true);
                    // Marking the release attempt straight after the writers are released tells
                    // Quarantine, when players exist, to keep the replacement suspended rather
                    // than quarantine it.
                    _occupantWriters.Release(); _replacementReleaseAttempted = true;
                    _replacement.Resume(_replacement); _occupants.Unregister();
                    _players?.Resume();
                    if (_players != null) { _save.ResumeSaving(); _replacement.SerializeAllowed = entity.isOwner; }
                    _resumed = true;
                    detail = "Exact new cart and original occupant actions resumed; only destination saving is enabled.";
                    return true;
                }
                catch (Exception error) { if (failureOpen) Quarantine();
                    detail = Failure("Cart resumption unconfirmed", error); return false; }
                finally { _busy = false; }
            }

            public bool TryCancelReplica(BoltEntity original, out string detail) => Cancel(original, out detail);

            /// <summary>
            /// Allowed only before restoration or resumption, and only while the original still
            /// matches the candidate. Repeated calls return true once cancelled. A partial radio
            /// pause or partial IK parking refuses, because their state cannot be certified.
            /// </summary>
            bool Cancel(BoltEntity original, out string detail)
            {
                detail = "Cart cancellation requires the intact original lifetime.";
                if (!Enter()) return false;
                bool failureOpen = false;
                try
                {
                    RequireContext(); Require(_candidate != null && !_restored && !_resumed && SameEntity(original, _candidate.Entity) && _candidate.Matches(), "Original cart cannot be resumed after retirement.");
                    if (_cancelled) { detail = "This exact original was already restored."; return true; }
                    Require(_holdAttempted && _source != null && _occupants != null && _save != null,
                        "No original hold was acquired by this adapter.");
                    Require(!_radioPauseAttempted || _radioPaused,
                        "Native radio pause was partial; cancellation cannot certify its audio state.");
                    Require(!_parkAttempted || _parked,
                        "IK parking was partial; cancellation cannot certify original target bindings.");
                    if (_source.IsHeld)
                        _source.RequireCancellationState();
                    Require(_occupants.MatchesRestoredReferences(_candidate), "Original occupant bindings changed.");
                    _players?.PrepareCancel();
                    failureOpen = true;
                    // With a player runtime, the source release counts as attempted before any
                    // release work, so a failure in the save cancel makes Quarantine keep the
                    // source suspended.
                    if (_players != null) _sourceReleaseAttempted = true;
                    _save.Cancel();
                    // Serialization of the original is turned back on only if the captured save
                    // claim was active.
                    _source.SerializeAllowed = _save.Captured.Active;
                    // Attempt flags are cleared together with their success flags, so the
                    // partial-state checks above see a clean state afterwards.
                    if (_parked) { _occupants.CancelParked(); _parked = false; _parkAttempted = false; }
                    if (_radioPaused) { _occupants.ResumeRadio(false); _radioPaused = false; _radioPauseAttempted = false; }
                    _occupantWriters.Cancel();
                    if (_source.IsHeld) { _sourceReleaseAttempted = true; _source.Resume(_source); }
                    _birth.Release(); _occupants.Unregister(); _players?.Cancel(); _cancelled = true;
                    detail = "Original save claim, parked targets and occupant writers restored without dismounting.";
                    return true;
                }
                catch (Exception error) { if (failureOpen) Quarantine();
                    detail = Failure("Cart cancellation rejected or unconfirmed", error); return false; }
                finally { _busy = false; }
            }

            /// <summary>
            /// Confirms that the original hold is intact: the candidate still matches, the source
            /// is suspended, its state is unchanged against the candidate's components, and every
            /// hold is in place.
            /// </summary>
            void RequireHeldOriginal()
            {
                Require(_held && !_restored && _candidate.Matches(), "Original held cart changed.");
                _source.RequireSuspended();
                _source.State.RequireUnchanged(_candidate, _source.Components);
                _occupantWriters.RequireHeld(); _occupants.RequireParked(); _save.RequireHeld(); _players?.RequireHeld();
            }
            /// <summary>
            /// Kinematic bodies pass. Dynamic bodies must be asleep with zero linear and angular
            /// velocity, so a sleeping body with velocity (0, 0, 0.01) is refused.
            /// </summary>
            static void RequireSettledBody(Binding binding)
            {
                VehicleBodyValues body = CaptureBody(binding.Body);
                Require(body.IsKinematic || (body.IsSleeping && body.Velocity == System.Numerics.Vector3.Zero &&
                    body.AngularVelocity == System.Numerics.Vector3.Zero),
                    "Moving or awake dynamic carts require unmapped native physics history and are not admitted.");
            }
            /// <summary>
            /// The adapter becomes terminal once it is uncertain, cancelled or resumed.
            /// </summary>
            void RequireUsable() { Require(!_uncertain && !_cancelled && !_resumed, "Cart adapter is terminal."); }
            /// <summary>
            /// Exceptions from the player quarantine and the writer re-hold are swallowed so the
            /// remaining steps still run. With a player runtime and an attempted release, source
            /// and replacement are kept suspended; otherwise each is quarantined only if still
            /// held.
            /// </summary>
            void Quarantine()
            {
                _uncertain = true;
                try { _players?.Quarantine(); } catch (Exception) { }
                if (_players != null)
                {
                    try { _occupantWriters?.ReholdForPlayerRuntime(); }
                    catch (Exception) { }
                }
                if (_players != null && _sourceReleaseAttempted) _source?.KeepSuspended();
                else _source?.QuarantineIfHeld();
                if (_players != null && _replacementReleaseAttempted) _replacement?.KeepSuspended();
                else _replacement?.QuarantineIfHeld();
                _occupants?.QuarantineStagedReplacement();
            }
            /// <summary>
            /// Checks the contract id, version, the fixed state type id, equality with _plan once
            /// _plan is valid, and a payload length above zero and within CartSnapshotLimit. After
            /// deserializing, the payload bytes must equal their re-encoding, so whitespace or a
            /// different field order is refused. The cart identity and pose must also match the
            /// snapshot plan.
            /// </summary>
            CartTransferData Decode(BoltMigrationSnapshot snapshot)
            {
                Require(snapshot != null && snapshot.Plan.ContractId == ContractId &&
                    snapshot.Plan.ContractVersion == ContractVersion &&
                    (snapshot.Plan.StateTypeId == 233) &&
                    (!_plan.IsValid || snapshot.Plan == _plan) && snapshot.PayloadSpan.Length > 0 && snapshot.PayloadSpan.Length <= CartSnapshotLimit, "Wrong or oversized cart transfer contract.");
                CartTransferData data = JsonSerializer.Deserialize<CartTransferData>(
                    snapshot.PayloadSpan, CartSnapshotJson)!;
                Require(snapshot.PayloadSpan.SequenceEqual(EncodeTransfer(data)) &&
                    data.Cart.OriginalNetworkId == snapshot.Plan.OldNetworkId &&
                    data.Cart.PrefabId == snapshot.Plan.PrefabId &&
                    data.Cart.Body.Position == V(snapshot.Position) &&
                    data.Cart.Body.Rotation == Q(snapshot.Rotation), "Cart snapshot identity, pose or canonical encoding differs.");
                return data;
            }
            /// <summary>
            /// Fails whenever no payload has been accepted, so every step after TryValidateSnapshot
            /// depends on that call having succeeded.
            /// </summary>
            void RequirePayload(BoltMigrationSnapshot snapshot)
                => Require(_wire != null && EncodeTransfer(Decode(snapshot))
                    .AsSpan().SequenceEqual(EncodeTransfer(_wire)), "The cart transaction payload changed.");
            /// <summary>
            /// Both validates and canonicalizes: version 1, cart snapshot, save custody and
            /// lifecycle are checked, then the save record is cross-checked against the cart's save
            /// identity. For example, SavedCartPower must equal record.Power when DataLength is 1
            /// and must be null otherwise. The serialized bytes must also fit within
            /// CartSnapshotLimit.
            /// </summary>
            static byte[] EncodeTransfer(CartTransferData data)
            {
                Require(data != null && data.Version == 1, "Unknown cart transfer version.");
                ValidateCartSnapshot(data.Cart); CartMigrationSaveCustody.Validate(data.Save);
                CartLocalState.Validate(data.Lifecycle);
                CartSaveRecord record = data.Save.Record;
                VehicleSaveIdentity save = data.Cart.Save;
                Require(record.Name == save.ObjectNameId && record.ItemId == save.ItemId &&
                    record.State == save.State && record.RuntimeCreated == save.RuntimeCreated &&
                    record.Position == save.SavedPosition && record.Rotation == save.SavedRotation &&
                    !save.HasOpaqueData && save.SavedCartPower == (record.DataLength == 1 ? record.Power : null) &&
                    data.Save.IgnorePosition == save.IgnorePosition && data.Save.IgnoreRotation == save.IgnoreRotation,
                    "Cart value and save-custody identities or contents differ.");
                byte[] encoded = JsonSerializer.SerializeToUtf8Bytes(data, CartSnapshotJson);
                Require(encoded.Length <= CartSnapshotLimit, "Cart transfer exceeds its payload bound.");
                return encoded;
            }
        }

        /// <summary>
        /// Places a transform in the cart hierarchy by parent and sibling index, together with its
        /// name, active flag, position, rotation and scale.
        /// </summary>
        private sealed record CartHierarchyPose(int Parent, int Sibling, string Name, bool Active,
            System.Numerics.Vector3 Position, System.Numerics.Quaternion Rotation, System.Numerics.Vector3 Scale);

        private sealed partial record CartTransformValues(int Simulate, int Render,
            System.Numerics.Vector3 PreviousPosition, System.Numerics.Vector3 CurrentPosition,
            System.Numerics.Quaternion PreviousRotation, System.Numerics.Quaternion CurrentRotation);
    }
}
