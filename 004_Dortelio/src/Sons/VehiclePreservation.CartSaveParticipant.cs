/*
 * Guards three stages of moving a golf cart onto a replacement network entity: releasing driver
 * authority after the driver has exited to the ground, carrying the cart's save record across as a
 * serialized receipt, and holding the cart's player occupants through an external lifecycle. Each
 * public step passes an Enter gate, checks its preconditions with Require calls, and turns any
 * caught exception into a failure detail or result. Save custody runs reserve, export or accept,
 * bind, then resume; cancel is allowed only before binding. Player migration runs Capture,
 * Acquire, Rebind, PrepareResume, Resume, or PrepareCancel then Cancel, and each step rechecks its
 * hold and identities.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using HarmonyLib;
using Newtonsoft.Json;
using PathologicalGames;
using RedLoader;
using Sons.Ai.Vail;
using Sons.Animation.Mae;
using Sons.Atmosphere;
using Sons.Interfaces;
using Sons.Events;
using Sons.Gameplay.GameSetup;
using Sons.Gui;
using Sons.Gui.Input;
using Sons.Input;
using Sons.Inventory;
using Sons.Items.Core;
using Sons.Multiplayer;
using Sons.Physics;
using Sons.Save;
using Sons.Settings;
using Sons.Weapon;
using SonsSdk;
using TheForest.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


namespace Dortelio.Sons;

public static partial class VehiclePreservation
{
    public sealed partial class CartDriverAuthority
    {
        /// <summary>
        /// Hands an empty cart back to native control. It checks context, the fully empty driver
        /// seat and the still-current exit proposal, in that order. It then pushes an empty input,
        /// re-enables root transform sync and makes the body non-kinematic.
        /// </summary>
        public bool TryReleaseAfterDismount(out string detail)
        {
            detail = "Cart authority remains held until the exact driver seat is empty.";
            // A refused Enter returns before the try, so the finally that clears _busy does not
            // run on this path.
            if (!Enter()) return false;
            var mutated = false;
            try
            {
                RequireContext();
                RequireEmptyDriverSeat();
                RequireExitProposalCurrent();
                // Set before the first native write, so any later exception quarantines the cart
                // instead of reporting a plain rejection of a half-released state.
                mutated = true;
                // _policyWrite is raised only around the native writes; the inner finally lowers
                // it even when a native call throws.
                _policyWrite = true;
                try
                {
                    // Clearing _hasInput first makes ApplyInput push a neutral input, so the
                    // released cart does not keep the driver's last command.
                    _hasInput = false;
                    ApplyInput();
                    _binding.Cart.SetRootTransformSynced(true);
                    _binding.Cart.SetToKinematic(false);
                }
                finally
                {
                    _policyWrite = false;
                }
                // Confirms after the writes that no failure was recorded, nothing reentered, and
                // the physics body really became dynamic.
                Require(FailureDetail is null && !_reentered && !_binding.Body.isKinematic, "Native empty-cart release failed or reentered the vehicle operation.");
                CommitReceivedExit();
                CartDriverAuthorityHooks.Remove(this);
                // _released is set last; any later call fails RequireEmptyDriverSeat on
                // !_released, so release happens once.
                _released = true;
                detail = "Empty cart returned to its native owner lifecycle.";
                return true;
            }
            catch (Exception exception)
            {
                if (mutated) Quarantine(exception.Message);
                detail = Failure("Cart authority release rejected", exception);
                return false;
            }
            finally { _busy = false; }
        }

        internal bool GroundExitDispatched => _exitRequested;
        internal bool RequiresOrderedExit => _bridge is not null;
        /// <summary>
        /// With no bridge, dispatch completion is not required. For example, _bridge null with
        /// _exitObserved and _exitComplete true counts as settled; with a bridge,
        /// _exitDispatchCompleted must also be true.
        /// </summary>
        internal bool GroundExitSettled => (!RequiresOrderedExit || _exitDispatchCompleted) && _exitObserved && _exitComplete;

        /// <summary>
        /// One combined condition covers this authority's pending work (fixed, late, power, visual,
        /// audio must all be clear), zero input sequences, and every native slot-0 driver field.
        /// Any leftover ghost, IK controller, coroutine, driver state or local action keeps the
        /// seat counted as occupied.
        /// </summary>
        private void RequireEmptyDriverSeat()
        {
            Require(!_released && FailureDetail is null && !_fixed && !_late && !_power && !_visual && !_audio &&
                _binding.Matches() && _dismounting && GroundExitSettled && _selectedInput.Input.Sequence == 0u &&
                _pendingState.Motion.InputSequence == 0u && _binding.CartState.ConnectedSlots.GetValueNetworkId(0).PackedValue == 0u &&
                _binding.Cart._externalGolfCartGhostEntity == null && _binding.Cart._externalGolfCartGhostController == null &&
                _binding.Cart._externalDriverPlayerState == null && !_binding.Cart._externalDriverPlayerInitialized &&
                _binding.Cart._externalEntityTransforms[0] == null && _binding.Cart._externalDriverIkTargetsController == null &&
                _binding.Cart._driverConnectIkCoroutine == null && _binding.Cart._pendingDriverIkTargetsController == null &&
                _binding.Cart._localPlayerDriverAction == null && !_binding.Cart._isLocalConnectedSlots[0],
                "The original driver exit continuation, native seat or selected input has not settled.");
        }

        /// <summary>
        /// Validates a received ground-mode proposal against the exact driver, plan and committed
        /// mode, then returns the cart's first disconnect locator as the exit point.
        /// </summary>
        internal Transform RequireGroundExit(PlayerBridge bridge, PlayerModeTransitionProposal proposal)
        {
            RequireCartIdentity();
            // The requested mode must be Ground at one past the current transition sequence. For
            // example, sequence 7 requires Ground(8). The uint.MaxValue check keeps the +1 from
            // wrapping to 0.
            Require(_started && !_released && FailureDetail is null && _cartMigrationYield is null && ReferenceEquals(_bridge, bridge) && _peer.IsCurrent && bridge.IsGameplayActive && bridge.TryReadCurrentTarget(out var target) &&
                SameEntity(target, _driver) && bridge.TryPeekMovementTransitionProposal(out var received) && received == proposal &&
                proposal.Expected == _mode && _mode.Mode == PlayerClientMovement.NativeMode.GolfCartDriver &&
                _mode.TransitionSequence < uint.MaxValue && proposal.Requested == PlayerClientMovement.NativeModeKey.Ground(_mode.TransitionSequence + 1u) &&
                proposal.MigrationId == bridge.Plan.Id && proposal.Generation == bridge.Plan.Generation && proposal.NetworkId == _driverId &&
                bridge.IsCommittedMovementMode(_mode) && !_fixed && !_late && !_power && !_visual && !_audio && !_exitDispatch && !CartWriterHooks.IsHeld(_binding.Cart) &&
                Dortelio.Sons.VehiclePreservation.OccupantsFor(_binding.Cart) is null, "Driver exit lost its exact actor, received ground proposal or native cart boundary.");
            // After an exit request, the stored proposal must still be current; before one, only
            // the identity is checked.
            if (_exitRequested) RequireExitProposalCurrent();
            else RequireIdentity();
            var locators = _binding.Cart._disconnectPlayerLocators;
            Require(locators is not null && !locators.WasCollected && locators.Length > 0 && Live(locators[0]), "The original driver disconnect locator is unavailable.");
            // Once the exit has settled, the seat must also be fully empty, so a settled exit
            // never hands out a locator while native driver state remains.
            if (GroundExitSettled) RequireEmptyDriverSeat();
            return locators[0];
        }
    }

    /// <summary>
    /// Receipt payload. Record equality compares all five members by value as their types define,
    /// and the == checks in export and accept rely on that.
    /// </summary>
    private sealed record CartSaveEnvelope(int Version, Guid MigrationId, ulong OriginalNetworkId, int PrefabId, CartSaveTransfer Transfer);

    public sealed partial class CartSaveParticipant
    {
        private readonly Binding _source;
        private readonly CartMigrationSaveCustody _custody;
        /// <summary>
        /// Ownership captured at construction; later checks compare it with the live isOwner so a
        /// changed owner is rejected.
        /// </summary>
        private readonly bool _sourceOwner;
        /// <summary>
        /// First accepted envelope and its exact bytes; later receipts must match both.
        /// </summary>
        private CartSaveEnvelope? _accepted;
        private byte[]? _receipt;
        private bool _reserved;
        private bool _bound;
        private bool _finished;
        /// <summary>
        /// Set when a mutation threw after its preflight passed; RequireOpen then blocks every
        /// further step.
        /// </summary>
        private bool _uncertain;

        internal CartSaveParticipant(Binding source, Guid migrationId)
        {
            _source = source;
            MigrationId = migrationId;
            _sourceOwner = source.Entity.isOwner;
            _custody = new CartMigrationSaveCustody(source);
        }

        public Guid MigrationId { get; }
        public ulong OriginalNetworkId => _source.Id;
        public ulong ReplacementNetworkId { get; private set; }

        /// <summary>
        /// Single-use reservation. The preflight requires the source cart to be frozen and inactive
        /// in the hierarchy before custody is reserved.
        /// </summary>
        public BoltMigrationMutationResult TryReserve(out string detail)
        {
            return Mutate(() =>
            {
                Require(!_reserved && !_bound, "Save reservation is single-use.");
                Require(_source.Matches() && _source.Entity.isFrozen && !_source.Entity.gameObject.activeInHierarchy,
                    "Suspend the exact source cart before reserving its save slot.");
            }, () =>
            {
                _custody.Reserve();
                _reserved = true;
            }, "Cart save reservation", out detail);
        }

        /// <summary>
        /// Only the reserved original owner exports. It builds a version-1 envelope from the
        /// custody capture and returns a copy of the cached bytes.
        /// </summary>
        public bool TryExportReceipt(out byte[]? receipt, out string detail)
        {
            receipt = null;
            detail = "Save receipt export requires the selected game thread without reentry.";
            if (!Enter()) return false;
            try
            {
                RequireContext();
                RequireOpen();
                Require(_sourceOwner && _reserved && !_bound && _source.Matches() && _source.Entity.isOwner,
                    "Only the held original owner can export authoritative save custody.");
                _custody.RequireHeld();
                var envelope = new CartSaveEnvelope(1, MigrationId, OriginalNetworkId, _source.Prefab, _custody.Captured);
                // Repeated exports are allowed only when the envelope is unchanged from the one
                // already accepted.
                Require(_accepted is null || _accepted == envelope, "Accepted save receipt differs from the source capture.");
                // ??= reuses the first serialized bytes, so every export of the same envelope is
                // byte-identical.
                _receipt ??= System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(envelope, CartSaveJson);
                Require(_receipt.Length <= CartSaveReceiptLimit && !_reentered, "Save receipt exceeds its bound or capture reentered.");
                _accepted = envelope;
                // The clone keeps callers from altering the cached receipt that later acceptance
                // compares against.
                receipt = (byte[])_receipt.Clone();
                detail = "Exact source save receipt exported; caller owns authenticated peer delivery.";
                return true;
            }
            catch (Exception exception)
            {
                detail = Failure("Save receipt export rejected", exception);
                return false;
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Deserializes a peer's receipt and checks it belongs to this migration, cart and prefab.
        /// It records the receipt without touching native state; it does not require a prior
        /// reservation.
        /// </summary>
        public bool TryAcceptReceipt(ReadOnlySpan<byte> receipt, out string detail)
        {
            detail = "Save receipt acceptance requires the selected game thread without reentry.";
            if (!Enter()) return false;
            try
            {
                RequireContext();
                RequireOpen();
                // The size bound is checked before deserializing, so an empty or oversized buffer
                // never reaches the JSON parser.
                Require(!_bound && receipt.Length is > 0 and <= CartSaveReceiptLimit, "Save receipt is late, empty or oversized.");
                var envelope = System.Text.Json.JsonSerializer.Deserialize<CartSaveEnvelope>(receipt, CartSaveJson);
                Require(envelope is not null && envelope.Version == 1 &&
                    envelope.MigrationId == MigrationId && envelope.OriginalNetworkId == OriginalNetworkId &&
                    envelope.PrefabId == _source.Prefab, "Save receipt does not belong to this exact migration/cart.");
                // A second receipt is a no-op only if both the envelope and the exact bytes equal
                // the accepted ones.
                Require(_accepted is null || (_accepted == envelope && receipt.SequenceEqual(_receipt)), "A different receipt cannot replace accepted save custody.");
                // The original owner may only accept its own capture, never a different
                // authoritative record.
                Require(!_sourceOwner || envelope.Transfer == _custody.Captured, "The source owner cannot import a different authoritative save record.");
                if (_reserved) _custody.RequireHeld();
                _custody.ValidateImport(envelope.Transfer);
                Require(!_reentered, "Save receipt acceptance reentered.");
                _accepted = envelope;
                _receipt ??= receipt.ToArray();
                detail = "Exact save receipt accepted without native mutation.";
                return true;
            }
            catch (Exception exception)
            {
                detail = Failure("Save receipt rejected", exception);
                return false;
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Binds the held custody to the replacement's saver. The preflight builds the Binding and
        /// hands it to the mutation through the captured target variable.
        /// </summary>
        public BoltMigrationMutationResult TryBindReplacement(BoltEntity replacement, bool destination, out string detail)
        {
            Binding? target = null;
            return Mutate(() =>
            {
                Require(_reserved && !_bound && _accepted is not null, "Reserve and accept the source receipt before binding.");
                _custody.RequireHeld();
                target = new Binding(replacement);
                // The cart's saver must be the very object the Binding resolved, compared by
                // native pointer.
                Require(target.Cart != null && Live(target.Saver) && target.Cart._saver?.Pointer == target.Saver.Pointer,
                    "The exact physical replacement saver is required.");
            }, () =>
            {
                _custody.Bind(target!, _accepted!.Transfer, destination);
                ReplacementNetworkId = target!.Id;
                _bound = true;
            }, "Cart save binding", out detail);
        }

        /// <summary>
        /// Read-only check that reserved custody is still held; it changes no flags.
        /// </summary>
        public bool TryValidateHeld(out string detail)
        {
            detail = "Cart save validation requires the selected game thread without reentry.";
            if (!Enter()) return false;
            try
            {
                RequireContext();
                RequireOpen();
                Require(_reserved, "Save custody has not been reserved.");
                _custody.RequireHeld();
                Require(!_reentered, "Cart save validation reentered.");
                detail = "Exact peer-local save custody remains held; no aggregate readiness is implied.";
                return true;
            }
            catch (Exception exception)
            {
                detail = Failure("Cart save validation rejected", exception);
                return false;
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Allowed only after binding; setting _finished makes every later step fail RequireOpen.
        /// </summary>
        public BoltMigrationMutationResult TryResumeSaving(out string detail)
        {
            return Mutate(() => Require(_bound, "Save custody is not bound."), () =>
            {
                _custody.ResumeSaving();
                _finished = true;
            }, "Cart saving resumption", out detail);
        }

        /// <summary>
        /// Allowed only before binding and while the source still matches; it also ends custody
        /// through _finished.
        /// </summary>
        public BoltMigrationMutationResult TryCancel(out string detail)
        {
            return Mutate(() => Require(!_bound && _source.Matches(), "Save custody cannot cancel after source retirement or binding."), () =>
            {
                _custody.Cancel();
                _finished = true;
            }, "Cart save cancellation", out detail);
        }

        private void RequireOpen() => Require(!_finished && !_uncertain, "Save custody is terminal; do not retry a native mutation.");

        /// <summary>
        /// Runs preflight and mutation in two phases. A preflight failure returns Rejected with no
        /// state change. Once audited is true, any exception returns Unconfirmed, marks _uncertain
        /// and quarantines saving, because the native mutation may have partly applied.
        /// </summary>
        private BoltMigrationMutationResult Mutate(Action preflight, Action mutation, string operation, out string detail)
        {
            detail = operation + " requires the selected game thread without reentry.";
            if (!Enter()) return BoltMigrationMutationResult.Rejected;
            var audited = false;
            try
            {
                RequireContext();
                RequireOpen();
                preflight();
                Require(!_reentered, "Save custody preflight reentered.");
                audited = true;
                mutation();
                Require(!_reentered, "Save custody mutation reentered.");
                detail = operation + " applied; independent vehicle/occupant lifecycle barriers remain caller-owned.";
                return BoltMigrationMutationResult.Applied;
            }
            catch (Exception exception)
            {
                if (audited)
                {
                    _uncertain = true;
                    _custody.QuarantineSaving();
                }
                detail = Failure(operation + (audited ? " unconfirmed; keep writers held" : " rejected"), exception);
                return audited ? BoltMigrationMutationResult.Unconfirmed : BoltMigrationMutationResult.Rejected;
            }
            finally { _busy = false; }
        }
    }

    private sealed partial class CartPlayerMigration
    {
        private readonly ICartPlayerMigrationLifecycle _lifecycle;
        private readonly IReadOnlyList<CartMigrationPlayer> _players;
        private readonly PlayerIdentity[] _identities;
        /// <summary>
        /// Built by Acquire; the hold's Context must be this same instance for every later step.
        /// </summary>
        private CartPlayerMigrationContext? _context;
        private ICartPlayerMigrationHold? _hold;
        private Binding? _replacement;
        /// <summary>
        /// Set before TryAcquire, so a failed acquisition still lets PrepareCancel and Cancel
        /// proceed.
        /// </summary>
        private bool _attempted;
        private bool _acquired;
        private bool _resumePrepared;
        private bool _cancelPrepared;
        private bool _finished;

        /// <summary>
        /// Collects every retained occupant with a player identity and checks its rig, animator and
        /// seat projection. It returns null for a cart with no players, and otherwise requires an
        /// admitted lifecycle.
        /// </summary>
        internal static CartPlayerMigration? Capture(CartOccupants occupants, ICartPlayerMigrationLifecycle? lifecycle)
        {
            var players = new List<CartMigrationPlayer>(4);
            var ids = new HashSet<ulong>();
            var cart = occupants.Source.Cart;
            foreach (var occupant in occupants.RetainedOccupants())
            {
                // Seats without a player id are skipped, but may carry no local action or driver
                // ghost.
                if (occupant.PlayerNetworkId == 0)
                {
                    Require(occupant.LocalPlayerAction == null && occupant.DriverGhost == null, "A player action or ghost has no exact player identity.");
                    continue;
                }
                // HashSet.Add returns false on a repeat, so one player in two seats fails here.
                Require(ids.Add(occupant.PlayerNetworkId) && occupant.LocalActor == null, "Player seats must have distinct retained identities and no actor action.");
                var player = RequireCartEndpoint(occupant.PlayerNetworkId);
                Require(player.TryFindState<IPlayerState>(out _), "Retained cart occupant is not a player.");
                var local = occupant.LocalPlayerAction != null;
                // The local occupant is read from LocalPlayer; remote occupants use the player
                // entity's transform and the cart's per-slot animator.
                var projected = local ? LocalPlayer.Transform : player.transform;
                var seat = cart._externalEntityTransforms[occupant.Slot];
                var animator = local ? LocalPlayer.Animator : cart._externalPlayerAnimators[occupant.Slot];
                // The rig must not sit under the retiring cart's transform, and the animator must
                // be on or under the rig.
                Require(Live(projected) && Live(animator) && Live(animator.runtimeAnimatorController) &&
                    !projected.IsChildOf(occupants.Source.Entity.transform) &&
                    (animator.transform.Pointer == projected.Pointer || animator.transform.IsChildOf(projected)),
                    "The exact retained player rig/animator is missing or belongs to the retiring cart.");
                Require(local ? SameEntity(LocalPlayer.Entity, player) && occupant.LocalPlayerAction.transform.IsChildOf(projected) : Live(seat),
                    "Local action or remote projection does not identify the exact occupant.");
                Require(seat == null || (Live(seat) && (seat.Pointer == projected.Pointer || seat.IsChildOf(projected))),
                    "A seat projection points outside its exact retained player rig.");
                // Slot 0 is the driver and must have a ghost; any other slot must name its player
                // as the seat id.
                Require((occupant.Slot == 0) == (occupant.DriverGhost != null) &&
                    (occupant.Slot == 0 || occupant.SeatNetworkId == occupant.PlayerNetworkId),
                    "A driver seat must name its ghost; a passenger seat must name its player.");
                players.Add(new CartMigrationPlayer(occupant.Slot, occupant.SeatNetworkId, occupant.PlayerNetworkId, player,
                    occupant.DriverGhost, occupant.LocalPlayerAction, projected, seat, animator));
            }
            // Returning before the lifecycle check lets empty carts migrate without a player
            // lifecycle.
            if (players.Count == 0) return null;
            Require(lifecycle is not null, "Player-occupied cart migration requires a bound remote-rig, committed-ingress and driver-authority lifecycle.");
            var capture = new CartPlayerMigration(lifecycle, players.AsReadOnly());
            Require(lifecycle.ReadAdmission(occupants.Source.Entity, capture._players, out var detail) == BoltMigrationAdmission.Ready, detail);
            // Identities must be current and not held, and each one released, before capture is
            // returned.
            capture.RequireIdentities(false);
            foreach (var identity in capture._identities) identity.RequireReleased();
            return capture;
        }

        private CartPlayerMigration(ICartPlayerMigrationLifecycle lifecycle,
            IReadOnlyList<CartMigrationPlayer> players)
        {
            _lifecycle = lifecycle;
            _players = players;
            _identities = new PlayerIdentity[players.Count];
            // One identity per player, stored at the same index as its player.
            for (var index = 0; index < players.Count; index++) _identities[index] = new PlayerIdentity(players[index]);
        }

        /// <summary>
        /// Single-use. It binds the hold to a new context for the exact plan and source id.
        /// </summary>
        internal void Acquire(BoltMigrationPlan plan, BoltMigrationRole role, Binding source)
        {
            Require(!_attempted && plan.IsValid && source.Id == plan.OldNetworkId,
                "Player cart preservation is single-use and bound to the exact plan.");
            RequireIdentities(false);
            _context = new CartPlayerMigrationContext(plan, role, source.Entity, _players);
            _attempted = true;
            var acquired = _lifecycle.TryAcquire(_context, out _hold, out var detail);
            // The hold must carry this context even when acquisition reports failure, before the
            // failure detail is raised.
            RequireOwnHold();
            Require(acquired, detail);
            _acquired = true;
            RequireHeld();
        }

        internal void RequireHeld()
        {
            // Identities are checked as held here, unlike the unheld checks in capture, resume and
            // cancel.
            Require(_acquired && !_finished, "Player cart lifecycle has no active acquired hold.");
            RequireOwnHold();
            Require(_hold!.TryValidateHeld(out var detail), detail);
            RequireIdentities(true);
        }

        internal void Rebind(Binding replacement)
        {
            RequireHeld();
            // The replacement must be a new id with the plan's prefab, and must be owned locally
            // exactly when this side is the destination.
            Require(_replacement is null && replacement.Matches() && replacement.Id != _context!.Plan.OldNetworkId &&
                replacement.Prefab == _context.Plan.PrefabId &&
                replacement.Entity.isOwner == (_context.Role == BoltMigrationRole.Destination),
                "Player cart rebind requires the exact held replacement role.");
            // Stored before TryRebind, so a failed rebind still blocks PrepareCancel, which
            // requires no replacement.
            _replacement = replacement;
            Require(_hold!.TryRebind(replacement.Entity, out var detail), detail);
            RequireHeld();
        }

        internal void PrepareResume(Binding replacement)
        {
            RequireHeld();
            // Resume must name the same entity that was rebound.
            Require(_replacement is not null && SameEntity(_replacement.Entity, replacement.Entity), "Player cart resume does not name its rebound replacement.");
            Require(_hold!.TryPrepareResume(out var detail), detail);
            RequireHeld();
            _resumePrepared = true;
        }

        internal void Resume()
        {
            // Identities are checked unheld both before and after TryResume, and every identity
            // must end released.
            Require(_resumePrepared && !_finished, "Player cart release was not prepared.");
            RequireOwnHold();
            RequireIdentities(false);
            Require(_hold!.TryResume(out var detail), detail);
            RequireIdentities(false);
            foreach (var identity in _identities) identity.RequireReleased();
            _finished = true;
        }

        internal void PrepareCancel()
        {
            // A migration that never attempted acquisition has nothing to cancel.
            if (!_attempted) return;
            Require(_attempted && _replacement is null && !_finished, "Player cart cancellation cannot follow replacement binding or release.");
            RequireOwnHold();
            RequireIdentities(false);
            Require(_hold!.TryPrepareCancel(out var detail), detail);
            RequireIdentities(false);
            _cancelPrepared = true;
        }

        internal void Cancel()
        {
            if (!_attempted) return;
            Require(_cancelPrepared && !_finished, "Player cart cancellation was not prepared.");
            RequireOwnHold();
            RequireIdentities(false);
            Require(_hold!.TryCancel(out var detail), detail);
            RequireIdentities(false);
            foreach (var identity in _identities) identity.RequireReleased();
            _finished = true;
        }

        /// <summary>
        /// Quarantines only a hold that belongs to this transaction and does not throw otherwise.
        /// </summary>
        internal void Quarantine()
        {
            if (_attempted && _hold is not null && ReferenceEquals(_hold.Context, _context)) _hold.Quarantine();
        }

        private void RequireOwnHold() => Require(_hold is not null && ReferenceEquals(_hold.Context, _context), "The player lifecycle did not retain this exact transaction's preservation lease.");

        private void RequireIdentities(bool held)
        {
            foreach (var identity in _identities) identity.RequireCurrent(held);
            // Reentry is checked after the identity checks, since those may call into code that
            // reenters.
            Require(!_reentered, "Player cart lifecycle reentered vehicle preservation.");
        }

        /// <summary>
        /// True when both are null, or when both are uncollected and share a native pointer. For
        /// example, b null with a non-null gives false.
        /// </summary>
        private static bool SameObject(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase? a, Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase? b)
        {
            return b is not null ? a is not null && !a.WasCollected && !b.WasCollected && a.Pointer == b.Pointer : a is null;
        }
    }
}
