/*
 * Runs one two-party exchange per held-item drop between the source inventory endpoint and the
 * server endpoint, carried as hashed, fragmented datagrams in eight numbered phases. The source
 * sends the drop request (1), its native receipt (3), its equipment restore result (5) and a final
 * acknowledgement (7). The server answers with a native command (2), the spawned world object ids
 * (4), a settlement fingerprint (6) or a refusal (8). Pump advances each side's state and
 * retransmits the current outgoing message, and Receive reassembles and verifies incoming
 * fragments before Dispatch applies them in strict phase order. A forced-drop fence lets a
 * knockdown or swimming transition queue, arm, run as its own exchange and stay held until
 * settlement reads back, and an exception while pumping or receiving faults the route for good.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Bolt;
using Il2CppInterop.Runtime.InteropTypes;
using Dortelio;
using Sons.Ai.Vail.StimuliTypes;
using Sons.Gameplay;
using Sons.Inventory;
using Sons.Items.Core;
using Sons.Multiplayer.Protocol;
using Sons.StatSystem.Player;
using TheForest.Items.Utils;
using UnityEngine;

namespace Dortelio.Sons
{
    // A real accepted system originates the named compound drop. This endpoint
    // does not synthesize a lift/storage/settings/life intent. The server owns
    // its native pickup callback and native remote callbacks own remaining
    // equipment; this adapter only captures, prepares and commits their effects.
    // Source agreement is the one commit vote for all observers.
    internal sealed class PlayerHeldOnlyRoute : IDisposable
    {
        /// <summary>
        /// Latest human-readable status. Binding, each waiting step and Fault overwrite it, and
        /// both bind helpers return it as their out detail.
        /// </summary>
        internal string Detail { get; private set; }
        /// <summary>
        /// True from the first ResetExchange until the exchange completes. The server also stays
        /// pending after completion until phase 7 acknowledges a dispatched command; a server
        /// refusal completes with no command, so it releases at once.
        /// </summary>
        internal bool HasPendingCustody => _requestId != 0 && (!_completed || _held != null && !_acknowledged && _command != null);
        /// <summary>
        /// The one queued knockdown or swimming transition. A different one can replace it only
        /// after the previous hold is released.
        /// </summary>
        private ForcedRequest _forcedRequest;
        /// <summary>
        /// Forced lifecycle: holding runs from the request until release, armed is set once
        /// TryArmForcedDrop finds the drop prepared, and settled is set when readback or
        /// acknowledgement shows empty held custody.
        /// </summary>
        private bool _forcedSettled, _forcedArmed, _forcedHolding;
        /// <summary>
        /// Held-only intent sequence sampled when the forced drop was queued. PeekHeldOnlyIntent
        /// against it decides whether queued intents still block arming.
        /// </summary>
        private ulong _forcedIntentFloor;
        /// <summary>
        /// Highest transition accepted per forced kind. A new request must be strictly greater, so
        /// replayed or reordered transitions are refused.
        /// </summary>
        private ulong _lastKnockDown, _lastSwimming;
        /// <summary>
        /// Indexed by ForcedHands entry, not by hand slot: the first equip request and command
        /// frames the server saw for that entry. Later frames must repeat them.
        /// </summary>
        private readonly PlayerInventoryFrame?[] _forcedEquipRequests = new PlayerInventoryFrame?[2], _forcedEquipCommands = new PlayerInventoryFrame?[2];
        /// <summary>
        /// _forcedEquipSettled gets the server reservation transaction once a keyed entry's equip
        /// settles. _forcedSourceTransactions holds the two transactions the source reported in
        /// phase 5.
        /// </summary>
        private readonly ulong[] _forcedEquipSettled = new ulong[2]; private ulong[] _forcedSourceTransactions;
        private readonly PlayerBridge _bridge;
        private readonly PlayerInventoryEnforcement _inventory;
        /// <summary>
        /// Non-null only on the server endpoint, while _source is non-null only on the source
        /// endpoint. Every branch keys on which one is set.
        /// </summary>
        private readonly PlayerHeldOnlyAuthority _held;
        private readonly PlayerInventoryEnforcement.HeldOnlySource _source;
        private readonly PlayerCarrier _carrier;
        /// <summary>
        /// Accepted baseline fingerprint as hex. Its decoded bytes are stamped into every datagram
        /// and must match on receive, so both ends must be bound to the same baseline.
        /// </summary>
        private readonly string _baseline;
        private readonly byte[] _baselineHash;
        /// <summary>
        /// Owning thread and save-load count at construction. Current refuses work on any other
        /// thread, or once the load count changes.
        /// </summary>
        private readonly int _thread = Environment.CurrentManagedThreadId;
        private readonly int _load = SaveLifecycle.State.BeforeLoadCount;
        /// <summary>
        /// Per-exchange state, all cleared by ResetExchange. Which of these are still null
        /// determines the next phase each side expects.
        /// </summary>
        private PlayerHeldOnlyAuthority.Mutation _mutation;
        private PlayerHeldOnlyAuthority.NativeCommand _command;
        private PlayerHeldOnlyAuthority.NativeReceipt _native;
        private Request _request;
        private WorldCommit _worldCommit;
        /// <summary>
        /// _requestId tags every outgoing fragment and must match incoming ones. The server treats
        /// a phase-1 id above _lastRequest as a new exchange, and _equipTransaction is the source's
        /// phase-5 equip transaction.
        /// </summary>
        private ulong _requestId, _lastRequest, _equipTransaction;
        /// <summary>
        /// First equip request and command frames the server saw for an ordinary compound restore.
        /// </summary>
        private PlayerInventoryFrame? _equipRequest, _equipCommand;
        /// <summary>
        /// _busy blocks reentry between Pump and Receive, _published marks the server's
        /// drop-equipment publication, and _audioDone keeps the drop sound from repeating.
        /// </summary>
        private bool _completed, _acknowledged, _sourceComplete, _busy, _disposed, _published, _audioDone;
        /// <summary>
        /// First fault reason. Once set, Current stays false for the rest of the route's life.
        /// </summary>
        private string _failure;
        /// <summary>
        /// Tag expected in the first four bytes of every datagram. Datagrams with any other value
        /// are ignored.
        /// </summary>
        private const uint Magic = 1212371021u;
        /// <summary>
        /// Datagram layout is 120 header bytes followed by up to 136 payload bytes, which exactly
        /// fills the 256-byte datagram.
        /// </summary>
        private const int Header = 120, Body = 136;
        /// <summary>
        /// Outgoing message, its SHA-256 digest, its phase, the next fragment offset and the time
        /// the last complete pass ended. The received hash and phase describe the last fully
        /// dispatched incoming message and are used for duplicate checks.
        /// </summary>
        private byte[] _send, _sendHash, _receivedHash;
        private byte _sendPhase, _receivedPhase;
        private int _sendOffset;
        private long _sent;
        /// <summary>
        /// The one incoming message under reassembly, always for the next expected phase.
        /// </summary>
        private Assembly _assembly;
        /// <summary>
        /// Server spawn plan, built once per exchange from the native receipt's drops in receipt
        /// order.
        /// </summary>
        private Destination[] _destinations;
        // Native PlayerStats.ItemHeldKnockdownDrop owns the actual life/water
        // transition; this fence only keeps that transition held while the exact
        // native drop/restore receipt and both lifetime acknowledgements settle.
        internal bool HoldsForcedTransition => _forcedHolding;
        /// <summary>
        /// Armed but not yet settled. While this holds, the server refuses ordinary requests and
        /// Dispose faults the route.
        /// </summary>
        internal bool HasPendingForcedDrop => _forcedHolding && _forcedArmed && !_forcedSettled;
        /// <summary>
        /// Lets the forced owner keep idling the pump only while the drop is armed and neither this
        /// route nor the inventory has custody pending.
        /// </summary>
        internal bool HoldForcedIdlePump => _forcedHolding && _forcedArmed && !HasPendingCustody && !_inventory.HasPendingCustody;
        /// <summary>
        /// First failure available: this route's own, then the source's, then the server
        /// authority's.
        /// </summary>
        internal string ForcedFailure => _failure ?? _source?.FailureReason ?? _held?.FailureReason;
        private bool MatchesForcedTransition(PlayerHeldOnlyAuthority.MutationKind kind, ulong transition) =>
            _forcedRequest != null && _forcedRequest.Kind == kind && _forcedRequest.Transition == transition;
        /// <summary>
        /// Decides whether a forced drop may start now; nothing may be pending here or in the
        /// inventory. On the source, the inventory must be in its world view with no native craft
        /// route, the source lifetime must hold, no observed held work may remain, and a freshly
        /// captured retained snapshot must equal settled custody. On the server, the server binding
        /// must be ready, held custody must not be pending, and the held state must be readable.
        /// </summary>
        internal bool TryReadForcedDropAdmission(out string detail)
        {
            detail = ForcedFailure ?? "Forced drop awaits the real world route and settled accepted custody.";
            if (!Current() || HasPendingCustody || _inventory.HasPendingCustody)
                return false;
            if (_source != null)
            {
                if (_inventory.HasPendingNativeCraftRoute || _source.Inventory._currentView != TheForest.Items.Inventory.PlayerInventory.PlayerViews.World)
                { Detail = detail = "Forced transition awaits accepted craft/stow completion and the owned native inventory-close path; selected mat custody is not empty."; return false; }
                return _inventory.HeldOnlySourceReady && _source.Lifetime(true, true) && !_source.HasPendingCustody && !_source.HasUnownedForcedCallback && !PlayerInventoryEnforcement.HasObservedHeldOnlyWork(_source.Inventory, false) &&
                    PlayerHeldOnlyAuthority.Snapshot.TryCaptureRetained(_bridge, _source.Inventory, _source.Controller, out var first, out detail) && _source.MatchesSettledCustody(first);
            }
            if (!_inventory.HeldOnlyServerReady(_bridge) || _held.HasPendingCustody ||
                !_held.TryRead(_bridge, out _, out detail))
                return false;
            return true;
        }
        /// <summary>
        /// Queues a forced transition. Repeating the queued transition returns true with no change,
        /// so the caller never resubmits it. Example: after KnockDownDrop 4 is queued, 4 again
        /// reports queued, 3 is refused, and 5 is refused until 4 is released.
        /// </summary>
        internal bool TryRequestForcedDrop(PlayerHeldOnlyAuthority.MutationKind kind,
            ulong transition, out string detail)
        {
            detail = "An exact ordered server life/water transition and current held route are required.";
            if (!Current() || !PlayerHeldOnlyAuthority.IsForcedDrop(kind) || transition == 0)
                return false;
            if (MatchesForcedTransition(kind, transition))
            {
                detail = _forcedSettled ? "Exact forced drop already settled." :
                    "Exact forced drop remains queued; do not replay.";
                return true;
            }
            if (_forcedHolding || transition <= (kind ==
                PlayerHeldOnlyAuthority.MutationKind.KnockDownDrop ? _lastKnockDown : _lastSwimming))
                return false;
            _forcedRequest = new ForcedRequest(kind, transition);
            _forcedSettled = _forcedArmed = false;
            _forcedHolding = true;
            _forcedIntentFloor = PlayerInventoryEnforcement.HeldOnlyIntentSequence;
            if (kind == PlayerHeldOnlyAuthority.MutationKind.KnockDownDrop) _lastKnockDown = transition;
            else _lastSwimming = transition;
            detail = "Forced drop queued behind accepted custody. Keep native life/water transition held until exact settlement.";
            return true;
        }
        /// <summary>
        /// A drop counts as prepared when it is the held transition, PeekHeldOnlyIntent against the
        /// floor finds nothing on the source, and admission passes right now.
        /// </summary>
        internal bool TryReadForcedDropPrepared(PlayerHeldOnlyAuthority.MutationKind kind,
            ulong transition, out string detail)
        {
            detail = ForcedFailure ?? "Earlier accepted work must drain before the forced transition is armed.";
            return _forcedHolding && MatchesForcedTransition(kind, transition) &&
                (_source == null || PlayerInventoryEnforcement.PeekHeldOnlyIntent(_source, _forcedIntentFloor) == null) &&
                TryReadForcedDropAdmission(out detail);
        }
        /// <summary>
        /// Arming is one-way: once armed, later calls succeed without re-checking preparation.
        /// Arming is what lets the source send the forced request and the server accept it.
        /// </summary>
        internal bool TryArmForcedDrop(PlayerHeldOnlyAuthority.MutationKind kind,
            ulong transition, out string detail)
        {
            detail = ForcedFailure ?? "Both endpoints must prepare the same forced transition before dispatch.";
            if (!Current() || !_forcedHolding || !MatchesForcedTransition(kind, transition))
                return false;
            if (_forcedArmed) return true;
            if (!TryReadForcedDropPrepared(kind, transition, out detail)) return false;
            _forcedArmed = true;
            return true;
        }
        /// <summary>
        /// Clears only the hold, and only after settlement reads back. The queued request and its
        /// armed and settled flags remain, so replaying the same transition still reports settled.
        /// </summary>
        internal bool TryReleaseForcedDrop(PlayerHeldOnlyAuthority.MutationKind kind,
            ulong transition, out string detail)
        {
            if (!TryReadForcedDropSettlement(kind, transition, out detail)) return false;
            _forcedHolding = false;
            detail = "Exact settled forced transition released by its owning life/water boundary.";
            return true;
        }
        /// <summary>
        /// On the source, settlement needs a held count of zero and a retained snapshot matching
        /// settled custody. On the server it needs a held read with count zero. Either success
        /// marks the drop settled, and that flag stays set.
        /// </summary>
        internal bool TryReadForcedDropSettlement(PlayerHeldOnlyAuthority.MutationKind kind,
            ulong transition, out string detail)
        {
            detail = _failure ?? "Forced drop awaits accepted actions, native callbacks, world objects, equipment and final source ACK.";
            if (!Current() || !_forcedArmed || !MatchesForcedTransition(kind, transition) ||
                HasPendingCustody) return false;
            if (_source != null)
            {
                if (!_source.Lifetime(true, true) || _source.HasPendingCustody ||
                    _source.HasUnownedForcedCallback || _source.Controller._heldCount != 0 ||
                    _inventory.HasPendingCustody) return false;
                if (!PlayerHeldOnlyAuthority.Snapshot.TryCaptureRetained(_bridge,
                    _source.Inventory, _source.Controller, out var heldless, out detail) ||
                    !_source.MatchesSettledCustody(heldless)) return false;
                _forcedSettled = true;
            }
            else if (!_held.TryRead(_bridge, out var final, out detail) || final.Count != 0 ||
                _inventory.HasPendingCustody) return false;
            else _forcedSettled = true;
            detail = "Exact held route is settled and native/server custody is empty; life/water owner may continue its own transition.";
            return true;
        }
        /// <summary>
        /// Returns false only when no forced drop is held, which lets PumpSource take ordinary
        /// intents; otherwise it returns true and ordinary intents wait. Before arming, it drains
        /// one earlier plain drop intent itself so the forced drop cannot overtake it. After
        /// arming, it sends the forced request unless settlement already reads back.
        /// </summary>
        private bool TryStartForcedSource()
        {
            if (!_forcedHolding) return false;
            if (!_forcedArmed)
            {
                // With nothing queued to drain, or ordinary inventory custody still busy, the
                // route simply keeps waiting for arming.
                if (PlayerInventoryEnforcement.PeekHeldOnlyIntent(_source,
                    _forcedIntentFloor) is not { } earlier || !_inventory.HeldOnlySourceReady)
                    return true;
                // This is the same plain drop shape PumpSource accepts. Any other intent needs its
                // own owner and keeps blocking the forced drop.
                if (earlier.Kind is PlayerHeldOnlyAuthority.MutationKind.PutDown or
                        PlayerHeldOnlyAuthority.MutationKind.DropAll &&
                    earlier.Drop && !earlier.Fake && !earlier.RequiresLifeOwner &&
                    earlier.PreSpawned == null && earlier.Delay == -1 &&
                    (earlier.Kind != PlayerHeldOnlyAuthority.MutationKind.PutDown ||
                        earlier.ItemId == -1))
                {
                    bool equip = earlier.EquipPrevious && _source.Controller._heldCount == 1;
                    if (!_source.TryPrepareCompoundRestore(equip, out var restoreDetail))
                    {
                        Detail = restoreDetail;
                        return true;
                    }
                    // The take must return the very intent just peeked. A different one means the
                    // queue moved, and the route faults.
                    Require(PlayerInventoryEnforcement.TryTakeHeldOnlyIntent(_source,
                        out var drained) && ReferenceEquals(drained, earlier),
                        "The earlier held intent changed before its exact drain.");
                    ResetExchange(earlier.Sequence);
                    _request = new Request(_source.SettledFingerprint, earlier.Kind,
                        equip, _source.CompoundKey, _source.CompoundItemId,
                        _source.CompoundModules, 0, null);
                    SendJson(1, _request);
                }
                else Detail = "Earlier held intent still needs its concrete owner; forced transition cannot overtake it.";
                return true;
            }
            if (_forcedSettled ||
                TryReadForcedDropSettlement(_forcedRequest.Kind,
                    _forcedRequest.Transition, out _)) return true;
            if (!_inventory.HeldOnlySourceReady)
            {
                Detail = "Forced drop waits for already accepted ordinary inventory custody to drain.";
                return true;
            }
            if (!_source.TryPrepareForcedRestore(out var forcedHands, out var detail))
            {
                Detail = detail;
                return true;
            }
            // A forced exchange has no intent of its own, so it takes a fresh held-only sequence
            // as its request id.
            Require(EnforcementSequence(out var sequence), "Held intent sequence exhausted before forced dispatch.");
            ResetExchange(sequence);
            _request = new Request(_source.SettledFingerprint, _forcedRequest.Kind,
                false, 0, 0, null, _forcedRequest.Transition, forcedHands);
            SendJson(1, _request);
            Detail = detail;
            return true;
        }
        private static bool EnforcementSequence(out ulong sequence) =>
            PlayerInventoryEnforcement.TryAllocateHeldOnlySequence(out sequence);
        /// <summary>
        /// Server check of a request's forced fields. Ordinary kinds must carry none of them. A
        /// forced kind must match the armed, unsettled transition, carry no compound equip fields
        /// and have exactly two hand entries.
        /// </summary>
        private bool ForcedRequestMatches(Request request)
        {
            if (!PlayerHeldOnlyAuthority.IsForcedDrop(request.Kind))
                return request.ForcedTransition == 0 && request.ForcedHands == null;
            if (!_forcedHolding || !_forcedArmed ||
                !MatchesForcedTransition(request.Kind, request.ForcedTransition) ||
                _forcedSettled || request.Restore || request.EquipKey != 0 ||
                request.EquipItem != 0 || request.EquipModules != null ||
                request.ForcedHands is not { Length: 2 })
                return false;
            // Entry 0 must describe slot 1 and entry 1 slot 0. A keyed entry needs a positive item
            // and a 64-character module fingerprint, while an empty entry (key 0) carries neither.
            for (var slot = 0; slot < 2; slot++)
            {
                var hand = request.ForcedHands[slot];
                if (hand == null || hand.Slot != (slot == 0 ? 1 : 0) ||
                    hand.Key != 0 && (hand.ItemId <= 0 || hand.Modules == null ||
                        hand.Modules.Length != 64) ||
                    hand.Key == 0 && (hand.ItemId != 0 || hand.Modules != null)) return false;
            }
            // Two keyed entries may not share a key. Example: keys 7 and 0 pass, 0 and 0 pass, 7
            // and 7 are refused.
            return request.ForcedHands[0].Key == 0 ||
                request.ForcedHands[0].Key != request.ForcedHands[1].Key;
        }
        /// <summary>
        /// For each keyed hand entry, records the server's compound equip reservation transaction
        /// once it equals the transaction of the command frame seen for that entry. Entries already
        /// recorded are left unchanged.
        /// </summary>
        private void CaptureForcedEquipmentReceipts()
        {
            if (_held == null || _request?.ForcedHands == null) return;
            for (var slot = 0; slot < 2; slot++)
            {
                var hand = _request.ForcedHands[slot];
                if (hand.Key == 0 || _forcedEquipCommands[slot] is not { } frame ||
                    _forcedEquipSettled[slot] != 0 ||
                    !_inventory.TryReadCompoundServerEquip(hand.Key, hand.ItemId,
                        out var reservation) || reservation.Transaction != frame.Transaction)
                    continue;
                _forcedEquipSettled[slot] = reservation.Transaction;
            }
        }
        /// <summary>
        /// An equip request belongs to a forced restore only after the world receipt exists. It
        /// must have quantity 1 and no options, and its key, item, modules and slot (carried in
        /// BeforeQuantity) must match one hand entry.
        /// </summary>
        private bool MatchesForcedRestoreRequest(in PlayerInventoryFrame frame)
        {
            if (_worldCommit == null || frame.Kind != PlayerInventoryMessage.EquipRequest ||
                frame.Quantity != 1 || frame.EquipmentOptions != 0) return false;
            CaptureForcedEquipmentReceipts();
            for (var slot = 0; slot < 2; slot++)
            {
                var hand = _request.ForcedHands[slot];
                if (hand.Key == 0 || hand.Key != frame.Key || hand.ItemId != frame.ItemId ||
                    hand.Slot != frame.BeforeQuantity || hand.Modules != frame.ModuleFingerprint)
                    continue;
                // The second entry is refused until the first entry's keyed equip has settled,
                // which keeps the two restores in order.
                if (slot == 1 && _request.ForcedHands[0].Key != 0 && _forcedEquipSettled[0] == 0)
                    return false;
                // The first matching frame is recorded, and any later frame for the same entry
                // must equal it exactly.
                if (_forcedEquipRequests[slot] is { } first) return frame == first;
                _forcedEquipRequests[slot] = frame;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Matches later equip frames against the recorded forced request for the same entry by
        /// key, item, slot, modules and shape. The first match is recorded as the entry's command.
        /// </summary>
        private bool MatchesForcedRestoreCommand(in PlayerInventoryFrame frame)
        {
            if (frame.Kind is not (PlayerInventoryMessage.EquipRequest or
                    PlayerInventoryMessage.EquipCommand or PlayerInventoryMessage.EquipSettled or
                    PlayerInventoryMessage.EquipRejected)) return false;
            for (var slot = 0; slot < 2; slot++)
            {
                if (_forcedEquipRequests[slot] is not { } request ||
                    frame.Key != request.Key || frame.ItemId != request.ItemId ||
                    frame.Quantity != 1 || frame.BeforeQuantity != request.BeforeQuantity ||
                    frame.EquipmentOptions != 0 || frame.ModuleFingerprint != request.ModuleFingerprint)
                    continue;
                if (_forcedEquipCommands[slot] is { } first)
                {
                    // The kind is overwritten before comparing, so one equip can advance from
                    // request to command, settled or rejected and still match.
                    var copy = frame; copy.Kind = first.Kind;
                    return copy == first;
                }
                _forcedEquipCommands[slot] = frame;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Complete when each empty entry reported source transaction 0 and each keyed entry has a
        /// non-zero settled server transaction equal to the source's. Example: a keyed entry
        /// followed by an empty one, with source [12, 0], needs settled[0] = 12.
        /// </summary>
        private bool ForcedServerEquipmentComplete()
        {
            CaptureForcedEquipmentReceipts();
            if (_forcedSourceTransactions is not { Length: 2 }) return false;
            for (var slot = 0; slot < 2; slot++)
            {
                if ((_request.ForcedHands[slot].Key == 0 ?
                        _forcedSourceTransactions[slot] != 0 :
                        _forcedEquipSettled[slot] == 0 ||
                        _forcedEquipSettled[slot] != _forcedSourceTransactions[slot]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The two binders pass exactly one of held and source, and pass carrier only for the
        /// server.
        /// </summary>
        private PlayerHeldOnlyRoute(PlayerBridge bridge, PlayerInventoryEnforcement inventory,
            PlayerHeldOnlyAuthority held, PlayerInventoryEnforcement.HeldOnlySource source, PlayerCarrier carrier)
        {
            _bridge = bridge;
            _inventory = inventory;
            _held = held;
            _source = source;
            _carrier = carrier;
            // The server uses its authority's accepted baseline, and the source uses its own
            // baseline.
            _baseline = held?.AcceptedBaselineFingerprint ?? source.Baseline.Fingerprint;
            _baselineHash = Convert.FromHexString(_baseline);
        }
        /// <summary>
        /// Binds the server endpoint only when all of these hold: the build is recognised, the
        /// bridge is the server, the inventory has no route yet, the authority matches the
        /// inventory's, the held state is readable, restored stats exist, and the carrier is the
        /// current actor. The actor's networked state must also agree with the held state.
        /// </summary>
        internal static bool TryBindServer(PlayerBridge bridge, PlayerInventoryEnforcement inventory,
            PlayerHeldOnlyAuthority held, PlayerCarrier carrier, out PlayerHeldOnlyRoute route, out string detail)
        {
            route = null;
            detail = "Held drop route requires exact approved server custody and restored actor; world geometry binds before dispatch.";
            if (!Dortelio.Loader.GameBuild.IsRecognized || bridge?.IsServer != true || inventory == null ||
                held == null || carrier == null || inventory.HeldOnlyRoute != null ||
                !ReferenceEquals(inventory.HeldOnlyAuthority, held) || !inventory.HeldOnlyServerBindingReady(bridge) ||
                !held.TryRead(bridge, out var state, out detail) || !carrier.TryReadRestoredServerStats(out _) ||
                !bridge.TryReadCurrentTarget(out var actor) || carrier.Entity?.Pointer != actor.Pointer)
                return false;
            try
            {
                var publication = actor.GetState<IPlayerState>();
                var itemId = state.ItemId > 0 ? state.ItemId : 0;
                // The networked publication must name the held item (0 when none) and a count
                // between 0 and the held count.
                if (publication is null || ((Il2CppObjectBase)publication).WasCollected ||
                    publication.HeldOnlyItemId != itemId || publication.HeldOnlyItemCount < 0 ||
                    publication.HeldOnlyItemCount > state.Count)
                {
                    detail = "Preserved native held publication disagrees with approved actor custody.";
                    return false;
                }
                if (state.Count > 0 && !held.CanRouteDropModules)
                {
                    detail = "Nonempty module-bearing held custody still requires its native module/effect owner.";
                    return false;
                }
                // A non-empty hand must already have a droppable pickup prefab at bind time, not
                // only at dispatch.
                if (state.Count > 0 && !DropActorAvailable(actor, state.ItemId, out detail))
                    return false;
            }
            catch (Exception ex)
            {
                detail = "Held drop binding rejected: " + ex.Message;
                return false;
            }
            // Construction and Bind happen only after every check passes, so a refused bind leaves
            // route null and registers nothing.
            route = new PlayerHeldOnlyRoute(bridge, inventory, held, null, carrier);
            route.Bind();
            detail = route.Detail;
            return true;
        }
        /// <summary>
        /// Binds the source endpoint to its original held source. It is refused when the source
        /// lifetime check fails or the inventory already has a route.
        /// </summary>
        internal static bool TryBindSource(PlayerInventoryEnforcement.HeldOnlySource source,
            out PlayerHeldOnlyRoute route, out string detail)
        {
            route = null;
            detail = "Held route requires the bound original source and its current inventory endpoint.";
            if (source == null || !source.Lifetime(true, false) || source.InventoryOwner.HeldOnlyRoute != null)
                return false;
            route = new PlayerHeldOnlyRoute(source.Bridge, source.InventoryOwner, null, source, null);
            route.Bind();
            detail = route.Detail;
            return true;
        }
        /// <summary>
        /// Registers as the inventory's held-only route, which both binders then refuse to
        /// duplicate. It also subscribes to incoming datagrams and to bridge retirement, which
        /// disposes the route.
        /// </summary>
        private void Bind()
        {
            _inventory.HeldOnlyRoute = this;
            Datagrams.Received += Receive;
            _bridge.Retired += Dispose;
            Detail = "Concrete held drop endpoint bound without activation; pending effects and unsupported held operations remain fenced.";
        }
        /// <summary>
        /// Gate for all work. It is false once disposed or faulted, off the constructing thread,
        /// after the save-load count changes, or when the bridge, peer, target or inventory is no
        /// longer live.
        /// </summary>
        private bool Current() =>
            !_disposed && _failure == null && Environment.CurrentManagedThreadId == _thread &&
            _load == SaveLifecycle.State.BeforeLoadCount && !_bridge.IsDisposed && _bridge.IsGameplayActive &&
            _bridge.Peer.IsCurrent && _bridge.TryReadCurrentTarget(out _) && !_inventory.IsDisposed && !_inventory.IsFaulted;
        /// <summary>
        /// Each call makes one pass: the role-specific step, then retransmission. While _busy is
        /// set, Receive drops arriving datagrams, and the peer's quarter-second resend brings them
        /// back.
        /// </summary>
        internal void Pump()
        {
            if (_busy || !Current()) return;
            _busy = true;
            try
            {
                if (_source != null) PumpSource();
                else PumpServer();
                // Sending runs after the role step, so a message queued in this pass goes out at
                // once.
                PumpSend();
            }
            catch (Exception ex) { Fault(ex.Message); }
            finally { _busy = false; }
        }
        /// <summary>
        /// With no exchange pending, starts either the forced drop or one plain PutDown/DropAll
        /// intent. During an exchange, it sends phase 3 once the native receipt exists, waits for
        /// the world receipt, confirms the replicated objects, plays the sound once, pumps the
        /// restore and sends phase 5.
        /// </summary>
        private void PumpSource()
        {
            if (!HasPendingCustody)
            {
                if (TryStartForcedSource()) return;
                if (!_inventory.HeldOnlySourceReady ||
                    !PlayerInventoryEnforcement.TryTakeHeldOnlyIntent(_source, out var intent)) return;
                // Only real, immediate drops with no life owner, pre-spawned object or delay are
                // routed here, and PutDown only when ItemId is -1.
                if (intent.Kind is not (PlayerHeldOnlyAuthority.MutationKind.PutDown or
                        PlayerHeldOnlyAuthority.MutationKind.DropAll) ||
                    !intent.Drop || intent.Fake || intent.RequiresLifeOwner || intent.PreSpawned != null ||
                    intent.Delay != -1 ||
                    intent.Kind == PlayerHeldOnlyAuthority.MutationKind.PutDown && intent.ItemId != -1)
                {
                    Detail = "Intent still needs its concrete lift/storage/settings/life owner; no action dispatched.";
                    return;
                }
                bool equip = intent.EquipPrevious && _source.Controller._heldCount == 1;
                if (!_source.TryPrepareCompoundRestore(equip, out var prepareDetail))
                {
                    Detail = prepareDetail;
                    return;
                }
                // The intent's sequence becomes the exchange's request id on both ends.
                ResetExchange(intent.Sequence);
                _request = new Request(_source.SettledFingerprint, intent.Kind,
                    equip, _source.CompoundKey, _source.CompoundItemId,
                    _source.CompoundModules, 0, null);
                SendJson(1, _request);
                return;
            }
            // Nothing more happens until the server's command arrives and TryExecute has run it.
            if (_command == null) return;
            // A source-side failure is rethrown so that Pump faults this route too.
            if (_source.FailureReason != null) throw new InvalidOperationException(_source.FailureReason);
            // The native receipt is captured once and sent as phase 3, and retransmission repeats
            // the same bytes.
            if (_native == null && _source.TryCaptureReceipt(out var receipt, out _))
            {
                _native = receipt;
                SetSend(3, receipt.Export());
            }
            if (_worldCommit == null || _sourceComplete) return;
            if (!_audioDone)
            {
                // Replicated pickups may arrive after the receipt, so this retries on each pump
                // until all are visible. The sound plays only after that.
                if (!ConfirmSourceWorldObjects()) return;
                PlayConfirmedAudio();
                _audioDone = true;
            }
            if (PlayerHeldOnlyAuthority.IsForcedDrop(_command.Kind))
            {
                if (!_source.TryPumpForcedRestore(out var transactions, out var forcedDetail))
                {
                    Detail = forcedDetail;
                    return;
                }
                _sourceComplete = true;
                // A forced drop reports its two per-hand transactions and no single equip
                // transaction.
                SendJson(5, new EquipmentCommit(_command.Fingerprint, 0, transactions));
                return;
            }
            if (!_source.TryPumpCompoundRestore(out var equipReceipt, out var restoreDetail))
            {
                Detail = restoreDetail;
                return;
            }
            _sourceComplete = true;
            // An ordinary drop reports its compound equip transaction, or 0 when nothing was
            // re-equipped.
            SendJson(5, new EquipmentCommit(_command.Fingerprint, equipReceipt?.Transaction ?? 0, null));
        }
        /// <summary>
        /// Runs only after the native receipt arrives and before completion. It spawns world drops
        /// and publishes drop equipment once, sending phase 4. After the source's phase 5, it
        /// requires matching forced-hand or compound equip transactions, then settles the mutation
        /// and sends phase 6.
        /// </summary>
        private void PumpServer()
        {
            if (_completed || !HasPendingCustody || _native == null) return;
            if (_worldCommit == null)
            {
                if (!ApplyWorldDrops()) return;
                if (!_held.TryPublishDropEquipment(_mutation, _native, _carrier, out var publishDetail))
                    throw new InvalidOperationException(publishDetail);
                _published = true;
                _worldCommit = new WorldCommit(_command.Fingerprint, WorldIds());
                SendJson(4, _worldCommit);
            }
            if (!_sourceComplete || !_published) return;
            if (PlayerHeldOnlyAuthority.IsForcedDrop(_command.Kind) && !ForcedServerEquipmentComplete()) return;
            // For a compound restore, the equip command frame the server saw and its current
            // reservation must both carry the transaction the source reported.
            if (_request.EquipKey != 0 && (_equipCommand is not { } command ||
                command.Transaction != _equipTransaction ||
                !_inventory.TryReadCompoundServerEquip(_request.EquipKey, _request.EquipItem, out var reservation) ||
                reservation.Transaction != _equipTransaction)) return;
            // A settle failure after world effects exist throws, which faults the route and holds
            // the mutation as unconfirmed.
            if (!_held.TryCompleteSettled(_mutation, _native.After, out var settleDetail))
                throw new InvalidOperationException(settleDetail);
            _completed = true;
            SendJson(6, _command.Fingerprint);
            Detail = "World objects, no-strength drop receipt, held renderer publication and exact hand equip settled.";
        }
        /// <summary>
        /// Applies one complete, digest-verified message. The source handles even phases and the
        /// server odd ones, and Receive has already checked that each is the next expected phase.
        /// </summary>
        private void Dispatch(byte phase, byte[] bytes)
        {
            if (_source != null)
            {
                if (phase == 2)
                {
                    // The source accepts one command per exchange. It must repeat the retained
                    // request's kind and Before fingerprint and be a drop, and the source then
                    // executes it natively.
                    Require(_command == null, "Held command was already dispatched.");
                    Require(PlayerHeldOnlyAuthority.NativeCommand.TryRead(_bridge.Plan, bytes, out _command, out _),
                        "Held command could not be decoded.");
                    Require(_command.Kind == _request.Kind && _command.Drop && _command.Before.Fingerprint == _request.Before,
                        "Server command differs from the retained original drop intent.");
                    Require(_source.TryExecute(_command, null, out var executeDetail), executeDetail);
                    return;
                }
                if (phase == 4)
                {
                    // The world receipt needs the native receipt already captured, and one object
                    // id per drop in the command.
                    var commit = JsonSerializer.Deserialize<WorldCommit>(bytes);
                    Require(_native != null && commit?.Command == _command.Fingerprint && commit.Objects != null &&
                        commit.Objects.Length == _command.DropCount, "World receipt differs from the native action.");
                    _worldCommit = commit;
                    return;
                }
                if (phase == 6)
                {
                    // Accepted only after the source has finished its restore. The acknowledgement
                    // is recorded with the source, and phase 7 echoes the fingerprint.
                    Require(_sourceComplete && JsonSerializer.Deserialize<string>(bytes) == _command.Fingerprint,
                        "Aggregate acknowledgement has no exact completed action.");
                    Require(_source.TryAcknowledgeSettlement(_command.Transaction, _command.Fingerprint, out var ackDetail), ackDetail);
                    _completed = true;
                    if (PlayerHeldOnlyAuthority.IsForcedDrop(_command.Kind)) _forcedSettled = true;
                    SendJson(7, _command.Fingerprint);
                    return;
                }
                if (phase == 8)
                {
                    // A refusal is honoured only before native dispatch and never for a forced
                    // drop. The prepared compound restore is cancelled and retransmission of the
                    // request stops.
                    Require(_command == null, "Cannot reject an action after native dispatch.");
                    Require(!PlayerHeldOnlyAuthority.IsForcedDrop(_request.Kind),
                        "Forced drop was declined; keep its owning life/water transition held.");
                    _source.CancelCompoundBeforeDispatch();
                    _completed = true;
                    _send = null;
                    Detail = "Server declined the drop before native dispatch.";
                }
                return;
            }
            // Any mismatch refuses before anything is reserved. The kind must be a plain or forced
            // drop, and ordinary requests wait while a forced drop is pending. The server must
            // hold at least one item it can route and drop. Restore needs a single-item PutDown,
            // an equip key needs restore plus a positive item and 64-character modules, and Before
            // must equal the settled fingerprint.
            if (phase == 1)
            {
                _request = JsonSerializer.Deserialize<Request>(bytes);
                if (_request == null ||
                    _request.Kind is not (PlayerHeldOnlyAuthority.MutationKind.PutDown or
                        PlayerHeldOnlyAuthority.MutationKind.DropAll) &&
                    !PlayerHeldOnlyAuthority.IsForcedDrop(_request.Kind) ||
                    !ForcedRequestMatches(_request) ||
                    HasPendingForcedDrop && !PlayerHeldOnlyAuthority.IsForcedDrop(_request.Kind) ||
                    !_inventory.HeldOnlyServerReady(_bridge) || _held.LastTransaction == ulong.MaxValue ||
                    !_held.TryRead(_bridge, out var state, out _) || state.Count < 1 ||
                    !_held.CanRouteDropModules || !CanDispatchDrop(state.ItemId) ||
                    _request.Restore && (_request.Kind != PlayerHeldOnlyAuthority.MutationKind.PutDown || state.Count != 1) ||
                    !_request.Restore && _request.EquipKey != 0 ||
                    (_request.EquipKey != 0 ?
                        _request.EquipItem <= 0 || _request.EquipModules?.Length != 64 :
                        _request.EquipItem != 0 || _request.EquipModules != null) ||
                    !_held.MatchesSettledFingerprint(_request.Before))
                {
                    Reject();
                    return;
                }
                // The mutation takes transaction LastTransaction + 1, and the MaxValue check above
                // keeps that from wrapping. A refused reservation rejects, while a dispatch
                // failure after reservation throws and faults.
                if (!(PlayerHeldOnlyAuthority.IsForcedDrop(_request.Kind) ?
                        _held.TryReserveForcedDrop(_held.LastTransaction + 1, _request.Kind, out _mutation, out _) :
                    _request.Kind == PlayerHeldOnlyAuthority.MutationKind.DropAll ?
                        _held.TryReserveDropAll(_held.LastTransaction + 1, out _mutation, out _) :
                        _held.TryReservePutDown(_held.LastTransaction + 1, true, out _mutation, out _)))
                {
                    Reject();
                    return;
                }
                if (!_held.TryDispatchNative(_mutation, out _command, out var dispatchDetail))
                    throw new InvalidOperationException(dispatchDetail);
                SetSend(2, _command.Export());
                return;
            }
            // The receipt is decoded against the reserved command and recorded on the authority.
            // PumpServer then acts on it.
            if (phase == 3)
            {
                Require(_command != null, "No native command is reserved.");
                Require(PlayerHeldOnlyAuthority.NativeReceipt.TryRead(_command, bytes, out _native, out _),
                    "Native drop receipt is invalid.");
                Require(_held.TryRecordNativeReceipt(_mutation, _native, out var recordDetail), recordDetail);
                return;
            }
            if (phase == 5)
            {
                var equipment = JsonSerializer.Deserialize<EquipmentCommit>(bytes);
                // The source's equip transaction must be non-zero exactly when the request named
                // an equip key. PumpServer later compares it with the server's own reservation.
                Require(_worldCommit != null && equipment?.Command == _command.Fingerprint &&
                    (_request.EquipKey != 0 ? equipment.Transaction != 0 : equipment.Transaction == 0),
                    "Equipment receipt does not match this compound drop.");
                Require(PlayerHeldOnlyAuthority.IsForcedDrop(_command.Kind) ?
                    equipment.ForcedTransactions is { Length: 2 } : equipment.ForcedTransactions == null,
                    "Forced equipment receipt shape differs from its command.");
                _forcedSourceTransactions = equipment.ForcedTransactions;
                _equipTransaction = equipment.Transaction;
                _sourceComplete = true;
                return;
            }
            // The source's acknowledgement ends the exchange, and clearing _send stops
            // retransmission of phase 6.
            if (phase == 7)
            {
                Require(_completed && JsonSerializer.Deserialize<string>(bytes) == _command.Fingerprint,
                    "Source acknowledgement differs from settled custody.");
                _acknowledged = true;
                _send = null;
                if (PlayerHeldOnlyAuthority.IsForcedDrop(_command.Kind)) _forcedSettled = true;
            }
        }

        /// <summary>
        /// Decides whether a server-observed equip frame belongs to this exchange's restore. It
        /// uses the forced two-hand rules when the request carries hands. The first match is
        /// remembered, and later frames must equal it.
        /// </summary>
        internal bool MatchesRestoreRequest(in PlayerInventoryFrame frame)
        {
            if (Current() && _held != null && _request?.ForcedHands != null)
                return MatchesForcedRestoreRequest(in frame);
            // An ordinary restore frame must come after the world receipt. It must name the
            // requested key, item and modules, with quantity 1, BeforeQuantity 0 and no options.
            if (!Current() || _held == null || _worldCommit == null || _request.EquipKey == 0 ||
                frame.Kind != PlayerInventoryMessage.EquipRequest || frame.Key != _request.EquipKey ||
                frame.ItemId != _request.EquipItem || frame.Quantity != 1 || frame.BeforeQuantity != 0 ||
                frame.EquipmentOptions != 0 || frame.ModuleFingerprint != _request.EquipModules)
                return false;
            if (_equipRequest is { } first) return frame == first;
            _equipRequest = frame;
            return true;
        }
        /// <summary>
        /// Matches later equip frames against the remembered request by key, item, modules and
        /// shape. The first match is remembered, and later frames compare with their kind ignored.
        /// </summary>
        internal bool MatchesRestoreCommand(in PlayerInventoryFrame frame)
        {
            if (Current() && _held != null && _request?.ForcedHands != null)
                return MatchesForcedRestoreCommand(in frame);
            if (!Current() || _held == null || _equipRequest is not { } request ||
                frame.Key != request.Key || frame.ItemId != request.ItemId ||
                frame.Quantity != 1 || frame.BeforeQuantity != 0 || frame.EquipmentOptions != 0 ||
                frame.ModuleFingerprint != request.ModuleFingerprint ||
                frame.Kind is not (PlayerInventoryMessage.EquipRequest or
                    PlayerInventoryMessage.EquipCommand or PlayerInventoryMessage.EquipSettled or
                    PlayerInventoryMessage.EquipRejected))
                return false;
            if (_equipCommand is { } first)
            {
                var copy = frame; copy.Kind = first.Kind;
                return copy == first;
            }
            _equipCommand = frame;
            return true;
        }
        /// <summary>
        /// Starts a fresh exchange under the given id. Every per-exchange flag, frame, receipt,
        /// reassembly buffer and outgoing message is cleared, while the forced request and its
        /// holding, armed and settled flags survive.
        /// </summary>
        private void ResetExchange(ulong request)
        {
            _requestId = _lastRequest = request;
            _completed = _acknowledged = _sourceComplete = _published = _audioDone = false;
            _request = null; _command = null; _mutation = null; _native = null; _worldCommit = null;
            _equipRequest = _equipCommand = null; _equipTransaction = 0;
            Array.Clear(_forcedEquipRequests);
            Array.Clear(_forcedEquipCommands);
            Array.Clear(_forcedEquipSettled);
            _forcedSourceTransactions = null;
            _assembly = null; _receivedPhase = 0; _receivedHash = null; _destinations = null;
            _send = _sendHash = null; _sendPhase = 0; _sendOffset = 0; _sent = 0;
        }
        /// <summary>
        /// Completes the exchange without a command, so HasPendingCustody drops at once, and
        /// retransmits the phase-8 refusal.
        /// </summary>
        private void Reject()
        {
            _completed = true;
            SendJson(8, "Refused before dispatch");
        }
        /// <summary>
        /// Keeps only the first reason and passes each reason to the source. On the server, it
        /// marks any reserved mutation as unconfirmed with the same detail.
        /// </summary>
        private void Fault(string reason)
        {
            _failure ??= reason;
            Detail = "Held compound custody uncertain; no replay/refund: " + _failure;
            _source?.Fault(reason);
            if (_mutation != null) _held.HoldUnconfirmed(_mutation, Detail);
        }
        private static void Require(bool value, string reason)
        { if (!value) throw new InvalidOperationException(reason); }

        /// <summary>
        /// Acts only once and only on the owning thread. Retiring with custody or a forced drop
        /// still pending faults first, so the uncertainty is recorded before the subscriptions are
        /// removed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed || Environment.CurrentManagedThreadId != _thread) return;
            if (HasPendingCustody || HasPendingForcedDrop)
                Fault("Endpoint retired before complete custody acknowledgement.");
            _disposed = true;
            Datagrams.Received -= Receive;
            _bridge.Retired -= Dispose;
        }

        /// <summary>
        /// Serialises the value to UTF-8 JSON with System.Text.Json and queues it as that phase's
        /// outgoing message.
        /// </summary>
        private void SendJson<T>(byte phase, T value) =>
            SetSend(phase, JsonSerializer.SerializeToUtf8Bytes(value));
        /// <summary>
        /// Replaces any outgoing message. The bytes, their SHA-256 (carried in every fragment
        /// header) and the phase are fixed, and sending restarts from offset 0 with no resend
        /// delay. Messages must be 1 byte to 16 MiB.
        /// </summary>
        private void SetSend(byte phase, byte[] bytes)
        {
            Require(bytes != null && bytes.Length > 0 && bytes.Length <= 16777216,
                "Held compound envelope exceeds its whole-message bound.");
            _send = bytes;
            _sendHash = SHA256.HashData(bytes);
            _sendPhase = phase;
            _sendOffset = 0;
            _sent = 0;
        }
        /// <summary>
        /// Sends the outgoing message in 136-byte fragments behind a 120-byte header, then repeats
        /// the whole message every quarter second until it is replaced or cleared. Example: a
        /// 300-byte message goes out as fragments at offsets 0, 136 and 272 carrying 136, 136 and
        /// 28 bytes.
        /// </summary>
        private void PumpSend()
        {
            // A zero timestamp means the current pass has not finished yet, so it continues
            // without waiting. Frequency / 4 is a quarter second in ticks.
            if (_send == null || _sent != 0 && Stopwatch.GetTimestamp() - _sent < Stopwatch.Frequency / 4) return;
            Span<byte> datagram = stackalloc byte[256];
            // At most eight fragments go out per pump, which is 1088 payload bytes.
            for (var burst = 0; burst < 8; burst++)
            {
                var length = Math.Min(Body, _send.Length - _sendOffset);
                datagram.Clear();
                BinaryPrimitives.WriteUInt32LittleEndian(datagram, Magic);
                datagram[4] = 2;
                datagram[5] = _sendPhase;
                BinaryPrimitives.WriteInt32LittleEndian(datagram.Slice(8), _send.Length);
                BinaryPrimitives.WriteInt32LittleEndian(datagram.Slice(12), _sendOffset);
                BinaryPrimitives.WriteUInt64LittleEndian(datagram.Slice(16), _requestId);
                BinaryPrimitives.WriteUInt64LittleEndian(datagram.Slice(24), _bridge.Plan.Generation);
                BinaryPrimitives.WriteUInt64LittleEndian(datagram.Slice(32), _bridge.NetworkId);
                _bridge.Plan.Id.TryWriteBytes(datagram.Slice(40, 16));
                _baselineHash.CopyTo(datagram.Slice(56, 32));
                _sendHash.CopyTo(datagram.Slice(88, 32));
                _send.AsSpan(_sendOffset, length).CopyTo(datagram.Slice(Header));
                var result = Datagrams.Send(_bridge.Peer, datagram.Slice(0, Header + length));
                // A full send window ends the burst. The offset is kept, so the next pump resumes
                // at the same fragment.
                if (result == DatagramSendResult.WindowFull) return;
                Require(result == DatagramSendResult.Queued, "Held compound transport lost its enrolled peer.");
                _sendOffset += length;
                // After the last fragment, the offset rewinds and the timestamp starts the
                // quarter-second resend wait.
                if (_sendOffset == _send.Length)
                {
                    _sendOffset = 0;
                    _sent = Stopwatch.GetTimestamp();
                    return;
                }
            }
        }
        /// <summary>
        /// Reassembles fragments of the one message this endpoint expects next. Fragments from
        /// other peers, with foreign headers, the wrong phase parity, stale ids or out-of-order
        /// phases are ignored. Conflicting duplicates or a bad digest fault the route.
        /// </summary>
        private void Receive(Datagram message)
        {
            if (_busy || !Current() || message == null || !ReferenceEquals(message.Peer, _bridge.Peer)) return;
            ReadOnlySpan<byte> payload = message.Payload.Span;
            // Header check: the tag, byte 4 equal to 2, zero bytes 6 and 7, and the same plan
            // generation, network id, plan id and baseline hash as this endpoint.
            if (payload.Length <= Header || payload.Length > 256 ||
                BinaryPrimitives.ReadUInt32LittleEndian(payload) != Magic ||
                payload[4] != 2 || payload[6] != 0 || payload[7] != 0 ||
                BinaryPrimitives.ReadUInt64LittleEndian(payload.Slice(24)) != _bridge.Plan.Generation ||
                BinaryPrimitives.ReadUInt64LittleEndian(payload.Slice(32)) != _bridge.NetworkId ||
                new Guid(payload.Slice(40, 16)) != _bridge.Plan.Id ||
                !payload.Slice(56, 32).SequenceEqual(_baselineHash)) return;
            var phase = payload[5];
            // The source accepts only even phases and the server only odd ones.
            if (_source != null ? phase is not (2 or 4 or 6 or 8) : phase is not (1 or 3 or 5 or 7)) return;
            var request = BinaryPrimitives.ReadUInt64LittleEndian(payload.Slice(16));
            var length = BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(8));
            var offset = BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(12));
            // Command and receipt messages (phases 2 and 3) may reach 16 MiB, and all others are
            // capped at 16 KiB.
            var bound = phase is 2 or 3 ? 16777216 : 16384;
            // A fragment must start on a 136-byte boundary and carry exactly the remaining bytes,
            // up to 136. Example: declared length 300 at offset 272 must carry 28 bytes.
            if (request == 0 || length <= 0 || length > bound || offset < 0 || offset >= length ||
                offset % Body != 0 || payload.Length - Header != Math.Min(Body, length - offset)) return;
            _busy = true;
            try
            {
                // On the server, a phase-1 fragment with a newer id opens a new exchange. That is
                // allowed only when no incomplete custody is pending.
                if (_source == null && phase == 1 && request > _lastRequest)
                {
                    if (HasPendingCustody && !_completed) return;
                    // If the previous exchange was the forced one and had completed, the newer
                    // request marks that forced drop settled before the state is reset.
                    if (_completed && _command != null && PlayerHeldOnlyAuthority.IsForcedDrop(_command.Kind) &&
                        MatchesForcedTransition(_command.Kind, _request.ForcedTransition))
                        _forcedSettled = true;
                    ResetExchange(request);
                }
                // Fragments with a stale request id, or for a phase already passed, are dropped
                // silently.
                if (request != _requestId || phase < _receivedPhase) return;
                // A repeat of the last dispatched phase is a retransmission. Its digest must equal
                // the one already dispatched, otherwise the route faults.
                if (phase == _receivedPhase)
                {
                    Require(payload.Slice(88, 32).SequenceEqual(_receivedHash), "Conflicting duplicate compound receipt.");
                    return;
                }
                // Only the next phase is accepted. The source expects 2, then 4, then 6, and takes
                // 8 only before a command exists. The server expects 1, then 3, then 5, then 7.
                if (_source != null ?
                    phase != (_command == null ? 2 : _worldCommit == null ? 4 : 6) && (phase != 8 || _command != null) :
                    phase != (_request == null ? 1 : _native == null ? 3 : !_sourceComplete ? 5 : 7)) return;
                // The reassembly buffer takes its length and digest from the first fragment, and
                // every later fragment must agree with them.
                _assembly ??= new Assembly(request, phase, length, payload.Slice(88, 32).ToArray());
                var assembly = _assembly;
                Require(assembly.Request == request && assembly.Phase == phase && assembly.Bytes.Length == length &&
                    payload.Slice(88, 32).SequenceEqual(assembly.Hash), "Compound fragment identity changed mid-message.");
                // Offsets are multiples of 136, so offset / Body is the chunk index; for example,
                // offset 272 is chunk 2.
                var chunk = offset / Body;
                // A chunk that has already arrived must repeat the stored bytes exactly.
                if (assembly.Chunks[chunk])
                {
                    Require(payload.Slice(Header).SequenceEqual(assembly.Bytes.AsSpan(offset, payload.Length - Header)),
                        "Conflicting duplicate compound fragment.");
                    return;
                }
                payload.Slice(Header).CopyTo(assembly.Bytes.AsSpan(offset));
                assembly.Chunks[chunk] = true;
                assembly.Count++;
                // Only a complete message whose SHA-256 matches updates the received phase and is
                // dispatched.
                if (assembly.Count != assembly.Chunks.Length) return;
                Require(SHA256.HashData(assembly.Bytes).AsSpan().SequenceEqual(assembly.Hash), "Compound message digest mismatch.");
                _receivedPhase = phase;
                _receivedHash = assembly.Hash;
                _assembly = null;
                Dispatch(phase, assembly.Bytes);
            }
            catch (Exception ex) { Fault(ex.Message); }
            finally { _busy = false; }
        }
        /// <summary>
        /// Requires a live actor and an item definition whose pickup prefab has a Bolt entity and a
        /// PickUp of exactly the Sons.Gameplay.PickUp type for this item. The amount must be fixed
        /// at 1, and the pickup must not be infinite or disabled instead of destroyed.
        /// </summary>
        private static bool DropActorAvailable(BoltEntity actor, int itemId, out string detail)
        {
            detail = "The exact actor and native singleton held pickup prefab must be available.";
            var definition = ItemDatabaseManager.ItemById(itemId);
            var prefab = definition?.PickupPrefab;
            if (!Live(actor) || !Live(definition) || !Live(prefab)) return false;
            var pickup = prefab.GetComponent<PickUp>();
            if (!ItemUtils.IsValidForCurrentGameMode(definition) || !Live(prefab.GetComponent<BoltEntity>()) ||
                !Live(pickup) || pickup._itemId != itemId || pickup.GetIl2CppType().FullName != "Sons.Gameplay.PickUp" ||
                pickup._amount is null || pickup._amount._min != 1 || pickup._amount._max != 1 ||
                pickup._infinite || pickup._disableInsteadOfDestroy)
                return false;
            // A prefab containing thrown-log damage also needs the actor's PlayerStimuli, so the
            // damage can be attributed to it.
            if (Live(prefab.GetComponentInChildren<ThrownLogDamage>(true)) && !Live(actor.GetComponent<PlayerStimuli>()))
            {
                detail = "A real actor-owned PlayerStimuli is required for thrown-log damage attribution.";
                return false;
            }
            detail = "Native drop prefab and actor-owned attribution are available.";
            return true;
        }
        /// <summary>
        /// The server drops only for a restored, non-downed actor with the default dying state that
        /// is still the carrier's entity and has a droppable prefab.
        /// </summary>
        private bool CanDispatchDrop(int itemId) =>
            _carrier.TryReadRestoredServerStats(out var stats) && !stats._playerIsDowned &&
            stats._dyingState == default && _bridge.TryReadCurrentTarget(out var actor) &&
            _carrier.Entity?.Pointer == actor.Pointer && DropActorAvailable(actor, itemId, out _);
        /// <summary>
        /// Spawns each native drop as a server-owned network pickup. A preflight pass validates
        /// every drop before any spawn. The spawn pass restores a module-free item, instantiates
        /// it, applies velocity and attribution, binds pickup and item, and reads the links back;
        /// it either confirms every destination and returns true or throws.
        /// </summary>
        private bool ApplyWorldDrops()
        {
            Require(_native.StrengthGain == 0f && _command.Before.DropProfile == _held.DropProfile,
                "Drop configuration differs from approved custody or claims a strength write.");
            if (!_bridge.TryReadCurrentTarget(out var actor) || _carrier.Entity?.Pointer != actor.Pointer ||
                !_carrier.TryReadRestoredServerStats(out _))
                throw new InvalidOperationException("Native drop no longer belongs to its restored server actor.");
            // Preflight runs once per exchange. Each drop must use its receipted prefab id, a unit
            // rotation, accepted server geometry and a velocity that NativeVelocity recognises.
            if (_destinations == null)
            {
                var drops = _native.GetDrops();
                Require(drops.Length != 0, "Compound drop has no outgoing native instances.");
                _destinations = new Destination[drops.Length];
                for (var index = 0; index < drops.Length; index++)
                {
                    var effect = drops[index];
                    var definition = ItemDatabaseManager.ItemById(effect.ItemId);
                    var prefab = definition?.PickupPrefab;
                    var network = Live(prefab) ? prefab.GetComponent<BoltEntity>() : null;
                    // A quaternion's dot product with itself is its squared norm, so only
                    // rotations within 0.001 of unit length pass.
                    Require(DropActorAvailable(actor, effect.ItemId, out _) && Live(network) &&
                        network.prefabId.Value == effect.PrefabId &&
                        Mathf.Abs(Quaternion.Dot(effect.Rotation, effect.Rotation) - 1f) < 0.001f &&
                        _inventory.HeldOnlyWorldGeometry(prefab, effect.Position) && NativeVelocity(effect.Velocity),
                        "Drop prefab, server geometry, native force profile or singleton pickup is unsupported.");
                    _destinations[index] = new Destination(effect, definition, prefab, network.prefabId);
                }
            }
            foreach (var destination in _destinations)
            {
                Require(destination != null, "Partial destination preflight remains uncertain.");
                if (destination.Confirmed) continue;
                // A destination attempted but not confirmed means an earlier pass threw mid-spawn.
                // It faults instead of spawning a second copy.
                Require(!destination.Attempted && Current() && Live(destination.Prefab) &&
                    destination.Definition.PickupPrefab?.Pointer == destination.Prefab.Pointer,
                    "Destination cannot be replayed or moved after native dispatch.");
                destination.Attempted = true;
                var effect = destination.Effect;
                var entry = new PlayerInventoryBaseline.Entry
                {
                    ItemId = effect.ItemId,
                    Modules = effect.NativeModuleSaveData,
                    ModuleState = effect.ModuleState
                };
                PlayerInventoryBaseline.RestoreInstance(entry, out destination.Item);
                // The restored instance must match its entry and carry zero modules.
                Require(PlayerInventoryBaseline.MatchesInstance(entry, destination.Item) &&
                    destination.Item._modules is not null && !destination.Item._modules.WasCollected &&
                    destination.Item._modules.Count == 0, "Outgoing destination lost its exact module-free custody.");
                destination.Entity = BoltNetwork.Instantiate(destination.PrefabId, effect.Position, effect.Rotation);
                var entity = destination.Entity;
                // isOwner with no source means this server created the entity. The packed id must
                // be non-zero because WorldIds and the source use it as the object's identity.
                Require(Live(entity) && entity.isAttached && entity.isOwner && entity.source is null &&
                    entity.networkId.PackedValue != 0 && entity.prefabId.Value == effect.PrefabId,
                    "Native drop did not produce the exact server-owned network prefab.");
                var body = entity.GetComponentInChildren<Rigidbody>();
                // The physics body is woken and given the native drop velocity as an instant
                // change, plus a random spin whose magnitude stays below 10.
                if (Live(body))
                {
                    body.isKinematic = false;
                    body.useGravity = true;
                    body.WakeUp();
                    body.AddForce(effect.Velocity, ForceMode.VelocityChange);
                    body.AddTorque(UnityEngine.Random.insideUnitSphere * 10f, ForceMode.VelocityChange);
                }
                // Thrown-log damage is attributed to the dropping actor's stimuli, and the
                // attribution is read back.
                var logDamage = entity.GetComponentInChildren<ThrownLogDamage>();
                if (Live(logDamage))
                {
                    var stimuli = actor.GetComponent<PlayerStimuli>();
                    Require(Live(stimuli), "Thrown-log source actor changed after spawn.");
                    logDamage.SetSourceStimuli(stimuli);
                    Require(logDamage._sourceStimuli?.Pointer == stimuli.Pointer, "Thrown-log attribution did not settle.");
                }
                destination.Pickup = entity.GetComponent<PickUp>();
                var pickup = destination.Pickup;
                Require(Live(pickup) && pickup._itemId == effect.ItemId, "Native drop has no exact pickup receiver.");
                // The pickup and the item instance reference each other, and a projectile proxy,
                // if present, receives the same instance.
                pickup.SetDynamic(true);
                pickup.SetItemInstance(destination.Item, true);
                destination.Item.SetItemObject(entity.gameObject, true);
                var proxy = entity.GetComponentInChildren<ProjectileNetworkProxy>();
                if (Live(proxy)) proxy.SetItemInstance(destination.Item);
                // Readback confirms both links and the unchanged instance. It also checks that
                // Bolt resolves the network id to this entity and that the route is still current.
                Require(pickup._ItemInstance_k__BackingField?.Pointer == destination.Item.Pointer &&
                    destination.Item.ItemObject?.Pointer == entity.gameObject.Pointer &&
                    PlayerInventoryBaseline.MatchesInstance(entry, destination.Item) &&
                    BoltNetwork.FindEntity(entity.networkId)?.Pointer == entity.Pointer && Current(),
                    "World pickup/module readback did not establish destination custody.");
                destination.Confirmed = true;
            }
            return true;
        }
        /// <summary>
        /// Accepts a velocity only if it equals force times (a unit direction plus up times
        /// upForce). Example: with force 5 and upForce 0.5, velocity (5, 2.5, 0) gives (1, 0.5, 0)
        /// - (0, 0.5, 0) = (1, 0, 0), which is unit length, so it passes. A zero force demands zero
        /// velocity.
        /// </summary>
        private bool NativeVelocity(Vector3 velocity)
        {
            var force = _held.DropProfile.Force;
            var upForce = _held.DropProfile.UpForce;
            if (!float.IsFinite(force) || force < 0f || !float.IsFinite(upForce) ||
                !float.IsFinite(velocity.x) || !float.IsFinite(velocity.y) || !float.IsFinite(velocity.z))
                return false;
            if (force == 0f) return velocity == Vector3.zero;
            var direction = velocity / force - Vector3.up * upForce;
            return Mathf.Abs(direction.sqrMagnitude - 1f) < 0.001f;
        }
        /// <summary>
        /// Packed network ids in destination order. Two drops that resolve to the same id fault.
        /// </summary>
        private ulong[] WorldIds()
        {
            var ids = new ulong[_destinations.Length];
            var seen = new HashSet<ulong>();
            for (var index = 0; index < ids.Length; index++)
            {
                var destination = _destinations[index];
                Require(destination.Confirmed && Live(destination.Entity), "World destination lifetime ended before receipt.");
                ids[index] = destination.Entity.networkId.PackedValue;
                Require(seen.Add(ids[index]), "Two outgoing items alias the same world destination.");
            }
            return ids;
        }
        /// <summary>
        /// On the source, each receipted id must resolve to a replicated, non-owned entity whose
        /// prefab and pickup item match the native drop at the same index. Returns false while any
        /// entity has not replicated yet, so the caller retries; a duplicate or mismatch faults.
        /// </summary>
        private bool ConfirmSourceWorldObjects()
        {
            var seen = new HashSet<ulong>();
            var drops = _native.GetDrops();
            for (var index = 0; index < _worldCommit.Objects.Length; index++)
            {
                var id = _worldCommit.Objects[index];
                Require(id != 0 && seen.Add(id), "World receipt contains duplicate or empty network identity.");
                var entity = BoltNetwork.FindEntity(new NetworkId(id));
                if (!Live(entity)) return false;
                var pickup = entity.GetComponent<PickUp>();
                Require(entity.isAttached && !entity.isOwner && entity.prefabId.Value == drops[index].PrefabId &&
                    Live(pickup) && pickup._itemId == drops[index].ItemId,
                    "Replicated drop identity disagrees with its receipt.");
            }
            return true;
        }
        /// <summary>
        /// Plays the drop exertion sound as a networked one-shot with the server role at each
        /// source drop's audio transform. A lost transform faults.
        /// </summary>
        private void PlayConfirmedAudio()
        {
            foreach (var drop in _source.Drops)
            {
                Require(Live(drop.AudioTransform), "Original drop sound transform was lost.");
                FMODCommon.PlayOneshotNetworked("event:/player/foley/log_drop_exert", drop.AudioTransform, FMODCommon.NetworkRole.Server);
            }
        }
        /// <summary>
        /// Three checks: the managed reference, interop collection, and Unity's destroyed-object
        /// test through the implicit bool conversion.
        /// </summary>
        private static bool Live(UnityEngine.Object value) =>
            value != null && !value.WasCollected && value;

        /// <summary>
        /// One hand entry of a forced restore: hand slot, inventory key (0 when empty), item id and
        /// module fingerprint.
        /// </summary>
        internal sealed record ForcedHandRequest(int Slot, ulong Key, int ItemId, string Modules);
        private sealed record ForcedRequest(PlayerHeldOnlyAuthority.MutationKind Kind, ulong Transition);
        /// <summary>
        /// Phase-1 body. Before is the source's settled fingerprint. Restore and the Equip fields
        /// describe re-equipping a compound item, and the forced fields stay 0 or null for ordinary
        /// drops.
        /// </summary>
        private sealed record Request(string Before, PlayerHeldOnlyAuthority.MutationKind Kind, bool Restore,
            ulong EquipKey, int EquipItem, string EquipModules, ulong ForcedTransition = 0,
            ForcedHandRequest[] ForcedHands = null);
        /// <summary>
        /// Phase-4 body: the command fingerprint and the packed network ids in native drop order.
        /// </summary>
        private sealed record WorldCommit(string Command, ulong[] Objects);
        /// <summary>
        /// Phase-5 body: the command fingerprint, a single equip transaction (0 when none) and, for
        /// forced drops, one transaction per hand entry.
        /// </summary>
        private sealed record EquipmentCommit(string Command, ulong Transaction, ulong[] ForcedTransactions = null);

        /// <summary>
        /// Reassembly state for one incoming message: its identity, the declared-length buffer, the
        /// digest, and which 136-byte chunks have arrived.
        /// </summary>
        private sealed class Assembly
        {
            internal readonly ulong Request;
            internal readonly byte Phase;
            internal readonly byte[] Bytes;
            internal readonly byte[] Hash;
            internal readonly bool[] Chunks;
            internal int Count;
            public Assembly(ulong request, byte phase, int length, byte[] hash)
            {
                Request = request;
                Phase = phase;
                Bytes = new byte[length];
                Hash = hash;
                // Ceiling division, so 300 bytes need 3 chunks and 136 bytes need 1.
                Chunks = new bool[(length + Body - 1) / Body];
            }
        }
        /// <summary>
        /// One outgoing world item. It holds the native effect and prefab checked in preflight,
        /// then the restored item, spawned entity and pickup. Attempted is set before spawning and
        /// Confirmed after readback.
        /// </summary>
        private sealed class Destination
        {
            internal readonly PlayerHeldOnlyAuthority.NativeDropEffect Effect;
            internal readonly ItemData Definition;
            internal readonly Transform Prefab;
            internal readonly PrefabId PrefabId;
            internal ItemInstance Item;
            internal BoltEntity Entity;
            internal PickUp Pickup;
            internal bool Attempted;
            internal bool Confirmed;
            public Destination(PlayerHeldOnlyAuthority.NativeDropEffect effect, ItemData definition, Transform prefab, PrefabId prefabId)
            {
                Effect = effect;
                Definition = definition;
                Prefab = prefab;
                PrefabId = prefabId;
            }
        }
    }
}
