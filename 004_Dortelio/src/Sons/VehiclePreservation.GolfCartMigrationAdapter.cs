/*
 * Admits one settled, occupied golf cart for network migration and then holds it through planning,
 * quiescence and payload capture. CanMigrate preflights the cart and records it as the candidate.
 * TryBeginPreparation binds one matching plan and role to that candidate. TryQuiesce or
 * TryQuiesceReplica then acquire the occupant, writer, player, save and replacement holds in a
 * fixed order and set _held. Once held, TryCapture serializes a transfer payload that must stay
 * byte-identical, and TryAuthorizeReplacementIdentity arms the replacement gate for one network
 * id. Every public step shares the same candidate, plan and phase flags, so the calls must come in
 * this order.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Numerics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BepInEx.Unity.IL2CPP.Utils;
using SonsSdk;
using UnityEngine;
using RedLoader;
using HarmonyLib;
using Sons.Ai.Vail;
using Sons.Gameplay;

namespace Dortelio.Sons;

public static partial class VehiclePreservation
{
    public sealed partial class GolfCartMigrationAdapter : IBoltMigrationAdapter, IBoltMigrationPlanParticipant, IBoltMigrationReplicaLifecycle, IBoltMigrationReplacementAdmission, IBoltMigrationReplacementIdentity, IBoltMigrationAdmission
    {
        /// <summary>
        /// Set only by a successful unheld CanMigrate; every later step compares the plan id,
        /// prefab and entity against it.
        /// </summary>
        private Binding? _candidate;
        private CartOccupants? _occupants;
        private CartWriterHold? _source;
        private CartWriterHold? _replacement;
        private CartOccupantWriterHold? _occupantWriters;
        /// <summary>
        /// Only the second constructor assigns this; CanMigrate's authority check and both
        /// CartPlayerMigration.Capture calls read it.
        /// </summary>
        private readonly ICartPlayerMigrationLifecycle _playerLifecycle = null!;
        private CartPlayerMigration? _players;
        private CartMigrationSaveCustody? _save;
        private CartReplacementGate? _birth;
        private CartTransferData? _wire;
        private BoltMigrationPlan _plan;
        private BoltMigrationRole _role;
        /// <summary>
        /// Becomes true only after every HoldOriginal step succeeds, which switches CanMigrate into
        /// its held-cart branch.
        /// </summary>
        private bool _held;
        private bool _restored;
        private bool _resumed;
        private bool _cancelled;
        /// <summary>
        /// When set, ReadAdmission answers Rejected instead of Pending, and neither preparation nor
        /// reference capture will start.
        /// </summary>
        private bool _uncertain;
        /// <summary>
        /// HoldOriginal sets each Attempted flag before its step and the matching result flag after
        /// it, so a failure in between leaves a step marked as started but not finished.
        /// </summary>
        private bool _holdAttempted;
        private bool _radioPauseAttempted;
        private bool _radioPaused;
        private bool _parkAttempted;
        private bool _parked;
        private bool _sourceReleaseAttempted;
        private bool _replacementReleaseAttempted;

        /// <summary>
        /// TryBeginPreparation rejects any plan whose contract id or version differs from these two
        /// values.
        /// </summary>
        public Guid ContractId => new("415de540-9d78-4449-a3e5-4e0158f97ca5");
        public uint ContractVersion => 1;

        public GolfCartMigrationAdapter()
        {
        }

        public GolfCartMigrationAdapter(ICartPlayerMigrationLifecycle playerLifecycle)
        {
            _playerLifecycle = playerLifecycle ?? throw new ArgumentNullException(nameof(playerLifecycle));
        }

        public bool TryAuthorizeReplacementIdentity(ulong networkId, out string detail)
        {
            // Set before Enter so that the early false return still carries a reason.
            detail = "Replacement identity authorization requires a held source/observer.";
            if (!Enter()) return false;
            try
            {
                RequireContext();
                RequireUsable();
                // Allowed only while the original is held, the role is not Destination, and
                // restoration has not happened yet.
                Require(_held && _role != BoltMigrationRole.Destination && !_restored, "Replacement identity authorization has the wrong role or phase.");
                _players?.RequireHeld();
                _birth!.Authorize(networkId);
                detail = "Exact replacement identity authorized; acquisition waits for local retirement and never selects by pose.";
                return true;
            }
            catch (Exception ex)
            {
                // Holds are already acquired at this point, so any failure quarantines instead of
                // releasing them.
                Quarantine();
                detail = Failure("Replacement identity authorization rejected", ex);
                return false;
            }
            finally { _busy = false; }
        }

        public BoltMigrationAdmission ReadAdmission(BoltEntity original, BoltMigrationRole role, BoltMigrationSnapshot snapshot, out string detail)
        {
            // A null snapshot skips validation, so CanMigrate succeeding with no snapshot yields
            // Ready.
            if (CanMigrate(original, out detail) && (snapshot == null || TryValidateSnapshot(snapshot, out detail))) return BoltMigrationAdmission.Ready;
            // Pending lets the caller ask again; once the adapter is uncertain, cancelled or
            // resumed, the answer is final.
            return _uncertain || _cancelled || _resumed ? BoltMigrationAdmission.Rejected : BoltMigrationAdmission.Pending;
        }

        public bool CanMigrate(BoltEntity entity, out string detail)
        {
            detail = "Cart preflight requires the selected game thread.";
            if (!Enter()) return false;
            CartOccupants? candidate = null;
            try
            {
                RequireContext();
                RequireUsable();
                // When held, three cases are admitted: the original by packed network id, a
                // restored replacement, or an unrestored replacement vetted by the gate.
                if (_held)
                {
                    Require(Live(entity) && entity.isAttached, "Held cart admission requires an exact live attachment.");
                    if (entity.networkId.PackedValue == _candidate!.Id)
                    {
                        Require(SameEntity(entity, _candidate.Entity), "Original held cart identity differs.");
                        RequireHeldOriginal();
                        detail = "Exact cart and occupant preservation holds remain acquired."; return true;
                    }
                    _occupantWriters!.RequireHeld(); _save!.RequireHeld(); _players?.RequireHeld();
                    if (_restored)
                    {
                        Require(SameEntity(entity, _replacement!.Binding.Entity), "Restored cart identity differs.");
                        _replacement.RequireSuspended(); _occupants!.RequireMoved();
                        detail = "Exact restored cart and occupant preservation holds remain acquired."; return true;
                    }
                    // An unrestored replacement passes only while occupants are parked, the gate
                    // reports Ready for this entity, and its prefab equals the original's.
                    _occupants!.RequireParked();
                    Require(_birth!.Read(entity, out detail) == BoltMigrationAdmission.Ready, detail);
                    Require(entity.prefabId.Value == _candidate.Prefab, "Replacement prefab differs.");
                    return true;
                }
                var binding = new Binding(entity);
                Require(binding.Cart != null && entity.gameObject.activeInHierarchy && !entity.isFrozen, "Only an active, settled physical GolfCart is admitted.");
                // An already acquired driver authority is tolerated only when the lifecycle is the
                // runtime type and reports that it can yield for this entity.
                Require(!CartDriverAuthorityHooks.IsAcquired(binding.Cart) || _playerLifecycle is CartPlayerMigrationRuntime runtime && runtime.CanYieldActiveAuthority(entity), "Existing authority must be the exact drained driver lease retained by this provider; other active or quarantined policies cannot migrate.");
                RequireSettledBody(binding);
                CartWriterHooks.RequireInitialized(binding.Cart);
                CartOccupantWriterHooks.RequireReady();
                // The holds built here are trial constructions whose results are discarded; they
                // run the same constructors HoldOriginal uses, so failures surface before anything
                // is acquired.
                candidate = new(binding, null, CaptureRetainedOccupantPairs(binding));
                _ = CartPlayerMigration.Capture(candidate, _playerLifecycle);
                candidate.Register();
                _ = new CartWriterHold(binding, true);
                _ = new CartOccupantWriterHold(candidate);
                _ = new CartMigrationSaveCustody(binding);
                _ = CaptureCartSnapshotData(binding);
                // Rechecks the binding after the trial constructions and refuses if a reentrant
                // call happened meanwhile.
                Require(binding.Matches() && !_reentered, "Cart changed during admission.");
                _candidate = binding;
                detail = "Settled occupied cart, retained occupants, native writers and save custody preflighted.";
                return true;
            }
            catch (Exception ex) { detail = Failure("Occupied GolfCart admission rejected", ex); return false; }
            finally { candidate?.Unregister(); _busy = false; }
        }

        public bool TryBeginPreparation(BoltMigrationPlan plan, BoltMigrationRole role, ControlPeer peer, out string detail)
        {
            detail = "A current exact occupied-cart plan is required.";
            // Accepts at most one plan: a second call fails because _plan is already valid. A plan
            // whose OldNetworkId or PrefabId differs from the candidate returns false with the
            // preset detail.
            if (_candidate is null || _held || _uncertain || _plan.IsValid || !plan.IsValid || plan.ContractId != ContractId || plan.ContractVersion != ContractVersion || plan.OldNetworkId != _candidate.Id || plan.PrefabId != _candidate.Prefab || plan.StateTypeId != 233) return false;
            _plan = plan; _role = role;
            detail = "Exact cart transaction recorded without native mutation.";
            return true;
        }
        public bool TryPrepareReferences(ulong oldNetworkId, out IBoltMigrationReferenceRepair? references, out string detail)
        {
            references = null; detail = "Read-only cart admission must precede reference capture.";
            if (_candidate is null || _candidate.Id != oldNetworkId || _held || _uncertain) return false;
            // The predicate returns false for every argument it receives.
            return BoltMigrationReferences.TryCaptureLoadedReferences(oldNetworkId, static (_, _, _) => false, out references, out detail);
        }

        public bool TryQuiesce(BoltEntity entity, out string detail) => HoldOriginal(entity, BoltMigrationRole.Source, out detail);
        public bool TryQuiesceReplica(BoltEntity original, BoltMigrationRole role, out string detail) => HoldOriginal(original, role, out detail);

        private bool HoldOriginal(BoltEntity entity, BoltMigrationRole role, out string detail)
        {
            detail = "Cart quiescence requires the exact prepared role and game thread.";
            if (!Enter()) return false;
            // Records whether occupants and holds were constructed, which decides whether a
            // failure only unregisters or must quarantine.
            var aggregateRegistered = false;
            try
            {
                RequireContext(); RequireUsable();
                // The role must equal the one recorded by TryBeginPreparation, and the candidate
                // must still match the entity.
                Require(_plan.IsValid && _role == role && !_held && _candidate!.Matches() && SameEntity(entity, _candidate.Entity), "Original cart preparation differs.");
                RequireSettledBody(_candidate);
                _occupants = new(_candidate, null, CaptureRetainedOccupantPairs(_candidate));
                _players = CartPlayerMigration.Capture(_occupants, _playerLifecycle);
                _occupants.Register();
                // The occupants must be registered before these holds are constructed, because the
                // occupant writer hold takes them as input.
                _source = new(_candidate, true); _save = new(_candidate); _occupantWriters = new(_occupants); _birth = new(_candidate);
                aggregateRegistered = true;
                _holdAttempted = true;
                // Writers and players are acquired before the source writer is suspended; the
                // radio pause and parking follow, and the save reservation and gate arming come
                // last.
                _occupantWriters.Acquire(); _players?.Acquire(_plan, role, _candidate); _source.Suspend();
                _radioPauseAttempted = true; _occupants.PauseSourceRadio(); _radioPaused = true;
                _parkAttempted = true; _occupants.ParkBeforeRetirement(); _parked = true;
                _save.Reserve(); _birth.Arm(); _held = true;
                RequireHeldOriginal();
                detail = "Cart, retained occupants and original save custody held until cancellation or aggregate repair.";
                return true;
            }
            catch (Exception ex)
            {
                // Before registration only the occupants need undoing; afterwards some holds may
                // be partly acquired, so the adapter quarantines.
                if (aggregateRegistered) Quarantine(); else _occupants?.Unregister();
                detail = Failure(aggregateRegistered ? "Cart pause unconfirmed; keep held" : "Cart pause rejected", ex);
                return false;
            }
            finally { _busy = false; }
        }

        public bool TryCapture(BoltEntity entity, out byte[] payload, out string detail)
        {
            payload = null!; detail = "Cart capture requires the held original owner.";
            if (!Enter()) return false;
            try
            {
                RequireContext(); RequireUsable(); RequireHeldOriginal();
                Require(_role == BoltMigrationRole.Source && SameEntity(entity, _candidate!.Entity) && entity.isOwner, "Only the exact original owner may capture transfer values.");
                // Transfer version 1 combines cart snapshot values, captured save custody and the
                // exported state of the source writer hold.
                var transfer = new CartTransferData(1, CaptureCartSnapshotData(_candidate), _save!.Captured, _source!.State.Export());
                var bytes = EncodeTransfer(transfer);
                RequireHeldOriginal();
                // Captures and encodes a second time and compares the bytes; any drift between the
                // two reads fails the capture.
                Require(bytes.AsSpan().SequenceEqual(EncodeTransfer(new CartTransferData(1, CaptureCartSnapshotData(_candidate), _save.Captured, _source.State.Export()))) && !_reentered, "Held cart changed during capture.");
                // A repeated capture must reproduce the first stored payload exactly, so calling
                // twice yields the same bytes or fails.
                if (_wire is not null) Require(bytes.AsSpan().SequenceEqual(EncodeTransfer(_wire)), "Captured transfer changed.");
                _wire = transfer; payload = bytes;
                detail = "Independent occupied-cart, timer and save-custody payload captured.";
                return true;
            }
            catch (Exception ex) { detail = Failure("Cart transfer capture rejected", ex); return false; }
            finally { _busy = false; }
        }
    }
    /// <summary>
    /// Carries the version number written by TryCapture together with cart, save and lifecycle
    /// sections that are encoded as one payload.
    /// </summary>
    private sealed record CartTransferData(int Version, CartSnapshotData Cart, CartSaveTransfer Save, CartLifecycleData Lifecycle);
    /// <summary>
    /// Filled from _source.State.Export() during capture, holding per-component arrays alongside
    /// scalar cart settings.
    /// </summary>
    private sealed record CartLifecycleData(CartTimerState[] Timers, CartWaterState[] Water, CartFloatState[] Floating, string[] Paths, bool[] Enabled, float Cloud, long TimeTicks, bool Lights, bool DistanceActive, bool Kinematic, bool Shove, int Zoom, int TerrainAudio, System.Numerics.Quaternion WaterRotation);
}
