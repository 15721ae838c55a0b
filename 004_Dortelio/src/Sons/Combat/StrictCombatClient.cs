/*
 * Runs the client side of a strict combat session with one ControlPeer, on the single thread that
 * created it. Datagrams from the peer are parsed into bindings, receipts and protocol replies, and
 * StrictCombatClientState checks and holds them. Native game state (health, life, armour,
 * ammunition, rebreather, breathing, weapon input, shot and impact presentation) is touched only
 * through barriers this client owns. Boolean flags mark the native operation in progress, so
 * conflicting entry points return Busy, and hook classes call back through the IsCurrent* methods,
 * which require the matching flag. Readiness and respawn are small timed request/response state
 * machines. When the state retires or enrollment stops matching, ReleaseLocalPlayer retires every
 * barrier and clears all accepted state.
 */
using System;
using UnityEngine;

namespace Dortelio.Sons.Combat;

/// <summary>
/// Instances come only from TryCreate, after enrollment has been checked. Every public entry point
/// compares the calling thread with the creating thread before it touches state.
/// </summary>
public sealed class StrictCombatClient
{
    /// <summary>
    /// Fixed at construction from ReadinessNegotiated(peer). IsCurrent retires the client if the
    /// enrollment's readiness negotiation later stops matching this value.
    /// </summary>
    private readonly bool _requiresReadiness;
    /// <summary>
    /// Readiness moves from Unavailable to Pending in TryBeginReadiness, then to Accepted or
    /// Rejected in TryReceiveReadiness. ObserveReadiness and ReleaseReadiness can move it to
    /// Expired or Uncertain.
    /// </summary>
    private StrictCombatReadinessClientStatus _readinessStatus;
    private StrictCombatReadinessRequest _readinessRequest;
    private StrictCombatReadinessResponse _readinessResponse;
    private bool _hasReadinessResponse;
    /// <summary>
    /// Tick at which the current readiness request became Pending; ObserveReadiness expires the
    /// request 8000 ms after it.
    /// </summary>
    private long _readinessStarted;
    /// <summary>
    /// Latest tick seen by ObserveReadiness. A later reading below it counts as the clock going
    /// backwards and releases the request.
    /// </summary>
    private long _readinessObserved;
    private long _readinessLastSend;
    private int _readinessSends;
    /// <summary>
    /// Impact audio sequence numbers are only compared within one binding epoch and generation.
    /// When either changes, the last seen sequence restarts at zero.
    /// </summary>
    private Guid _impactAudioEpoch;
    private ulong _impactAudioGeneration;
    private ulong _lastImpactAudioSequence;
    private bool _hasImpactAudioFrame;
    /// <summary>
    /// Frame number for which _impactSoundsThisFrame is counted; a new frame resets the count,
    /// which caps impact sounds at two per frame.
    /// </summary>
    private int _impactAudioFrame;
    private int _impactSoundsThisFrame;
    /// <summary>
    /// Armour state taken from the last accepted receipt. It is readable only while the current
    /// binding, state revision and life generation equal the three fields stored with it (see
    /// TryReadOwnedArmour).
    /// </summary>
    private StrictCombatOwnedArmourState? _acceptedArmour;
    private StrictCombatBinding _acceptedArmourBinding;
    private ulong _acceptedArmourStateRevision;
    private ulong _acceptedArmourLife;
    private StrictCombatLocalArmourBinding? _localArmourBinding;
    /// <summary>
    /// Barrier installed by StrictCombatArmourHooks for the current armour binding. It is replaced
    /// or retired only through the acquire, handoff and release methods of this class.
    /// </summary>
    private StrictCombatArmourBarrier? _nativeArmourBarrier;
    /// <summary>
    /// Each of these flags marks a native operation in progress. Most entry points return Busy or
    /// false while a conflicting flag is set, and the callbacks for hooks require their own flag to
    /// be set.
    /// </summary>
    private bool _acquiringArmour;
    private bool _projectingArmour;
    private readonly ControlPeer _peer;
    private readonly bool _requiresArmourReceipts;
    private readonly bool _requiresRebreatherReceipts;
    private readonly bool _requiresRebreatherWearReceipts;
    private readonly bool _requiresRebreatherProgress;
    private readonly bool _requiresBreathingReceipts;
    /// <summary>
    /// Id of the creating thread. Every entry point and callback compares
    /// Environment.CurrentManagedThreadId with it.
    /// </summary>
    private readonly int _ownerThreadId;
    /// <summary>
    /// Creation tick; IsCurrent retires the client if no binding has arrived 8000 ms after it.
    /// </summary>
    private readonly long _started;
    private long _lastObservation;
    private StrictCombatLocalPlayer? _localPlayer;
    private StrictCombatLifeBarrier? _nativeLifeBarrier;
    private bool _projectingHealth;
    /// <summary>
    /// Static, so one flag serves every client; it is passed by reference to
    /// StrictCombatDiagnostics.ReportOnce for health projection failures.
    /// </summary>
    private static int _healthProjectionFailureReported;
    private bool _readingArmour;
    /// <summary>
    /// The armour read budget is tracked per Unity frame: BeginArmourRead resets _armourReads when
    /// the frame changes and refuses reads once 64 have been counted in that frame.
    /// </summary>
    private bool _hasArmourReadFrame;
    private int _armourReadFrame;
    private int _armourReads;
    private StrictCombatLocalLife? _localLife;
    private bool _projectingLife;
    /// <summary>
    /// The respawn exchange moves through request, server offer, local placement report and server
    /// outcome; each phase is stored here and checked against the earlier ones.
    /// </summary>
    private StrictCombatRespawnRequest _respawnRequest;
    private StrictCombatRespawnOffer _respawnOffer;
    private StrictCombatRespawnReport _respawnReport;
    private StrictCombatRespawnOutcome _respawnOutcome;
    private StrictCombatRespawnClientStatus _respawnStatus;
    private long _respawnStarted;
    private long _respawnLastSent;
    private int _respawnAttempts;
    private bool _placingRespawn;
    private StrictCombatWeaponBarrier? _nativeWeaponBarrier;
    private bool _readingWeaponInput;
    /// <summary>
    /// One weapon input at most is buffered: the owning barrier, binding, life, action, direction
    /// and start tick are stored together and cleared together by ClearWeaponInput.
    /// </summary>
    private bool _hasWeaponInput;
    private StrictCombatWeaponBarrier? _weaponInputOwner;
    private StrictCombatBinding _weaponInputBinding;
    private ulong _weaponInputLife;
    private StrictCombatAction _weaponInputAction;
    private Vector3 _weaponInputDirection;
    private long _weaponInputStarted;
    /// <summary>
    /// A buffered input older than this many milliseconds no longer matches and
    /// UpdateLocalWeaponInput reports it as Expired.
    /// </summary>
    private const long WeaponInputLifetimeMs = 250;
    private StrictCombatWeaponInputStatus _weaponInputStatus;
    private static int _weaponAcquireFailureReported;
    private static int _weaponInputFailureReported;
    /// <summary>
    /// Last frame in which a Fire press was taken. It starts at -1 so frame 0 is not treated as
    /// already handled, and it limits each action to one press per frame.
    /// </summary>
    private int _lastFireInputFrame = -1;
    private int _lastReloadInputFrame = -1;
    /// <summary>
    /// At most one equipment operation at a time. _equipmentRecoverySource holds the weapon adopted
    /// by the last successful TryAdoptEquipment, and TryBeginLocalEquipment prefers it over the
    /// stashed weapon.
    /// </summary>
    private StrictCombatEquipmentOperation? _equipmentOperation;
    private StrictCombatLocalWeapon? _equipmentRecoverySource;
    private bool _updatingEquipment;
    private bool _projectingAmmunition;
    private StrictCombatRebreatherBarrier? _nativeRebreatherBarrier;
    private StrictCombatOwnedBreathingState? _acceptedBreathing;
    private StrictCombatBinding _acceptedBreathingBinding;
    private ulong _acceptedBreathingStateRevision;
    private ulong _acceptedBreathingLife;
    /// <summary>
    /// Interim ShotPending receipts and final receipts are assembled separately, so fragments of
    /// one never combine with fragments of the other for the same request.
    /// </summary>
    private readonly BreathingReceiptAssembly _pendingBreathingReceipt = new();
    private readonly BreathingReceiptAssembly _finalBreathingReceipt = new();
    private readonly StrictCombatClientState _state = new();
    private StrictCombatRebreatherRefillResponse _lastRebreatherResponse;
    private StrictCombatRebreatherWearResponse _lastRebreatherWearResponse;
    private StrictCombatOwnedRebreatherState? _acceptedRebreather;
    private StrictCombatBinding _acceptedRebreatherBinding;
    private ulong _acceptedRebreatherStateRevision;
    private ulong _acceptedRebreatherLife;
    private bool _projectingRebreather;
    private bool _projectingRebreatherActivation;
    private readonly RebreatherReceiptAssembly _pendingRebreatherReceipt = new();
    private readonly RebreatherReceiptAssembly _finalRebreatherReceipt = new();
    private readonly ArmourReceiptAssembly _pendingArmourReceipt = new();
    private readonly ArmourReceiptAssembly _finalArmourReceipt = new();
    /// <summary>
    /// An accepted shot is presented only if fewer than this many milliseconds have passed since
    /// its input was buffered.
    /// </summary>
    private const long ShotPresentationLifetimeMs = 1000;
    /// <summary>
    /// Shot lifecycle: RememberWeaponShot sets the pending shot when a Fire intent is queued,
    /// ObserveWeaponReceipt moves it to ready on an Accepted receipt, and
    /// UpdateLocalShotPresentation consumes it and holds it as _presentingShot while presenting.
    /// </summary>
    private StrictCombatLocalShot? _pendingWeaponShot;
    private StrictCombatLocalShot? _readyWeaponShot;
    private StrictCombatLocalShot? _presentingShot;
    private bool _presentingWeapon;
    /// <summary>
    /// Rebuilds one armour state from at most two receipt pages of up to six pieces each. Page 0
    /// holds pieces 0 to 5 and page 1 holds pieces 6 to 11, as the i % 6 lookup in TryAdd shows.
    /// </summary>
    private sealed class ArmourReceiptAssembly
    {
        private StrictCombatArmourReceiptPage? _first, _second;
        private bool _complete;

        /// <summary>
        /// Returns false only for conflicting input: a page from another envelope, or a resend of a
        /// held page index with different contents. ready and armour are set only by the call that
        /// completes the assembly. Example: TotalCount 8, page 0 arrives, and since 8 &gt; 6 and
        /// page 1 is missing, the call returns true with ready false. When page 1 arrives, pieces 0
        /// to 5 come from page 0 and pieces 6 and 7 come from page 1 indexes 0 and 1.
        /// </summary>
        internal bool TryAdd(StrictCombatArmourReceiptPage page, out StrictCombatOwnedArmourState? armour, out bool ready)
        {
            armour = null;
            ready = false;
            // All pages of one assembly must share the envelope of the first page stored.
            StrictCombatArmourReceiptPage? existing = _first ?? _second;
            if (existing != null && !existing.SameEnvelope(page)) return false;
            StrictCombatArmourReceiptPage? current = page.PageIndex == 0 ? _first : _second;
            if (current != null && !SamePage(current, page)) return false;
            // After completion an identical resend is accepted but leaves ready false, so the
            // assembled state is delivered only once.
            if (_complete) return true;
            if (page.PageIndex == 0) _first = page; else _second = page;
            // Since && binds tighter than ||, this waits while page 0 is missing, or while page 1
            // is missing and TotalCount exceeds six. For six or fewer pieces, page 0 alone
            // completes the assembly.
            if (_first == null || page.TotalCount > 6 && _second == null) return true;
            // An unprovisioned page carries no pieces, so the shared Unprovisioned state is
            // produced without reading any.
            if (!page.IsProvisioned) armour = StrictCombatOwnedArmourState.Unprovisioned;
            else
            {
                StrictCombatArmourResource[] pieces = new StrictCombatArmourResource[page.TotalCount];
                // A piece missing from either page fails the whole assembly, which makes the
                // caller retire the client.
                for (int i = 0; i < page.TotalCount; i++) if (!(i < 6 ? _first : _second)!.TryGetPiece(i % 6, out pieces[i])) return false;
                if (!StrictCombatOwnedArmourState.TryCreate(page.Revision, page.Golden, page.GeneralMultiplier, page.DemonicMultiplier, pieces, out armour)) return false;
            }
            _complete = ready = true;
            return true;
        }

        internal void Clear()
        {
            _first = _second = null;
            _complete = false;
        }

        /// <summary>
        /// Two pages match only if envelope, index, piece count and each piece's slot, resource,
        /// item, broken flag and remaining points agree. Points are compared by bit pattern, so NaN
        /// payloads or a sign change on zero count as different.
        /// </summary>
        private static bool SamePage(StrictCombatArmourReceiptPage first, StrictCombatArmourReceiptPage second)
        {
            if (!first.SameEnvelope(second) || first.PageIndex != second.PageIndex || first.PieceCount != second.PieceCount) return false;
            for (int i = 0; i < first.PieceCount; i++)
            {
                if (!first.TryGetPiece(i, out StrictCombatArmourResource a) || !second.TryGetPiece(i, out StrictCombatArmourResource b) ||
                    a.Slot != b.Slot || a.ResourceId != b.ResourceId || a.ItemId != b.ItemId || a.IsBroken != b.IsBroken ||
                    !SameArmourFloat(a.RemainingPoints, b.RemainingPoints)) return false;
            }
            return true;
        }
    }
    /// <summary>
    /// Gathers one receipt together with its breathing part and, when required, its rebreather and
    /// armour parts, which can arrive in separate datagrams. Each part may repeat any number of
    /// times as long as its contents are identical.
    /// </summary>
    private sealed class BreathingReceiptAssembly
    {
        private StrictCombatReceipt _receipt;
        private StrictCombatOwnedBreathingState? _breathing;
        private StrictCombatOwnedRebreatherState? _rebreather;
        private StrictCombatOwnedArmourState? _armour;
        private bool _hasReceipt;
        private bool _complete;

        internal bool TryAdd(in StrictCombatReceipt receipt,
            StrictCombatOwnedBreathingState? breathing,
            StrictCombatOwnedRebreatherState? rebreather,
            StrictCombatOwnedArmourState? armour,
            bool requiresRebreather,
            bool requiresArmour,
            out StrictCombatOwnedBreathingState? result,
            out StrictCombatOwnedRebreatherState? resultRebreather,
            out StrictCombatOwnedArmourState? resultArmour,
            out bool ready)
        {
            result = null;
            resultRebreather = null;
            resultArmour = null;
            ready = false;
            // A receipt different from the one held, or a part whose contents differ from the part
            // already held, fails the assembly. A null part is simply not yet known and never
            // conflicts.
            if (_hasReceipt && !StrictCombatArmourProtocol.SameReceipt(in _receipt, in receipt) ||
                _breathing is not null && breathing is not null && !_breathing.SameContents(breathing) ||
                _rebreather is not null && rebreather is not null && !_rebreather.SameContents(rebreather) ||
                _armour is not null && armour is not null && !_armour.SameContents(armour)) return false;
            // Once complete, consistent repeats succeed without setting ready, so the result is
            // handed out once.
            if (_complete) return true;
            _receipt = receipt;
            _hasReceipt = true;
            if (breathing is not null) _breathing = breathing;
            if (rebreather is not null) _rebreather = rebreather;
            if (armour is not null) _armour = armour;
            // Breathing is always needed. Rebreather and armour parts are needed only when the
            // enrollment requires those receipts, and until then the call succeeds without being
            // ready.
            if (_breathing is null || requiresRebreather && _rebreather is null ||
                requiresArmour && _armour is null) return true;
            _complete = true;
            result = _breathing;
            resultRebreather = _rebreather;
            resultArmour = _armour;
            ready = true;
            return true;
        }

        internal void Clear()
        {
            _receipt = default;
            _breathing = null;
            _rebreather = null;
            _armour = null;
            _hasReceipt = false;
            _complete = false;
        }
    }

    /// <summary>
    /// Same scheme as BreathingReceiptAssembly, without a breathing part: the rebreather part is
    /// always needed and the armour part only when armour receipts are required.
    /// </summary>
    private sealed class RebreatherReceiptAssembly
    {
        private StrictCombatReceipt _receipt;
        private StrictCombatOwnedRebreatherState? _rebreather;
        private StrictCombatOwnedArmourState? _armour;
        private bool _hasReceipt;
        private bool _complete;

        internal bool TryAdd(in StrictCombatReceipt receipt, StrictCombatOwnedRebreatherState? rebreather, StrictCombatOwnedArmourState? armour, bool requiresArmour, out StrictCombatOwnedRebreatherState? result, out StrictCombatOwnedArmourState? resultArmour, out bool ready)
        {
            result = null;
            resultArmour = null;
            ready = false;
            // Conflicts fail the assembly exactly as in BreathingReceiptAssembly; null parts are
            // pending, not conflicting.
            if (_hasReceipt && !StrictCombatArmourProtocol.SameReceipt(in _receipt, in receipt) ||
                _rebreather is not null && rebreather is not null && !_rebreather.SameContents(rebreather) ||
                _armour is not null && armour is not null && !_armour.SameContents(armour)) return false;
            if (_complete) return true;
            _receipt = receipt;
            _hasReceipt = true;
            if (rebreather is not null) _rebreather = rebreather;
            if (armour is not null) _armour = armour;
            if (_rebreather is null || requiresArmour && _armour is null) return true;
            _complete = true;
            result = _rebreather;
            resultArmour = _armour;
            ready = true;
            return true;
        }

        internal void Clear()
        {
            _receipt = default;
            _rebreather = null;
            _armour = null;
            _hasReceipt = false;
            _complete = false;
        }
    }
    public bool ReadinessRequired => _requiresReadiness;
    /// <summary>
    /// Reading this property runs ObserveReadiness, which can change the status to Expired or
    /// Uncertain as a side effect.
    /// </summary>
    public StrictCombatReadinessClientStatus ReadinessStatus
    {
        get
        {
            if (!ObserveReadiness(out _, out _, out StrictCombatSnapshot state))
            {
                // When observation fails, only the terminal failure statuses are reported and
                // anything else reads as Unavailable. Accepted therefore becomes Unavailable once
                // the client is no longer current.
                return _readinessStatus is StrictCombatReadinessClientStatus.Rejected
                    or StrictCombatReadinessClientStatus.Expired
                    or StrictCombatReadinessClientStatus.Uncertain
                    ? _readinessStatus
                    : StrictCombatReadinessClientStatus.Unavailable;
            }
            // An acceptance is only reported for the life it was granted in. Accepted for life 3
            // reads as Unavailable once the state shows life 4.
            return _readinessStatus != StrictCombatReadinessClientStatus.Accepted ||
                state.LifeGeneration == _readinessRequest.LifeGeneration
                ? _readinessStatus
                : StrictCombatReadinessClientStatus.Unavailable;
        }
    }
    public ulong ReadinessLifeGeneration => _readinessRequest.LifeGeneration;
    /// <summary>
    /// Needs a live, equipped pistol owner at a nonzero revision, with this client's life barrier
    /// owning native health for that life. For a request in the same life it is idempotent,
    /// returning true while Pending or Accepted. A new request replaces an old one only after the
    /// old was Accepted and the life has advanced. Without any request it starts only from
    /// Unavailable, so Rejected, Expired and Uncertain stay final.
    /// </summary>
    public bool TryBeginReadiness()
    {
        if (!ObserveReadiness(out long now, out StrictCombatBinding binding, out StrictCombatSnapshot state) ||
            state.LifeStage != StrictCombatLifeStage.Alive || state.Revision == 0 ||
            !state.OwnsPistol || !state.Equipped || !HasReadinessNativeOwner(in state)) return false;
        if (_readinessRequest.IsValid)
        {
            if (state.LifeGeneration == _readinessRequest.LifeGeneration)
                return _readinessStatus == StrictCombatReadinessClientStatus.Pending ||
                    _readinessStatus == StrictCombatReadinessClientStatus.Accepted;
            if (_readinessStatus != StrictCombatReadinessClientStatus.Accepted ||
                state.LifeGeneration < _readinessRequest.LifeGeneration) return false;
        }
        else if (_readinessStatus != StrictCombatReadinessClientStatus.Unavailable) return false;
        // Each request gets a fresh Guid, so responses to an earlier request can never match this
        // one.
        _readinessRequest = new StrictCombatReadinessRequest(binding, Guid.NewGuid(), state.LifeGeneration, state.Revision);
        _readinessResponse = default;
        _hasReadinessResponse = false;
        _readinessStarted = now;
        _readinessObserved = now;
        _readinessLastSend = 0;
        _readinessSends = 0;
        _readinessStatus = StrictCombatReadinessClientStatus.Pending;
        return true;
    }
    /// <summary>
    /// The response must answer the current request and the state must still be in that request's
    /// life. An exact repeat of the stored response returns true. A different second response makes
    /// the status Uncertain. Only a Pending request takes a first response, and a default Result
    /// means Accepted.
    /// </summary>
    public bool TryReceiveReadiness(Datagram message)
    {
        if (message == null || !ReferenceEquals(message.Peer, _peer) ||
            !ObserveReadiness(out _, out _, out StrictCombatSnapshot state) ||
            !StrictCombatReadinessProtocol.TryReadResponse(message.Payload.Span,
                out StrictCombatReadinessResponse response) ||
            !_readinessRequest.IsValid || !response.Request.SameRequest(in _readinessRequest) ||
            state.LifeGeneration != _readinessRequest.LifeGeneration) return false;
        if (_hasReadinessResponse)
        {
            if (_readinessResponse.SameResponse(in response)) return true;
            _readinessStatus = StrictCombatReadinessClientStatus.Uncertain;
            return false;
        }
        if (_readinessStatus != StrictCombatReadinessClientStatus.Pending) return false;
        _readinessResponse = response;
        _hasReadinessResponse = true;
        _readinessStatus = response.Result == default
            ? StrictCombatReadinessClientStatus.Accepted
            : StrictCombatReadinessClientStatus.Rejected;
        return true;
    }
    /// <summary>
    /// Returns true with fresh values when readiness can be judged. With an active request, a clock
    /// that went backwards, a different binding or an older life generation releases it. While
    /// Pending, 8000 ms without a response expires it: started at 10 000 and now 18 000 gives 8000,
    /// so the status becomes Expired. A life change or loss of native ownership makes it Uncertain.
    /// </summary>
    private bool ObserveReadiness(out long now, out StrictCombatBinding binding, out StrictCombatSnapshot state)
    {
        now = 0;
        binding = default;
        state = default;
        if (!_requiresReadiness || Environment.CurrentManagedThreadId != _ownerThreadId) return false;
        if (!IsCurrent(out now) || !TryRead(out binding, out state)) return false;
        if (!_readinessRequest.IsValid) return true;
        if (now < _readinessObserved || !binding.SameBinding(_readinessRequest.Binding) ||
            state.LifeGeneration < _readinessRequest.LifeGeneration)
        {
            ReleaseReadiness();
            return false;
        }
        _readinessObserved = now;
        if (_readinessStatus == StrictCombatReadinessClientStatus.Pending)
        {
            if (now - _readinessStarted >= 8000)
            {
                _readinessStatus = StrictCombatReadinessClientStatus.Expired;
                return false;
            }
            if (state.LifeGeneration != _readinessRequest.LifeGeneration || !HasReadinessNativeOwner(in state))
            {
                _readinessStatus = StrictCombatReadinessClientStatus.Uncertain;
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Native ownership for readiness means the life barrier is live, owned by this client, tied to
    /// the current local player and the same nonzero life generation, and still owns native health.
    /// </summary>
    private bool HasReadinessNativeOwner(in StrictCombatSnapshot state)
    {
        StrictCombatLifeBarrier? barrier = _nativeLifeBarrier;
        return state.LifeGeneration != 0 && barrier != null && !barrier.IsRetired &&
            ReferenceEquals(barrier.Owner, this) && ReferenceEquals(barrier.Player, _localPlayer) &&
            barrier.LifeGeneration == state.LifeGeneration && IsCurrentNativeHealthOwner(barrier);
    }
    /// <summary>
    /// Only Pending or Accepted become Uncertain; terminal statuses are left as they are.
    /// </summary>
    private void ReleaseReadiness()
    {
        if (_requiresReadiness && (_readinessStatus == StrictCombatReadinessClientStatus.Pending ||
            _readinessStatus == StrictCombatReadinessClientStatus.Accepted))
            _readinessStatus = StrictCombatReadinessClientStatus.Uncertain;
    }
    /// <summary>
    /// Readiness applies only on a client-side peer with no server session that is fully enrolled,
    /// and the enrollment must belong to this peer.
    /// </summary>
    private static bool ReadinessNegotiated(ControlPeer peer)
    {
        return peer != null && peer.ServerSession == null &&
            ClientEnrollment.TryRead(peer, out EnrollmentSnapshot enrollment) == EnrollmentReadStatus.Success &&
            ReferenceEquals(enrollment.Peer, peer) && enrollment.State == EnrollmentState.Enrolled &&
            ReadinessNegotiated(enrollment);
    }
    private static bool ReadinessNegotiated(EnrollmentSnapshot enrollment)
    {
        // All three capability bits 4, 8 and 8192 must be both required and offered.
        return HasCapabilities(enrollment, 4UL | 8UL | 8192UL);
    }
    /// <summary>
    /// Returns false only when the datagram is not a parsable impact audio message from this peer
    /// on a current client. After parsing, ReceiveImpactAudio always returns true, so an ignored
    /// sound still counts as consumed.
    /// </summary>
    public bool TryReceiveImpactAudio(Datagram message)
    {
        if (message == null || !ReferenceEquals(message.Peer, _peer) || !IsCurrent(out _) ||
            !StrictCombatImpactAudioProtocol.TryRead(message.Payload.Span, out StrictCombatImpactAudio audio))
            return false;
        return ReceiveImpactAudio(in audio, null);
    }
    public bool TryReceiveImpactPresentation(Datagram message)
    {
        if (message == null || !ReferenceEquals(message.Peer, _peer) || !IsCurrent(out _) ||
            !StrictCombatImpactPresentationProtocol.TryRead(message.Payload.Span,
                out StrictCombatImpactPresentation presentation)) return false;
        // Presentation messages without the negotiated presentation capability are consumed and
        // dropped.
        if (!HasImpactPresentationCapability()) return true;
        StrictCombatImpactAudio audio = presentation.Audio;
        return ReceiveImpactAudio(in audio, presentation);
    }
    /// <summary>
    /// Checks run in order: capability and receiver match, sequence reset on binding change, replay
    /// filter, busy flags, then the per-frame cap. The sequence is recorded before the busy and cap
    /// checks, so a sound dropped there is never played later. Example: sequences 5, 5, 4 in one
    /// binding play at most the first.
    /// </summary>
    private bool ReceiveImpactAudio(in StrictCombatImpactAudio audio, StrictCombatImpactPresentation? presentation)
    {
        if (!HasImpactAudioCapability() || !TryRead(out StrictCombatBinding binding, out StrictCombatSnapshot state) ||
            !MatchesImpactAudio(in audio, in binding, in state)) return true;
        if (_impactAudioEpoch != binding.Epoch || _impactAudioGeneration != binding.Generation)
        {
            _impactAudioEpoch = binding.Epoch;
            _impactAudioGeneration = binding.Generation;
            _lastImpactAudioSequence = 0;
        }
        if (audio.Sequence <= _lastImpactAudioSequence) return true;
        _lastImpactAudioSequence = audio.Sequence;
        // Skipped while any other native operation of this client is running, so audio and
        // particle code never runs inside one.
        if (_presentingWeapon || _projectingHealth || _placingRespawn || _projectingArmour ||
            _projectingLife || _projectingAmmunition || _updatingEquipment || _readingWeaponInput) return true;
        try
        {
            int frame = Time.frameCount;
            if (!_hasImpactAudioFrame || _impactAudioFrame != frame)
            {
                _hasImpactAudioFrame = true;
                _impactAudioFrame = frame;
                _impactSoundsThisFrame = 0;
            }
            // Caps impact sounds at two per Unity frame; a third in the same frame is consumed
            // silently.
            if (_impactSoundsThisFrame >= 2) return true;
            _impactSoundsThisFrame++;
            // _presentingWeapon marks the presentation window. ImpactAudioCurrent requires it, and
            // the other entry points see Busy while it is set.
            _presentingWeapon = true;
            try
            {
                // An audio failure is swallowed so that particle presentation is still attempted.
                try { PlayImpactAudio(in audio, frame); }
                catch (Exception) { }
                if (presentation.HasValue)
                {
                    StrictCombatImpactPresentation value = presentation.Value;
                    StrictCombatImpactParticles.TryPresent(this, in value, frame);
                }
            }
            finally { _presentingWeapon = false; }
        }
        catch (Exception) { }
        return true;
    }
    private void PlayImpactAudio(in StrictCombatImpactAudio audio, int frame)
    {
        // Only these three sound kinds map to an event; any other value plays nothing.
        string? path = audio.Sound switch
        {
            BallisticImpactSound.HardSurface => "event:/SotF Events/Combat/Bullets/bullet_impact_generic",
            BallisticImpactSound.Flesh => "event:/SotF Events/Combat/Bullets/bullet_impact_body",
            BallisticImpactSound.Wood => "event:/SotF Events/Combat/Bullets/bullet_dirt_impact",
            _ => null
        };
        if (path == null || !ImpactAudioCurrent(in audio, frame) ||
            !FMOD_StudioSystem.TryGetInstance(out FMOD_StudioSystem studio, false) ||
            studio == null || !studio.isInitialized) return;
        FMOD.Studio.System system = studio.System;
        if (!system.isValid()) return;
        FMOD.Studio.EventDescription description = studio.GetEventDescription(path, false);
        // Only one-shot event descriptions are played.
        if (!description.isValid() || description.isOneshot(out bool oneshot) != FMOD.RESULT.OK || !oneshot) return;
        // After the description lookup, checks again that the audio is still current and that the
        // studio instance, its pointer and the system handle are the same ones used before.
        if (!ImpactAudioCurrent(in audio, frame) ||
            !FMOD_StudioSystem.TryGetInstance(out FMOD_StudioSystem current, false) ||
            current == null || current.Pointer != studio.Pointer || !current.isInitialized ||
            current.System.handle != system.handle || !system.isValid()) return;
        FMODCommon.PlayOneshot(path, new Vector3(audio.Position.X, audio.Position.Y, audio.Position.Z),
            default(FMODCommon.NetworkRole), Array.Empty<Il2CppSystem.Object>());
    }
    /// <summary>
    /// True only inside ReceiveImpactAudio's presentation window, on the frame it started, for
    /// audio addressed to the current receiver while this client still owns native health.
    /// </summary>
    private bool ImpactAudioCurrent(in StrictCombatImpactAudio audio, int frame)
    {
        return _presentingWeapon && Time.frameCount == frame && HasImpactAudioCapability() &&
            TryRead(out StrictCombatBinding binding, out StrictCombatSnapshot state) &&
            MatchesImpactAudio(in audio, in binding, in state) &&
            _nativeLifeBarrier != null && IsCurrentNativeHealthOwner(_nativeLifeBarrier);
    }
    private bool HasImpactAudioCapability() => HasImpactCapability(64UL);
    private bool HasImpactPresentationCapability() => HasImpactCapability(128UL);
    /// <summary>
    /// A capability counts only if the bit is both required and offered in this peer's current
    /// enrollment: 64 for impact audio, 128 for impact presentation.
    /// </summary>
    private bool HasImpactCapability(ulong capability)
    {
        return ClientEnrollment.TryRead(_peer, out EnrollmentSnapshot enrollment) == EnrollmentReadStatus.Success &&
            ReferenceEquals(enrollment.Peer, _peer) && enrollment.State == EnrollmentState.Enrolled &&
            (enrollment.RequiredCapabilities & capability) != 0UL &&
            (enrollment.OfferedCapabilities & capability) != 0UL;
    }
    /// <summary>
    /// Lets StrictCombatImpactParticles confirm during presentation that the audio and frame are
    /// still current.
    /// </summary>
    internal bool IsCurrentImpactPresentation(in StrictCombatImpactAudio audio, int frame)
    {
        return HasImpactPresentationCapability() && ImpactAudioCurrent(in audio, frame);
    }
    /// <summary>
    /// Same owner checks as ImpactAudioCurrent without the frame and window checks, and with both
    /// impact capabilities required.
    /// </summary>
    internal bool IsCurrentImpactParticleOwner(in StrictCombatImpactAudio audio)
    {
        return HasImpactAudioCapability() && HasImpactPresentationCapability() &&
            TryRead(out StrictCombatBinding binding, out StrictCombatSnapshot state) &&
            MatchesImpactAudio(in audio, in binding, in state) &&
            _nativeLifeBarrier != null && IsCurrentNativeHealthOwner(_nativeLifeBarrier);
    }
    /// <summary>
    /// The listener position is given only while this client owns native health for the local
    /// player.
    /// </summary>
    internal bool TryReadImpactListenerPosition(out Vector3 position)
    {
        position = default;
        return _localPlayer != null && _nativeLifeBarrier != null &&
            IsCurrentNativeHealthOwner(_nativeLifeBarrier) &&
            _localPlayer.TryReadPresentationPosition(out position);
    }
    /// <summary>
    /// Audio is for this receiver only if epoch, binding generation, actor network id and life
    /// generation all match the current binding and snapshot.
    /// </summary>
    private static bool MatchesImpactAudio(in StrictCombatImpactAudio audio, in StrictCombatBinding binding,
        in StrictCombatSnapshot state)
    {
        return audio.ReceiverEpoch == binding.Epoch && audio.ReceiverGeneration == binding.Generation &&
            audio.ReceiverActorNetworkId == binding.ActorNetworkId &&
            audio.ReceiverLifeGeneration == state.LifeGeneration;
    }
    /// <summary>
    /// Succeeds only when armour was accepted for exactly the current binding, revision and life. A
    /// newer snapshot without its own accepted armour makes armour unavailable until a matching
    /// receipt arrives.
    /// </summary>
    public bool TryReadOwnedArmour(out StrictCombatBinding binding, out StrictCombatSnapshot state,
        out StrictCombatOwnedArmourState? armour)
    {
        armour = null;
        if (!TryRead(out binding, out state) || !_requiresArmourReceipts || _acceptedArmour is not { } accepted ||
            !binding.SameBinding(in _acceptedArmourBinding) ||
            state.Revision != _acceptedArmourStateRevision ||
            state.LifeGeneration != _acceptedArmourLife) return false;
        armour = accepted;
        return true;
    }
    /// <summary>
    /// Parses one armour page for the pending request; it must carry this epoch, the pending
    /// sequence and action, and the request's life. A conflicting page retires the whole client.
    /// receipt is filled only when the assembly completes.
    /// </summary>
    private bool TryReceiveArmourPage(ReadOnlySpan<byte> payload, out StrictCombatReceipt receipt,
        out StrictCombatOwnedArmourState? armour, out bool ready)
    {
        receipt = default;
        armour = null;
        ready = false;
        if (!_state.HasBinding || !_state.HasPendingRequest ||
            !StrictCombatArmourProtocol.TryReadReceiptPage(payload, out StrictCombatArmourReceiptPage page)) return false;
        StrictCombatIntent intent = _state.PendingIntent;
        StrictCombatReceipt candidate = page.Receipt;
        if (candidate.Epoch != _state.Binding.Epoch || candidate.Sequence != intent.Sequence ||
            candidate.Action != intent.Action ||
            candidate.RequestLifeGeneration != intent.LifeGeneration) return false;
        ArmourReceiptAssembly assembly = candidate.Result == StrictCombatResult.ShotPending
            ? _pendingArmourReceipt : _finalArmourReceipt;
        if (!assembly.TryAdd(page, out armour, out ready)) { Retire(); return false; }
        if (ready) receipt = candidate;
        return true;
    }
    /// <summary>
    /// Returns false for missing armour or armour that breaks monotonic rules, and TryReceive then
    /// retires the client. Receipts older than the current snapshot, first armour and armour from
    /// another life pass. At the same revision contents must be identical. A newer revision may
    /// only wear pieces down: same count, golden flag, multipliers and piece identities, no
    /// repaired breaks, no points gained. Example: 40 points becoming 35 passes, 40 becoming 45
    /// fails.
    /// </summary>
    private bool CanAcceptOwnedArmour(in StrictCombatReceipt receipt, StrictCombatOwnedArmourState? armour)
    {
        if (armour == null) return false;
        StrictCombatSnapshot snapshot = receipt.State;
        if (_state.HasSnapshot && snapshot.Revision < _state.Snapshot.Revision) return true;
        StrictCombatOwnedArmourState? accepted = _acceptedArmour;
        if (accepted == null || _acceptedArmourLife != snapshot.LifeGeneration) return true;
        if (snapshot.Revision == _acceptedArmourStateRevision) return accepted.SameContents(armour);
        if (snapshot.Revision < _acceptedArmourStateRevision) return true;
        // An unprovisioned accepted state sets no limit, so any armour may follow it.
        if (!accepted.IsProvisioned) return true;
        if (!armour.IsProvisioned || armour.Revision < accepted.Revision) return false;
        if (armour.Revision == accepted.Revision) return accepted.SameContents(armour);
        if (armour.Count != accepted.Count || armour.Golden != accepted.Golden ||
            !SameArmourFloat(armour.GeneralMultiplier, accepted.GeneralMultiplier) ||
            !SameArmourFloat(armour.DemonicMultiplier, accepted.DemonicMultiplier)) return false;
        for (int i = 0; i < accepted.Count; i++)
        {
            if (!accepted.TryGetPiece(i, out StrictCombatArmourResource before) ||
                !armour.TryGetPiece(i, out StrictCombatArmourResource after) ||
                after.Slot != before.Slot || after.ResourceId != before.ResourceId ||
                after.ItemId != before.ItemId || before.IsBroken && !after.IsBroken ||
                after.RemainingPoints > before.RemainingPoints) return false;
        }
        return true;
    }
    /// <summary>
    /// Stored only if the receipt's revision and life are what the state holds after
    /// TryAcceptReceipt. Armour of a superseded snapshot is dropped.
    /// </summary>
    private void AcceptOwnedArmour(in StrictCombatReceipt receipt, StrictCombatOwnedArmourState? armour)
    {
        if (!_state.HasSnapshot || _state.Snapshot.Revision != receipt.State.Revision ||
            _state.Snapshot.LifeGeneration != receipt.State.LifeGeneration) return;
        _acceptedArmour = armour;
        _acceptedArmourBinding = _state.Binding;
        _acceptedArmourStateRevision = receipt.State.Revision;
        _acceptedArmourLife = receipt.State.LifeGeneration;
    }
    private void ResetArmourFragments()
    {
        _pendingArmourReceipt.Clear();
        _finalArmourReceipt.Clear();
    }
    /// <summary>
    /// Clears accepted armour and both page assemblies; ReleaseLocalPlayer calls this whenever the
    /// client lets go of the local player.
    /// </summary>
    private void ResetOwnedArmour()
    {
        ResetArmourFragments();
        _acceptedArmour = null;
        _acceptedArmourBinding = default;
        _acceptedArmourStateRevision = 0;
        _acceptedArmourLife = 0;
    }
    /// <summary>
    /// Bitwise float equality: NaN equals an identical NaN, and 0 differs from -0.
    /// </summary>
    private static bool SameArmourFloat(float first, float second)
    {
        return BitConverter.SingleToInt32Bits(first) == BitConverter.SingleToInt32Bits(second);
    }
    /// <summary>
    /// Starts an armour read, which costs one read from the frame budget. An existing binding for
    /// another binding or life is kept (with LifeChanged) while a respawn retains armour, and is
    /// released otherwise. A retired binding is reported as such. Then the inputs are read and a
    /// binding is created or the existing one validated. An unexpected exception retires the held
    /// binding. _readingArmour, set by BeginArmourRead, is cleared in finally.
    /// </summary>
    public bool TryBindLocalArmour(out StrictCombatLocalArmourBinding? binding,
        out StrictCombatArmourBindingStatus status)
    {
        binding = null;
        if (!BeginArmourRead(out StrictCombatArmourReadStatus readStatus))
        {
            status = ArmourBindingStatus(readStatus);
            return false;
        }
        try
        {
            if (!TryRead(out StrictCombatBinding current, out StrictCombatSnapshot state))
            {
                status = StrictCombatArmourBindingStatus.StateUnavailable;
                return false;
            }
            if (_localArmourBinding != null &&
                (!current.SameBinding(_localArmourBinding.Binding) ||
                state.LifeGeneration != _localArmourBinding.LifeGeneration))
            {
                if (RetainsArmourAcrossRespawn(_localArmourBinding, in current, in state))
                {
                    status = StrictCombatArmourBindingStatus.LifeChanged;
                    return false;
                }
                ReleaseLocalArmourBinding();
            }
            if (_localArmourBinding != null && _localArmourBinding.IsRetired)
            {
                status = StrictCombatArmourBindingStatus.Retired;
                return false;
            }
            if (!TryReadArmourBindingInputs(out StrictCombatOwnedArmourState? owned,
                out StrictCombatArmourSnapshot? native, out status)) return false;
            if (_localArmourBinding == null)
            {
                if (!StrictCombatLocalArmourBinding.TryCreate(this, owned!, native!,
                    out StrictCombatLocalArmourBinding? created, out status)) return false;
                // Inputs are checked again after creation, and a binding whose inputs changed
                // meanwhile is retired and never stored.
                if (!HasCurrentArmourBindingInputs(owned!, native!, out status))
                {
                    created!.Retire();
                    return false;
                }
                _localArmourBinding = created;
            }
            else if (!ValidateLocalArmourBinding(_localArmourBinding, owned!, native!, out status)) return false;
            binding = _localArmourBinding;
            status = StrictCombatArmourBindingStatus.Success;
            return true;
        }
        catch (Exception)
        {
            _localArmourBinding?.Retire();
            status = StrictCombatArmourBindingStatus.Failed;
            return false;
        }
        finally { _readingArmour = false; }
    }
    /// <summary>
    /// Only the binding this client holds can be current. A binding/life change retires it unless a
    /// respawn is retaining armour, and either way reports LifeChanged.
    /// </summary>
    public bool IsCurrentLocalArmourBinding(StrictCombatLocalArmourBinding? binding,
        out StrictCombatArmourBindingStatus status)
    {
        if (!BeginArmourRead(out StrictCombatArmourReadStatus readStatus))
        {
            status = ArmourBindingStatus(readStatus);
            return false;
        }
        try
        {
            status = StrictCombatArmourBindingStatus.Unavailable;
            if (binding == null || !ReferenceEquals(binding.Owner, this) ||
                !ReferenceEquals(binding, _localArmourBinding)) return false;
            status = StrictCombatArmourBindingStatus.Retired;
            if (binding.IsRetired) return false;
            if (!TryRead(out StrictCombatBinding current, out StrictCombatSnapshot state))
            {
                status = StrictCombatArmourBindingStatus.StateUnavailable;
                return false;
            }
            if (!current.SameBinding(binding.Binding) || state.LifeGeneration != binding.LifeGeneration)
            {
                if (!RetainsArmourAcrossRespawn(binding, in current, in state)) binding.Retire();
                status = StrictCombatArmourBindingStatus.LifeChanged;
                return false;
            }
            return TryReadArmourBindingInputs(out StrictCombatOwnedArmourState? owned,
                out StrictCombatArmourSnapshot? native, out status) &&
                ValidateLocalArmourBinding(binding, owned!, native!, out status);
        }
        catch (Exception)
        {
            if (ReferenceEquals(binding, _localArmourBinding)) binding?.Retire();
            status = StrictCombatArmourBindingStatus.Failed;
            return false;
        }
        finally { _readingArmour = false; }
    }
    /// <summary>
    /// Status follows the furthest check reached: StateUnavailable, Unprovisioned, the native read
    /// status, then StaleObservation. A failed native read retires the held binding unless the
    /// failure is a stale snapshot or unavailable state, which leaves it for a later retry. Success
    /// needs the native snapshot taken for the same binding, revision and life as the owned armour.
    /// </summary>
    private bool TryReadArmourBindingInputs(out StrictCombatOwnedArmourState? owned,
        out StrictCombatArmourSnapshot? native, out StrictCombatArmourBindingStatus status)
    {
        native = null;
        status = StrictCombatArmourBindingStatus.StateUnavailable;
        if (!TryReadOwnedArmour(out StrictCombatBinding binding, out StrictCombatSnapshot state, out owned))
            return false;
        status = StrictCombatArmourBindingStatus.Unprovisioned;
        if (!owned!.IsProvisioned) return false;
        if (!TryReadArmourSnapshot(out native, out StrictCombatArmourReadStatus readStatus))
        {
            status = ArmourBindingStatus(readStatus);
            if (readStatus != StrictCombatArmourReadStatus.StaleSnapshot &&
                readStatus != StrictCombatArmourReadStatus.StateUnavailable)
                _localArmourBinding?.Retire();
            return false;
        }
        status = StrictCombatArmourBindingStatus.StaleObservation;
        return binding.SameBinding(native!.Binding) &&
            state.Revision == native.ServerState.Revision &&
            state.LifeGeneration == native.ServerState.LifeGeneration;
    }
    /// <summary>
    /// A mismatch between binding and inputs retires the binding. When inputs are not current, only
    /// native unavailability, retirement or failure retire it, while a stale observation leaves it
    /// for retry.
    /// </summary>
    private bool ValidateLocalArmourBinding(StrictCombatLocalArmourBinding binding,
        StrictCombatOwnedArmourState owned, StrictCombatArmourSnapshot native,
        out StrictCombatArmourBindingStatus status)
    {
        if (!binding.Matches(owned, native, out status))
        {
            binding.Retire();
            return false;
        }
        if (HasCurrentArmourBindingInputs(owned, native, out status)) return true;
        if (status == StrictCombatArmourBindingStatus.NativeStateUnavailable ||
            status == StrictCombatArmourBindingStatus.Retired ||
            status == StrictCombatArmourBindingStatus.Failed) binding.Retire();
        return false;
    }
    /// <summary>
    /// owned must be the very object accepted now, compared by reference, so any newly accepted
    /// armour state makes older inputs stale.
    /// </summary>
    private bool HasCurrentArmourBindingInputs(StrictCombatOwnedArmourState owned,
        StrictCombatArmourSnapshot native, out StrictCombatArmourBindingStatus status)
    {
        status = StrictCombatArmourBindingStatus.StaleObservation;
        if (!HasCurrentArmourOwner(native, out StrictCombatArmourReadStatus readStatus))
        {
            status = ArmourBindingStatus(readStatus);
            return false;
        }
        if (!TryReadOwnedArmour(out StrictCombatBinding binding, out StrictCombatSnapshot state,
            out StrictCombatOwnedArmourState? current) || !ReferenceEquals(owned, current) ||
            !binding.SameBinding(native.Binding) ||
            state.Revision != native.ServerState.Revision ||
            state.LifeGeneration != native.ServerState.LifeGeneration) return false;
        status = StrictCombatArmourBindingStatus.Success;
        return true;
    }
    private void ReleaseLocalArmourBinding()
    {
        _localArmourBinding?.Retire();
        _localArmourBinding = null;
    }
    /// <summary>
    /// Read statuses with no binding counterpart map to NativeStateUnavailable.
    /// </summary>
    private static StrictCombatArmourBindingStatus ArmourBindingStatus(StrictCombatArmourReadStatus status)
    {
        return status switch
        {
            StrictCombatArmourReadStatus.Success => StrictCombatArmourBindingStatus.Success,
            StrictCombatArmourReadStatus.WrongThread => StrictCombatArmourBindingStatus.WrongThread,
            StrictCombatArmourReadStatus.Retired => StrictCombatArmourBindingStatus.Retired,
            StrictCombatArmourReadStatus.StateUnavailable => StrictCombatArmourBindingStatus.StateUnavailable,
            StrictCombatArmourReadStatus.StaleSnapshot => StrictCombatArmourBindingStatus.StaleObservation,
            StrictCombatArmourReadStatus.LimitReached => StrictCombatArmourBindingStatus.LimitReached,
            StrictCombatArmourReadStatus.Failed => StrictCombatArmourBindingStatus.Failed,
            StrictCombatArmourReadStatus.Unavailable => StrictCombatArmourBindingStatus.Unavailable,
            _ => StrictCombatArmourBindingStatus.NativeStateUnavailable
        };
    }
    public static StrictCombatArmourStatus PrepareNativeArmourBarrierForNextStart()
    { return StrictCombatArmourHooks.PrepareForNextStart(); }
    /// <summary>
    /// Needs a live life barrier owned by this client for the current local player. While
    /// _acquiringArmour is set, StrictCombatArmourHooks can confirm the context through
    /// IsCurrentArmourBarrierContext. If the hooks return a different barrier, the old one is
    /// retired before it is replaced; an exception retires the held barrier.
    /// </summary>
    public bool TryAcquireNativeArmourBarrier(StrictCombatLocalArmourBinding capture,
        out StrictCombatArmourStatus status)
    {
        status = StrictCombatArmourStatus.WrongThread;
        if (Environment.CurrentManagedThreadId != _ownerThreadId) return false;
        status = StrictCombatArmourStatus.Busy;
        if (_acquiringArmour || _readingArmour || _projectingHealth || _projectingLife ||
            _placingRespawn || _presentingWeapon || _projectingArmour || _projectingAmmunition ||
            _updatingEquipment) return false;
        _acquiringArmour = true;
        try
        {
            StrictCombatLifeBarrier? life = _nativeLifeBarrier;
            status = StrictCombatArmourStatus.LifeBarrierRequired;
            if (life == null || life.IsRetired || !ReferenceEquals(life.Owner, this) ||
                !ReferenceEquals(life.Player, _localPlayer)) return false;
            if (!StrictCombatArmourHooks.TryAcquire(this, capture, life,
                out StrictCombatArmourBarrier? barrier, out status)) return false;
            if (!ReferenceEquals(barrier, _nativeArmourBarrier))
            {
                _nativeArmourBarrier?.Retire();
                _nativeArmourBarrier = barrier;
            }
            return true;
        }
        catch (Exception)
        {
            _nativeArmourBarrier?.Retire();
            status = StrictCombatArmourStatus.Failed;
            return false;
        }
        finally { _acquiringArmour = false; }
    }
    /// <summary>
    /// The capture must be the held binding taken while Alive, and the current state may be Alive,
    /// Downed or Dead within the same life and binding. The final IsCurrentLocalArmourBinding call
    /// starts an armour read, so it consumes one read from the frame budget.
    /// </summary>
    internal bool IsCurrentArmourBarrierContext(StrictCombatLocalArmourBinding capture,
        StrictCombatLifeBarrier life)
    {
        if (!_acquiringArmour || capture == null || life == null || life.IsRetired ||
            !ReferenceEquals(capture, _localArmourBinding) || capture.IsRetired ||
            !ReferenceEquals(life, _nativeLifeBarrier) || !ReferenceEquals(life.Owner, this) ||
            !ReferenceEquals(life.Player, _localPlayer) ||
            !ReferenceEquals(life.Player, capture.Original.Player.Player) ||
            capture.Original.ServerState.LifeStage != StrictCombatLifeStage.Alive ||
            !TryRead(out StrictCombatBinding binding, out StrictCombatSnapshot state)) return false;
        if (state.LifeStage is not (StrictCombatLifeStage.Alive or StrictCombatLifeStage.Downed
            or StrictCombatLifeStage.Dead)) return false;
        if (state.LifeGeneration != capture.LifeGeneration || state.LifeGeneration != life.LifeGeneration ||
            !binding.SameBinding(capture.Binding) || !IsCurrentNativeHealthOwner(life)) return false;
        return IsCurrentLocalArmourBinding(capture, out _);
    }
    private void ReleaseNativeArmourBarrier()
    {
        _nativeArmourBarrier?.Retire();
        _nativeArmourBarrier = null;
    }
    /// <summary>
    /// Pushes server armour into native armour in three passes. Going from the last piece to the
    /// first, pieces broken on the server but not yet broken natively are broken, and the barrier's
    /// projected cursor is written to the native next slot index after each break. Remaining points
    /// are then written into retained slot data where they differ, the native cursor is forced to
    /// the projected one, and every piece is verified. Failing before any write gives
    /// NativeStateUnavailable; failing after retires the barrier and gives MutationUncertain.
    /// </summary>
    public StrictCombatArmourProjectionStatus ProjectLocalArmour()
    {
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
            return StrictCombatArmourProjectionStatus.WrongThread;
        if (_projectingArmour || _acquiringArmour || _readingArmour || _projectingLife ||
            _projectingHealth || _placingRespawn || _presentingWeapon || _readingWeaponInput ||
            _projectingAmmunition || _updatingEquipment)
            return StrictCombatArmourProjectionStatus.Busy;
        if (!BeginArmourRead(out StrictCombatArmourReadStatus readStatus))
            return readStatus == StrictCombatArmourReadStatus.LimitReached
                ? StrictCombatArmourProjectionStatus.LimitReached
                : StrictCombatArmourProjectionStatus.Unavailable;
        _projectingArmour = true;
        bool mutated = false;
        // Held locally so failure paths retire the barrier this call worked on even if the field
        // changes.
        StrictCombatArmourBarrier? barrier = _nativeArmourBarrier;
        try
        {
            if (barrier == null || barrier.IsRetired || !ReferenceEquals(barrier.Capture, _localArmourBinding) ||
                !ReferenceEquals(barrier.Life, _nativeLifeBarrier))
                return StrictCombatArmourProjectionStatus.BarrierRequired;
            if (!TryReadArmourBindingInputs(out StrictCombatOwnedArmourState? ownedState,
                out StrictCombatArmourSnapshot? native, out StrictCombatArmourBindingStatus bindingStatus))
                return StrictCombatArmourProjectionStatus.StateUnavailable;
            StrictCombatOwnedArmourState owned = ownedState!;
            if (native!.ServerState.LifeGeneration != barrier.Capture.LifeGeneration ||
                native.ServerState.LifeGeneration != barrier.Life.LifeGeneration)
                return StrictCombatArmourProjectionStatus.LifeChanged;
            if (!ValidateLocalArmourBinding(barrier.Capture, owned, native, out bindingStatus) ||
                !IsCurrentArmourProjection(barrier, owned, native))
                return StrictCombatArmourProjectionStatus.NativeStateUnavailable;
            StrictCombatArmourSnapshot accepted = native;
            StrictCombatLocalArmourBinding capture = barrier.Capture;
            // The whole pass's read cost is reserved before any native write, so the budget cannot
            // run out halfway through a mutation.
            if (!ReserveArmourProjectionReads(owned, capture))
                return StrictCombatArmourProjectionStatus.LimitReached;
            for (int i = owned.Count - 1; i >= 0; i--)
            {
                if (!owned.TryGetPiece(i, out StrictCombatArmourResource piece))
                    return ArmourProjectionFailure(barrier, mutated);
                // Intact pieces, and breaks the capture already recorded as completed, need no
                // native break.
                if (!piece.IsBroken || capture.HasCompletedBreak(i)) continue;
                if (!TryRefreshArmourProjection(barrier, owned, accepted, out native) ||
                    !capture.Original.TryGetSlot(piece.Slot, out StrictCombatArmourSlotSnapshot slot))
                    return ArmourProjectionFailure(barrier, mutated);
                // Marked as mutated before TryBreak, so a failure or exception inside it reports
                // MutationUncertain.
                mutated = true;
                if (!StrictCombatArmourHooks.TryBreak(barrier, i))
                    return ArmourProjectionFailure(barrier, true);
                if (!TryReadArmourSnapshot(out native, out _) ||
                    !IsCurrentArmourProjection(barrier, owned, accepted) ||
                    !HasCurrentArmourBindingInputs(owned, native!, out bindingStatus) ||
                    !capture.TryCompleteBreak(owned, native!, i, out bindingStatus) ||
                    !IsCurrentArmourProjection(barrier, owned, accepted))
                    return ArmourProjectionFailure(barrier, true);
                // The cursor advances to the broken slot's order index and is mirrored into the
                // native field; the refresh below checks the native system reports the same value.
                barrier.CompleteBreakCursor(slot.OrderIndex);
                barrier.System._nextAvailableArmourSlotIndex = barrier.ProjectedCursor;
                if (!TryRefreshArmourProjection(barrier, owned, accepted, out native) ||
                    native!.NextAvailableOrderIndex != barrier.ProjectedCursor)
                    return ArmourProjectionFailure(barrier, true);
            }
            for (int i = 0; i < owned.Count; i++)
            {
                if (!owned.TryGetPiece(i, out StrictCombatArmourResource piece) ||
                    !TryRefreshArmourProjection(barrier, owned, accepted, out native) ||
                    !native!.TryGetSlot(piece.Slot, out StrictCombatArmourSlotSnapshot slot))
                    return ArmourProjectionFailure(barrier, mutated);
                // Slots whose native points already match the server bit for bit are left
                // untouched.
                if (StrictCombatOwnedArmourState.SameFloat(slot.RemainingPoints, piece.RemainingPoints)) continue;
                global::Sons.Wearable.Armour.PlayerArmourSystem.ArmourSlotData data =
                    capture.Original.Native.GetRetainedSlotData(piece.Slot);
                if (data is null || !IsCurrentArmourProjection(barrier, owned, accepted))
                    return ArmourProjectionFailure(barrier, mutated);
                mutated = true;
                data.RemainingArmourpoints = piece.RemainingPoints;
                if (!IsCurrentArmourProjection(barrier, owned, accepted))
                    return ArmourProjectionFailure(barrier, true);
            }
            if (!TryRefreshArmourProjection(barrier, owned, accepted, out native))
                return ArmourProjectionFailure(barrier, mutated);
            // Breaks or native activity may leave the native cursor elsewhere; it is forced back
            // to the barrier's projected value.
            if (native!.NextAvailableOrderIndex != barrier.ProjectedCursor)
            {
                mutated = true;
                barrier.System._nextAvailableArmourSlotIndex = barrier.ProjectedCursor;
                if (!IsCurrentArmourProjection(barrier, owned, accepted))
                    return ArmourProjectionFailure(barrier, true);
            }
            if (!TryRefreshArmourProjection(barrier, owned, accepted, out native) ||
                native!.NextAvailableOrderIndex != barrier.ProjectedCursor)
                return ArmourProjectionFailure(barrier, mutated);
            // Final check: every piece has server points natively, and every broken piece has a
            // completed break.
            for (int i = 0; i < owned.Count; i++)
            {
                if (!owned.TryGetPiece(i, out StrictCombatArmourResource piece) ||
                    !native.TryGetSlot(piece.Slot, out StrictCombatArmourSlotSnapshot slot) ||
                    !StrictCombatOwnedArmourState.SameFloat(slot.RemainingPoints, piece.RemainingPoints) ||
                    piece.IsBroken && !capture.HasCompletedBreak(i))
                    return ArmourProjectionFailure(barrier, mutated);
            }
            // AlreadyCurrent means native armour matched and nothing was written.
            return mutated
                ? StrictCombatArmourProjectionStatus.Applied
                : StrictCombatArmourProjectionStatus.AlreadyCurrent;
        }
        catch (Exception) { return ArmourProjectionFailure(barrier, mutated); }
        finally
        {
            _projectingArmour = false;
            _readingArmour = false;
        }
    }
    /// <summary>
    /// Cost is 2 reads plus one per piece plus 3 per pending break. Example: 4 pieces with one
    /// pending break cost 2 + 4 + 3 = 9. With 58 reads already used this frame, 9 &gt; 64 - 58 = 6,
    /// so nothing is reserved and the caller reports LimitReached.
    /// </summary>
    private bool ReserveArmourProjectionReads(StrictCombatOwnedArmourState owned,
        StrictCombatLocalArmourBinding capture)
    {
        int reads = 2 + owned.Count;
        for (int i = 0; i < owned.Count; i++)
        {
            if (owned.TryGetPiece(i, out StrictCombatArmourResource piece) && piece.IsBroken &&
                !capture.HasCompletedBreak(i)) reads += 3;
        }
        if (reads > 64 - _armourReads) return false;
        _armourReads += reads;
        return true;
    }
    /// <summary>
    /// Re-reads the native armour snapshot between mutation steps, checking the projection context
    /// both before and after the read.
    /// </summary>
    private bool TryRefreshArmourProjection(StrictCombatArmourBarrier barrier,
        StrictCombatOwnedArmourState owned, StrictCombatArmourSnapshot accepted,
        out StrictCombatArmourSnapshot? native)
    {
        native = null;
        return IsCurrentArmourProjection(barrier, owned, accepted) &&
            TryReadArmourSnapshot(out native, out _) &&
            ValidateLocalArmourBinding(barrier.Capture, owned, native!, out _) &&
            IsCurrentArmourProjection(barrier, owned, accepted);
    }
    /// <summary>
    /// Requires both armour flags, the installed barrier with its capture and life tied to this
    /// client and local player, matching lives, and a snapshot captured this frame, so a projection
    /// never spans frames.
    /// </summary>
    private bool IsCurrentArmourProjection(StrictCombatArmourBarrier barrier,
        StrictCombatOwnedArmourState owned, StrictCombatArmourSnapshot accepted)
    {
        return _projectingArmour && _readingArmour && barrier != null && !barrier.IsRetired &&
            ReferenceEquals(barrier, _nativeArmourBarrier) && ReferenceEquals(barrier.Owner, this) &&
            ReferenceEquals(barrier.Capture, _localArmourBinding) &&
            ReferenceEquals(barrier.Life, _nativeLifeBarrier) &&
            ReferenceEquals(barrier.Life.Player, _localPlayer) &&
            ReferenceEquals(barrier.Capture.Original.Player.Player, _localPlayer) &&
            accepted.ServerState.LifeStage != default &&
            accepted.ServerState.LifeGeneration == barrier.Capture.LifeGeneration &&
            accepted.ServerState.LifeGeneration == barrier.Life.LifeGeneration &&
            Time.frameCount == accepted.Frame && IsCurrentNativeHealthOwner(barrier.Life) &&
            HasCurrentArmourBindingInputs(owned, accepted, out _);
    }
    /// <summary>
    /// Before any write the barrier stays usable. After a write its native state is unknown, so it
    /// is retired.
    /// </summary>
    private static StrictCombatArmourProjectionStatus ArmourProjectionFailure(
        StrictCombatArmourBarrier? barrier, bool mutationStarted)
    {
        if (!mutationStarted) return StrictCombatArmourProjectionStatus.NativeStateUnavailable;
        barrier?.Retire();
        return StrictCombatArmourProjectionStatus.MutationUncertain;
    }
    /// <summary>
    /// Carries the armour barrier across a committed respawn. If the held capture is already for
    /// the current life, it is returned after validation, so repeat calls are harmless. Otherwise
    /// the capture must be from the respawned life and the native cursor must match. A new binding
    /// is then created and StrictCombatArmourHooks.TryHandoff installs a replacement barrier, which
    /// is verified once installed and retired if the check fails.
    /// </summary>
    public bool TryHandoffNativeArmourBarrier(out StrictCombatLocalArmourBinding? binding,
        out StrictCombatArmourStatus status)
    {
        binding = null;
        status = StrictCombatArmourStatus.WrongThread;
        if (Environment.CurrentManagedThreadId != _ownerThreadId) return false;
        status = StrictCombatArmourStatus.Busy;
        if (_acquiringArmour || _readingArmour || _projectingArmour || _projectingLife ||
            _projectingHealth || _placingRespawn || _presentingWeapon || _readingWeaponInput ||
            _projectingAmmunition || _updatingEquipment) return false;
        if (!BeginArmourRead(out StrictCombatArmourReadStatus readStatus))
        {
            status = readStatus == StrictCombatArmourReadStatus.LimitReached
                ? StrictCombatArmourStatus.LimitReached
                : StrictCombatArmourStatus.Unavailable;
            return false;
        }
        _projectingArmour = _acquiringArmour = true;
        StrictCombatLocalArmourBinding? created = null;
        StrictCombatArmourBarrier? replacement = null;
        bool installed = false;
        try
        {
            status = StrictCombatArmourStatus.LimitReached;
            // Three reads are reserved up front: 61 used allows the call and makes 64, while 62
            // fails with LimitReached.
            if (_armourReads > 61) return false;
            _armourReads += 3;
            StrictCombatArmourBarrier? previous = _nativeArmourBarrier;
            StrictCombatLifeBarrier? life = _nativeLifeBarrier;
            status = StrictCombatArmourStatus.Unavailable;
            if (previous == null || !ReferenceEquals(previous.Capture, _localArmourBinding)) return false;
            status = StrictCombatArmourStatus.Retired;
            if (previous.IsRetired) return false;
            status = StrictCombatArmourStatus.LifeBarrierRequired;
            if (life == null || life.IsRetired || !ReferenceEquals(previous.Life, life) ||
                !ReferenceEquals(life.Owner, this) || !ReferenceEquals(life.Player, _localPlayer)) return false;
            status = StrictCombatArmourStatus.RespawnRequired;
            if (!TryRead(out StrictCombatBinding current, out StrictCombatSnapshot state) ||
                !HasCommittedNativeRespawn(_respawnRequest.LifeGeneration, in current, in state) ||
                state.LifeGeneration != life.LifeGeneration) return false;
            status = StrictCombatArmourStatus.StaleObservation;
            if (state.LifeStage != StrictCombatLifeStage.Alive) return false;
            if (!TryReadArmourBindingInputs(out StrictCombatOwnedArmourState? owned,
                out StrictCombatArmourSnapshot? native, out StrictCombatArmourBindingStatus bindingStatus))
            {
                status = bindingStatus == StrictCombatArmourBindingStatus.Unprovisioned
                    ? StrictCombatArmourStatus.Unprovisioned
                    : StrictCombatArmourStatus.StaleObservation;
                return false;
            }
            if (previous.Capture.LifeGeneration == state.LifeGeneration)
            {
                if (!ValidateLocalArmourBinding(previous.Capture, owned!, native!, out bindingStatus) ||
                    !IsCurrentArmourProjection(previous, owned!, native!)) return false;
                binding = previous.Capture;
                status = StrictCombatArmourStatus.Success;
                return true;
            }
            if (previous.Capture.LifeGeneration != _respawnRequest.LifeGeneration) return false;
            if (native!.NextAvailableOrderIndex != previous.ProjectedCursor ||
                !previous.Capture.CanRetainNativeForNextLife(native, out bindingStatus))
            {
                // Native armour that cannot carry over into the next life retires the previous
                // barrier instead of handing it off.
                previous.Retire();
                return false;
            }
            if (!StrictCombatLocalArmourBinding.TryCreate(this, owned!, native, out created,
                out bindingStatus)) return false;
            if (!StrictCombatArmourHooks.TryHandoff(this, previous, created!, life, owned!, native,
                out replacement, out status)) return false;
            _nativeArmourBarrier = replacement;
            _localArmourBinding = created;
            installed = true;
            if (!TryRefreshArmourProjection(replacement!, owned!, native, out _))
            {
                replacement!.Retire();
                status = StrictCombatArmourStatus.StaleObservation;
                return false;
            }
            binding = created;
            status = StrictCombatArmourStatus.Success;
            return true;
        }
        catch (Exception)
        {
            if (installed) replacement?.Retire();
            status = StrictCombatArmourStatus.Failed;
            return false;
        }
        finally
        {
            // A binding created here but not installed is retired, so it never stays live outside
            // the client's fields.
            if (created != null && !ReferenceEquals(created, _localArmourBinding)) created.Retire();
            _projectingArmour = _acquiringArmour = _readingArmour = false;
        }
    }
    /// <summary>
    /// Callback from StrictCombatArmourHooks during handoff, valid only while
    /// TryHandoffNativeArmourBarrier holds all three armour flags. It confirms previous, candidate,
    /// life and native snapshot are still the objects and generations that call checked.
    /// </summary>
    internal bool IsCurrentArmourHandoffContext(StrictCombatArmourBarrier previous,
        StrictCombatLocalArmourBinding candidate, StrictCombatLifeBarrier life,
        StrictCombatOwnedArmourState owned, StrictCombatArmourSnapshot native)
    {
        if (!_projectingArmour || !_acquiringArmour || !_readingArmour || previous == null ||
            previous.IsRetired || candidate == null || candidate.IsRetired || life == null ||
            life.IsRetired || native == null || !ReferenceEquals(previous, _nativeArmourBarrier) ||
            !ReferenceEquals(previous.Capture, _localArmourBinding) ||
            !ReferenceEquals(previous.Owner, this) || !ReferenceEquals(candidate.Owner, this) ||
            !ReferenceEquals(candidate.Original, native) || !ReferenceEquals(candidate.InitialState, owned) ||
            !ReferenceEquals(life, _nativeLifeBarrier) || !ReferenceEquals(life, previous.Life) ||
            !ReferenceEquals(life.Player, _localPlayer) ||
            !ReferenceEquals(native.Player.Player, _localPlayer) ||
            candidate.LifeGeneration != life.LifeGeneration ||
            native.NextAvailableOrderIndex != previous.ProjectedCursor) return false;
        StrictCombatBinding binding = native.Binding;
        StrictCombatSnapshot state = native.ServerState;
        return HasCommittedNativeRespawn(previous.Capture.LifeGeneration, in binding, in state) &&
            previous.Capture.CanRetainNativeForNextLife(native, out _) &&
            candidate.Matches(owned, native, out _) && IsCurrentArmourSnapshot(native, out _) &&
            IsCurrentNativeHealthOwner(life) && HasCurrentArmourBindingInputs(owned, native, out _) &&
            !previous.IsRetired && !candidate.IsRetired;
    }
    /// <summary>
    /// True only for a committed respawn from previousLife to previousLife + 1, with matching
    /// request, offer, outcome and binding. Zero and ulong.MaxValue are refused, so the + 1 cannot
    /// wrap. Example: previousLife 5 requires an outcome and current state at life 6.
    /// </summary>
    private bool HasCommittedNativeRespawn(ulong previousLife, in StrictCombatBinding binding,
        in StrictCombatSnapshot state)
    {
        return previousLife != 0 && previousLife != ulong.MaxValue &&
            _respawnStatus == StrictCombatRespawnClientStatus.Committed &&
            _respawnRequest.IsValid && _respawnRequest.LifeGeneration == previousLife &&
            _respawnOutcome.IsValid && _respawnOutcome.Result == StrictCombatRespawnResult.Committed &&
            _respawnRequest.SameRequest(_respawnOutcome.Request) && _respawnOffer.IsValid &&
            _respawnOutcome.OperationId == _respawnOffer.OperationId &&
            _respawnOutcome.State.LifeGeneration == previousLife + 1 &&
            state.LifeGeneration == previousLife + 1 && MatchesRespawnBinding(in binding);
    }
    /// <summary>
    /// Armour is retained across a respawn in two windows. In the first, placement is done but the
    /// life barrier is still on the old life and within its 30 s containment. In the second, the
    /// respawn is committed and the life barrier already has the new life. Either way the state
    /// must be exactly one life past the capture.
    /// </summary>
    private bool RetainsArmourAcrossRespawn(StrictCombatLocalArmourBinding capture,
        in StrictCombatBinding binding, in StrictCombatSnapshot state)
    {
        StrictCombatArmourBarrier? barrier = _nativeArmourBarrier;
        StrictCombatLifeBarrier? life = _nativeLifeBarrier;
        if (capture == null || capture.IsRetired || barrier == null || barrier.IsRetired ||
            life == null || life.IsRetired || !ReferenceEquals(capture, barrier.Capture) ||
            !ReferenceEquals(barrier.Life, life) || !capture.Binding.SameBinding(in binding) ||
            capture.LifeGeneration == ulong.MaxValue ||
            state.LifeGeneration != capture.LifeGeneration + 1) return false;
        return life.LifeGeneration == capture.LifeGeneration && RetainsRespawnContainment(life, in state) ||
            life.LifeGeneration == state.LifeGeneration &&
            HasCommittedNativeRespawn(capture.LifeGeneration, in binding, in state);
    }
    /// <summary>
    /// Private: TryCreate first checks enrollment and supplies these capability flags, which
    /// IsCurrent then compares on every call.
    /// </summary>
    private StrictCombatClient(ControlPeer peer, long now, bool requiresArmourReceipts, bool requiresRebreatherReceipts, bool requiresRebreatherWearReceipts, bool requiresRebreatherProgress, bool requiresBreathingReceipts)
    {
        _peer = peer;
        _requiresArmourReceipts = requiresArmourReceipts;
        _requiresRebreatherReceipts = requiresRebreatherReceipts;
        _requiresRebreatherWearReceipts = requiresRebreatherWearReceipts;
        _requiresRebreatherProgress = requiresRebreatherProgress;
        _requiresBreathingReceipts = requiresBreathingReceipts;
        _requiresReadiness = ReadinessNegotiated(peer);
        _ownerThreadId = Environment.CurrentManagedThreadId;
        _started = now;
        _lastObservation = now;
    }
    public bool IsRetired => _state.IsRetired;
    public static StrictCombatLifeStatus PrepareNativeLifeBarrierForNextStart()
    { return StrictCombatLifeHooks.PrepareForNextStart(); }
    public bool TryAcquireNativeLifeBarrier(StrictCombatLocalSnapshot observation,
        out StrictCombatLifeStatus status)
    { return AcquireNativeLife(observation, false, out status); }
    public bool TryAcquireInitializedNativeLifeBarrier(
        StrictCombatLocalSnapshot observation, out StrictCombatLifeStatus status)
    { return AcquireNativeLife(observation, true, out status); }
    /// <summary>
    /// Refused during armour projection. On success the hooks' barrier becomes the client's life
    /// barrier.
    /// </summary>
    private bool AcquireNativeLife(StrictCombatLocalSnapshot observation,
        bool requireCompletedInitialization, out StrictCombatLifeStatus status)
    {
        status = StrictCombatLifeStatus.WrongThread;
        if (Environment.CurrentManagedThreadId != _ownerThreadId) return false;
        status = StrictCombatLifeStatus.Unavailable;
        if (_projectingArmour) return false;
        if (!StrictCombatLifeHooks.TryAcquire(this, observation,
            requireCompletedInitialization, out StrictCombatLifeBarrier? barrier,
            out status)) return false;
        _nativeLifeBarrier = barrier;
        return true;
    }
    /// <summary>
    /// Projects server health through the local player while _projectingHealth is set, so the
    /// player can confirm the context through IsCurrentHealthProjection. Exceptions are reported
    /// once per process and returned as NativeStateUnavailable.
    /// </summary>
    public StrictCombatHealthProjectionStatus ProjectLocalHealth()
    {
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
            return StrictCombatHealthProjectionStatus.WrongThread;
        if (_projectingHealth || _placingRespawn || _presentingWeapon ||
            _projectingArmour || _projectingAmmunition || _updatingEquipment)
            return StrictCombatHealthProjectionStatus.Busy;
        _projectingHealth = true;
        try
        {
            if (!TryRead(out StrictCombatBinding binding, out StrictCombatSnapshot state))
                return StrictCombatHealthProjectionStatus.Unavailable;
            StrictCombatLifeBarrier? barrier = _nativeLifeBarrier;
            StrictCombatLocalPlayer? player = _localPlayer;
            if (barrier == null || barrier.IsRetired || player == null ||
                barrier.Owner != this || barrier.Player != player)
                return StrictCombatHealthProjectionStatus.BarrierRequired;
            // Life generation 0 means no life yet, and a barrier for another life cannot project
            // this one.
            if (state.LifeGeneration == 0U || state.LifeGeneration != barrier.LifeGeneration)
                return StrictCombatHealthProjectionStatus.LifeChanged;
            int frame = Time.frameCount;
            return player.ProjectHealth(this, barrier, in binding, in state, frame);
        }
        catch (Exception error)
        {
            StrictCombatDiagnostics.ReportOnce(ref _healthProjectionFailureReported,
                "health projection", error);
            return StrictCombatHealthProjectionStatus.NativeStateUnavailable;
        }
        finally { _projectingHealth = false; }
    }
    /// <summary>
    /// Callback during ProjectLocalHealth: the barrier, player, binding, revision, life and frame
    /// must all still be those the projection started with.
    /// </summary>
    internal bool IsCurrentHealthProjection(StrictCombatLocalPlayer player,
        StrictCombatLifeBarrier barrier, in StrictCombatBinding binding,
        in StrictCombatSnapshot state, int frame)
    {
        if (!_projectingHealth || !ReferenceEquals(barrier, _nativeLifeBarrier) ||
            barrier.IsRetired || !ReferenceEquals(player, _localPlayer) ||
            !ReferenceEquals(barrier.Player, player) || !ReferenceEquals(barrier.Owner, this) ||
            barrier.LifeGeneration != state.LifeGeneration ||
            !IsCurrent(out _) || !_state.HasBinding || !_state.HasSnapshot ||
            !_state.Binding.SameBinding(in binding) ||
            _state.Snapshot.Revision != state.Revision ||
            _state.Snapshot.LifeGeneration != state.LifeGeneration ||
            Time.frameCount != frame || !player.Matches(in binding)) return false;
        return player.IsCurrent(out _);
    }
    /// <summary>
    /// Besides the barrier matching this client and local player, it accepts either the current
    /// life or an old-life barrier still inside the respawn containment window.
    /// </summary>
    internal bool IsCurrentNativeHealthOwner(StrictCombatLifeBarrier barrier)
    {
        return Environment.CurrentManagedThreadId == _ownerThreadId &&
            ReferenceEquals(barrier, _nativeLifeBarrier) && !barrier.IsRetired &&
            ReferenceEquals(barrier.Owner, this) &&
            ReferenceEquals(barrier.Player, _localPlayer) &&
            TryRead(out StrictCombatBinding binding, out StrictCombatSnapshot state) &&
            (state.LifeGeneration == barrier.LifeGeneration ||
            RetainsRespawnContainment(barrier, in state)) &&
            barrier.Player.Matches(in binding) &&
            barrier.Player.IsCurrent(out _);
    }

    /// <summary>
    /// A negative clock reading is refused. Enrollment must pass IsEnrolled, whose capability flags
    /// are stored in the client.
    /// </summary>
    public static bool TryCreate(ControlPeer peer, out StrictCombatClient client)
    {
        client = null!;
        long now = Environment.TickCount64;
        if (now < 0 || !IsEnrolled(peer, out _, out bool armourReceipts,
            out bool rebreatherReceipts, out bool rebreatherWearReceipts,
            out bool rebreatherProgress, out bool breathingReceipts)) return false;
        client = new StrictCombatClient(peer, now, armourReceipts,
            rebreatherReceipts, rebreatherWearReceipts, rebreatherProgress,
            breathingReceipts);
        return true;
    }
    /// <summary>
    /// Refused during armour projection or an equipment update; the state may also refuse, for
    /// example with a request already pending.
    /// </summary>
    public bool TryQueue(StrictCombatAction action, float directionX = 0, float directionY = 0, float directionZ = 0)
    {
        return !_projectingArmour && !_updatingEquipment && IsCurrent(out long now) && _state.TryBegin(action, now, directionX, directionY, directionZ);
    }
    /// <summary>
    /// Goes through IsCurrent, which can retire the client and release all barriers as a side
    /// effect, so every reader here also enforces timeouts and enrollment changes.
    /// </summary>
    public bool TryRead(out StrictCombatBinding binding, out StrictCombatSnapshot snapshot)
    {
        binding = default;
        snapshot = default;
        if (!IsCurrent(out _) || !_state.HasBinding || !_state.HasSnapshot) return false;
        binding = _state.Binding;
        snapshot = _state.Snapshot;
        return true;
    }
    /// <summary>
    /// The local player is captured lazily on the first successful read and reused afterwards. The
    /// snapshot is then checked once more, because reading the player runs game code.
    /// </summary>
    public bool TryReadLocalPlayer(out StrictCombatLocalSnapshot? snapshot, out StrictCombatLocalReadStatus status)
    {
        snapshot = null;
        status = StrictCombatLocalReadStatus.WrongThread;
        if (Environment.CurrentManagedThreadId != _ownerThreadId) return false;
        if (!TryRead(out StrictCombatBinding binding, out StrictCombatSnapshot state))
        {
            status = IsRetired
                ? StrictCombatLocalReadStatus.Retired
                : StrictCombatLocalReadStatus.Unavailable;
            return false;
        }
        if (state.LifeGeneration == 0)
        {
            status = StrictCombatLocalReadStatus.StateUnavailable;
            return false;
        }
        if (_localPlayer == null && !StrictCombatLocalPlayer.TryCapture(
            in binding, out _localPlayer, out status)) return false;
        StrictCombatLocalPlayer player = _localPlayer!;
        if (!player.TryRead(this, in binding, in state,
            out StrictCombatLocalSnapshot? capture, out status)) return false;
        if (!IsCurrentLocalPlayerSnapshot(capture!))
        {
            status = StrictCombatLocalReadStatus.Unavailable;
            return false;
        }
        snapshot = capture;
        status = StrictCombatLocalReadStatus.Success;
        return true;
    }
    /// <summary>
    /// Valid only for the frame it was captured in, with the same binding, revision and life as the
    /// current state and the same local player object.
    /// </summary>
    public bool IsCurrentLocalPlayerSnapshot(StrictCombatLocalSnapshot snapshot)
    {
        return snapshot != null && ReferenceEquals(snapshot.Owner, this) &&
            IsCurrent(out _) && _state.HasBinding && _state.HasSnapshot &&
            ReferenceEquals(snapshot.Player, _localPlayer) && _localPlayer != null &&
            _localPlayer.Matches(_state.Binding) &&
            _state.Snapshot.Revision == snapshot.ServerState.Revision &&
            _state.Snapshot.LifeGeneration == snapshot.ServerState.LifeGeneration &&
            Time.frameCount == snapshot.Frame && _localPlayer.IsCurrent(out _);
    }
    /// <summary>
    /// Tries each message kind in turn: rebreather wear response, refill response, binding, then a
    /// receipt in the richest format the enrollment requires (breathing, rebreather, armour or
    /// plain). An incomplete fragmented receipt returns true with a default receipt and
    /// requestCompleted false. Owned states are checked for monotonic changes before the state
    /// accepts the receipt, and are stored only after it does.
    /// </summary>
    public bool TryReceive(Datagram message, out StrictCombatReceipt receipt, out bool requestCompleted)
    {
        receipt = default; requestCompleted = false;
        if (message == null || !ReferenceEquals(message.Peer, _peer) || !IsCurrent(out long now)) return false;
        if (_requiresRebreatherWearReceipts && (_requiresRebreatherProgress ? StrictCombatRebreatherWearProtocol.TryReadProgressResponse(message.Payload.Span, out StrictCombatRebreatherWearResponse wearResponse) : StrictCombatRebreatherWearProtocol.TryReadResponse(message.Payload.Span, out wearResponse))) return AcceptRebreatherWearResponse(in wearResponse, now);
        if (_requiresRebreatherReceipts && (_requiresRebreatherProgress ? StrictCombatRebreatherRefillProtocol.TryReadProgressResponse(message.Payload.Span, out StrictCombatRebreatherRefillResponse response) : StrictCombatRebreatherRefillProtocol.TryReadResponse(message.Payload.Span, out response))) return AcceptRebreatherRefillResponse(in response, now);
        if (StrictCombatProtocol.TryReadBinding(message.Payload.Span, out StrictCombatBinding binding))
        {
            // A new binding generation drops the local player and respawn progress and queues a
            // ReadState request to fetch fresh state.
            bool changedGeneration = !_state.HasBinding || binding.Generation != _state.Binding.Generation;
            if (!_state.TryAcceptBinding(in binding, now))
            {
                if (_state.IsRetired) ReleaseLocalPlayer();
                return false;
            }
            if (changedGeneration)
            {
                ReleaseLocalPlayer();
                ResetRespawn();
                _localPlayer = null;
                _lastObservation = now;
                _state.TryBegin(StrictCombatAction.ReadState, now);
            }
            ObserveLocalPlayer();
            return true;
        }
        StrictCombatOwnedArmourState? armour = null;
        StrictCombatOwnedRebreatherState? rebreather = null;
        StrictCombatOwnedBreathingState? breathing = null;
        StrictCombatReceipt received;
        if (_requiresBreathingReceipts)
        {
            if (!TryReceiveBreathingReceipt(message.Payload.Span, out received,
                out armour, out rebreather, out breathing, out bool ready)) return false;
            if (!ready) return true;
            if (!CanAcceptOwnedBreathing(in received, breathing))
            {
                Retire();
                return false;
            }
        }
        else if (_requiresRebreatherReceipts)
        {
            if (!TryReceiveRebreatherReceipt(message.Payload.Span, out received, out armour, out rebreather, out bool ready)) return false;
            if (!ready) return true;
        }
        else if (_requiresArmourReceipts)
        {
            if (!TryReceiveArmourPage(message.Payload.Span, out received, out armour, out bool ready)) return false;
            if (!ready) return true;
        }
        else if (!StrictCombatProtocol.TryReadReceipt(message.Payload.Span, out received)) return false;
        // NotReady results are only valid when readiness was negotiated.
        if (received.Result == StrictCombatResult.NotReady && !_requiresReadiness)
            return false;
        if (_requiresRebreatherReceipts && !CanAcceptOwnedRebreather(in received, rebreather))
        {
            Retire();
            return false;
        }
        if (_requiresArmourReceipts && !CanAcceptOwnedArmour(in received, armour))
        {
            Retire();
            return false;
        }
        // Retiring during acceptance also releases the local player, so no barrier outlives the
        // retired state.
        if (!_state.TryAcceptReceipt(in received, now))
        {
            if (_state.IsRetired) ReleaseLocalPlayer();
            return false;
        }
        if (_state.IsRetired) ReleaseLocalPlayer();
        else
        {
            if (armour != null) AcceptOwnedArmour(in received, armour);
            if (rebreather != null) AcceptOwnedRebreather(in received, rebreather);
            if (breathing != null) AcceptOwnedBreathing(in received, breathing);
            ObserveWeaponReceipt(in received);
        }
        // With no request pending, leftover fragments are discarded so the next request starts
        // clean.
        if (!_state.HasPendingRequest)
        {
            ResetArmourFragments();
            ResetRebreatherFragments();
            ResetBreathingFragments();
        }
        receipt = received; requestCompleted = !_state.HasPendingRequest && !_state.IsRetired; _lastObservation = now;
        return true;
    }
    /// <summary>
    /// Ignored from any thread but the owner.
    /// </summary>
    public void Retire()
    {
        if (Environment.CurrentManagedThreadId != _ownerThreadId) return;
        _state.Retire();
        ReleaseLocalPlayer();
    }
    /// <summary>
    /// Releases everything tied to the local player: readiness, armour barrier then binding, owned
    /// armour, rebreather and breathing states, stored rebreather responses, weapon state, then the
    /// rebreather and life barriers and the player capture.
    /// </summary>
    private void ReleaseLocalPlayer()
    {
        ReleaseReadiness();
        ReleaseNativeArmourBarrier();
        ReleaseLocalArmourBinding();
        ResetOwnedArmour();
        ResetOwnedRebreather();
        ResetOwnedBreathing();
        _lastRebreatherResponse = default;
        _lastRebreatherWearResponse = default;
        ReleaseLocalWeapon();
        _nativeRebreatherBarrier?.Retire();
        _nativeLifeBarrier?.Retire();
        _localPlayer?.Retire();
    }
    /// <summary>
    /// The first call with a binding captures the player. Afterwards, a player that is no longer
    /// current retires the life barrier.
    /// </summary>
    private void ObserveLocalPlayer()
    {
        if (!_state.HasBinding || _state.IsRetired) return;
        if (_localPlayer == null)
        {
            StrictCombatBinding binding = _state.Binding;
            StrictCombatLocalPlayer.TryCapture(in binding, out _localPlayer, out _);
            return;
        }
        if (!_localPlayer.IsCurrent(out _)) _nativeLifeBarrier?.Retire();
    }
    /// <summary>
    /// Gate for almost every operation. It retires the client on wrong enrollment, capability flags
    /// that differ from creation, a pending rebreather request whose capability is gone, a failed
    /// state tick that retires, or 8000 ms without a binding. Only on success is now set to the
    /// current tick.
    /// </summary>
    private bool IsCurrent(out long now)
    {
        now = 0;
        if (Environment.CurrentManagedThreadId != _ownerThreadId) return false;
        if (_state.IsRetired)
        {
            ReleaseLocalPlayer();
            return false;
        }
        if (!IsEnrolled(_peer, out EnrollmentSnapshot enrollment, out bool requiresArmourReceipts, out bool requiresRebreatherReceipts, out bool requiresRebreatherWearReceipts, out bool requiresRebreatherProgress, out bool requiresBreathingReceipts) ||
            requiresArmourReceipts != _requiresArmourReceipts ||
            requiresRebreatherReceipts != _requiresRebreatherReceipts ||
            requiresRebreatherWearReceipts != _requiresRebreatherWearReceipts ||
            requiresRebreatherProgress != _requiresRebreatherProgress ||
            requiresBreathingReceipts != _requiresBreathingReceipts ||
            ReadinessNegotiated(enrollment) != _requiresReadiness || _state.HasPendingRebreatherWearRequest && !RebreatherWearNegotiated(enrollment) || _state.HasPendingRebreatherRequest && !RebreatherRefillNegotiated(enrollment))
        {
            _state.Retire();
            ReleaseLocalPlayer();
            return false;
        }
        now = Environment.TickCount64;
        if (!_state.Tick(now))
        {
            if (_state.IsRetired) ReleaseLocalPlayer();
            return false;
        }
        if (!_state.HasBinding && now - _started >= 8000) { _state.Retire(); ReleaseLocalPlayer(); return false; }
        return true;
    }
    /// <summary>
    /// Bits 4 and 8 (together 12) must always be required and offered. Progress additionally
    /// requires 3852 = 4+8+256+512+1024+2048 in both masks. Bit 8192, when required, must be
    /// offered. Each required receipt bit must be offered. Wear receipts also need rebreather
    /// receipts and offered bits 1292 = 4+8+256+1024.
    /// </summary>
    private static bool IsEnrolled(ControlPeer peer, out EnrollmentSnapshot enrollment, out bool requiresArmourReceipts, out bool requiresRebreatherReceipts, out bool requiresRebreatherWearReceipts, out bool requiresRebreatherProgress, out bool requiresBreathingReceipts)
    {
        enrollment = null!;
        requiresArmourReceipts = requiresRebreatherReceipts = requiresRebreatherWearReceipts = requiresRebreatherProgress = requiresBreathingReceipts = false;
        if (peer == null ||
            peer.ServerSession != null ||
            ClientEnrollment.TryRead(peer, out enrollment) != EnrollmentReadStatus.Success ||
            !ReferenceEquals(enrollment.Peer, peer) ||
            enrollment.State != EnrollmentState.Enrolled ||
            (enrollment.RequiredCapabilities & 12UL) != 12UL ||
            (enrollment.OfferedCapabilities & 12UL) != 12UL) return false;
        requiresArmourReceipts = (enrollment.RequiredCapabilities & 32UL) != 0UL;
        requiresRebreatherReceipts = (enrollment.RequiredCapabilities & 256UL) != 0UL;
        requiresRebreatherWearReceipts = (enrollment.RequiredCapabilities & 1024UL) != 0UL;
        requiresRebreatherProgress = (enrollment.RequiredCapabilities & 2048UL) != 0UL;
        requiresBreathingReceipts = (enrollment.RequiredCapabilities & 4096UL) != 0UL;
        if (requiresRebreatherProgress &&
            ((enrollment.RequiredCapabilities & 3852UL) != 3852UL ||
            (enrollment.OfferedCapabilities & 3852UL) != 3852UL)) return false;
        if ((enrollment.RequiredCapabilities & 8192UL) != 0UL &&
            (enrollment.OfferedCapabilities & 8192UL) == 0UL) return false;
        return (!requiresArmourReceipts || (enrollment.OfferedCapabilities & 32UL) != 0UL) &&
            (!requiresBreathingReceipts || (enrollment.OfferedCapabilities & 4096UL) != 0UL) &&
            (!requiresRebreatherReceipts || (enrollment.OfferedCapabilities & 256UL) != 0UL) &&
            (!requiresRebreatherWearReceipts || requiresRebreatherReceipts &&
                (enrollment.OfferedCapabilities & 1292UL) == 1292UL);
    }
    /// <summary>
    /// Every bit of required must be present in both the required and the offered masks.
    /// </summary>
    private static bool HasCapabilities(EnrollmentSnapshot enrollment, ulong required)
    {
        return (enrollment.RequiredCapabilities & required) == required &&
            (enrollment.OfferedCapabilities & required) == required;
    }
    public bool TryReadLocalArmour(out StrictCombatArmourSnapshot? snapshot, out StrictCombatArmourReadStatus status)
    {
        snapshot = null;
        if (!BeginArmourRead(out status)) return false;
        try { return TryReadArmourSnapshot(out snapshot, out status); }
        catch (Exception) { status = StrictCombatArmourReadStatus.Failed; return false; }
        finally { _readingArmour = false; }
    }
    /// <summary>
    /// Reads the local player, its armour system and a native capture, then checks the resulting
    /// snapshot against a fresh capture before returning it.
    /// </summary>
    private bool TryReadArmourSnapshot(out StrictCombatArmourSnapshot? snapshot, out StrictCombatArmourReadStatus status)
    {
        snapshot = null;
        if (!TryReadLocalPlayer(out StrictCombatLocalSnapshot? player, out StrictCombatLocalReadStatus localStatus))
        { status = ArmourReadStatus(localStatus); return false; }
        if (!player!.Player.TryGetArmour(out global::Sons.Wearable.Armour.PlayerArmourSystem armour,
            out localStatus))
        { status = ArmourReadStatus(localStatus); return false; }
        if (!StrictCombatArmour.TryCapture(armour, out StrictCombatArmour? native,
            out status)) return false;
        var capture = new StrictCombatArmourSnapshot(player, native!);
        if (!IsCurrentArmourSnapshot(capture, out status)) return false;
        snapshot = capture;
        return true;
    }
    public bool IsCurrentLocalArmourSnapshot(StrictCombatArmourSnapshot snapshot,
        out StrictCombatArmourReadStatus status)
    {
        if (!BeginArmourRead(out status)) return false;
        try { return IsCurrentArmourSnapshot(snapshot, out status); }
        catch (Exception) { status = StrictCombatArmourReadStatus.Failed; return false; }
        finally { _readingArmour = false; }
    }
    /// <summary>
    /// Status progresses: StaleSnapshot while checking current, AttachmentChanged for a different
    /// player, binding or life, IdentityUnavailable when the slot's piece differs, then the owner
    /// check.
    /// </summary>
    public bool IsSameLocalArmourPiece(StrictCombatArmourSnapshot original,
        StrictCombatArmourSnapshot current, int slot, out StrictCombatArmourReadStatus status)
    {
        if (!BeginArmourRead(out status)) return false;
        try
        {
            if (original == null || !ReferenceEquals(original.Player.Owner, this) ||
                !IsCurrentArmourSnapshot(current, out status)) return false;
            status = StrictCombatArmourReadStatus.AttachmentChanged;
            if (!ReferenceEquals(original.Player.Player, current.Player.Player) ||
                !original.Binding.SameBinding(current.Binding) ||
                original.ServerState.LifeGeneration !=
                current.ServerState.LifeGeneration)
                return false;
            status = StrictCombatArmourReadStatus.IdentityUnavailable;
            if (!original.Native.HasSamePiece(current.Native, slot)) return false;
            return HasCurrentArmourOwner(current, out status);
        }
        catch (Exception) { status = StrictCombatArmourReadStatus.Failed; return false; }
        finally { _readingArmour = false; }
    }
    /// <summary>
    /// Captures native armour again and compares it with the snapshot, so a snapshot is current
    /// only if native armour is unchanged since capture.
    /// </summary>
    private bool IsCurrentArmourSnapshot(StrictCombatArmourSnapshot? snapshot,
        out StrictCombatArmourReadStatus status)
    {
        status = StrictCombatArmourReadStatus.StaleSnapshot;
        if (snapshot == null || !IsCurrentLocalPlayerSnapshot(snapshot.Player)) return false;
        if (!snapshot.Player.Player.TryGetArmour(
            out global::Sons.Wearable.Armour.PlayerArmourSystem armour,
            out StrictCombatLocalReadStatus localStatus))
        { status = ArmourReadStatus(localStatus); return false; }
        if (!StrictCombatArmour.TryCapture(armour, out StrictCombatArmour? native,
            out status)) return false;
        status = StrictCombatArmourReadStatus.StaleSnapshot;
        if (!snapshot.Native.Matches(native!)) return false;
        return HasCurrentArmourOwner(snapshot, out status);
    }
    /// <summary>
    /// The native armour system must be the same object, by native pointer and Unity instance id,
    /// as when the snapshot was taken.
    /// </summary>
    private bool HasCurrentArmourOwner(StrictCombatArmourSnapshot snapshot,
        out StrictCombatArmourReadStatus status)
    {
        status = StrictCombatArmourReadStatus.AttachmentChanged;
        if (!snapshot.Player.Player.TryGetArmour(
            out global::Sons.Wearable.Armour.PlayerArmourSystem armour, out _) ||
            armour.Pointer != snapshot.Native.System.Pointer ||
            armour.GetInstanceID() != snapshot.ArmourSystemInstanceId) return false;
        status = StrictCombatArmourReadStatus.StaleSnapshot;
        if (!IsCurrentLocalPlayerSnapshot(snapshot.Player)) return false;
        status = StrictCombatArmourReadStatus.Success;
        return true;
    }
    /// <summary>
    /// On success sets _readingArmour and counts one read against the 64-per-frame budget. Every
    /// caller must clear _readingArmour in a finally block.
    /// </summary>
    private bool BeginArmourRead(out StrictCombatArmourReadStatus status)
    {
        status = StrictCombatArmourReadStatus.WrongThread;
        if (Environment.CurrentManagedThreadId != _ownerThreadId) return false;
        status = StrictCombatArmourReadStatus.Unavailable;
        if (_readingArmour || _projectingHealth || _placingRespawn || _presentingWeapon || _projectingArmour || _projectingAmmunition || _updatingEquipment) return false;
        try
        {
            if (!IsCurrent(out _))
            { status = IsRetired ? StrictCombatArmourReadStatus.Retired : StrictCombatArmourReadStatus.Unavailable; return false; }
            int frame = Time.frameCount;
            if (!_hasArmourReadFrame || frame != _armourReadFrame)
            { _hasArmourReadFrame = true; _armourReadFrame = frame; _armourReads = 0; }
            status = StrictCombatArmourReadStatus.LimitReached;
            if (_armourReads >= 64) return false;
            _armourReads++;
            _readingArmour = true;
            status = StrictCombatArmourReadStatus.Unavailable;
            return true;
        }
        catch (Exception) { status = StrictCombatArmourReadStatus.Failed; return false; }
    }
    /// <summary>
    /// Player read failures caused by actor, attachment or world changes all become
    /// AttachmentChanged; unlisted statuses become NativeUnavailable.
    /// </summary>
    private static StrictCombatArmourReadStatus ArmourReadStatus(StrictCombatLocalReadStatus status)
    {
        return status switch
        {
            StrictCombatLocalReadStatus.WrongThread => StrictCombatArmourReadStatus.WrongThread,
            StrictCombatLocalReadStatus.Retired => StrictCombatArmourReadStatus.Retired,
            StrictCombatLocalReadStatus.StateUnavailable => StrictCombatArmourReadStatus.StateUnavailable,
            StrictCombatLocalReadStatus.InvalidState => StrictCombatArmourReadStatus.InvalidState,
            StrictCombatLocalReadStatus.ActorMismatch or StrictCombatLocalReadStatus.AttachmentChanged or StrictCombatLocalReadStatus.WorldChanged => StrictCombatArmourReadStatus.AttachmentChanged,
            StrictCombatLocalReadStatus.Failed => StrictCombatArmourReadStatus.Failed,
            _ => StrictCombatArmourReadStatus.NativeUnavailable
        };
    }
    /// <summary>
    /// Advances the native local life to match server state. An unfinished equipment operation is
    /// first cancelled and driven back when the player is not alive or the operation is uncertain.
    /// An exception retires the life barrier.
    /// </summary>
    public StrictCombatLocalLifeStatus UpdateLocalLife()
    {
        if (Environment.CurrentManagedThreadId != _ownerThreadId) return StrictCombatLocalLifeStatus.WrongThread;
        if (_projectingLife || _projectingHealth || _placingRespawn || _presentingWeapon) return StrictCombatLocalLifeStatus.Busy;
        if (_projectingArmour || _projectingAmmunition || _updatingEquipment) return StrictCombatLocalLifeStatus.Busy;
        _projectingLife = true;
        try
        {
            if (!TryRead(out StrictCombatBinding binding, out StrictCombatSnapshot state)) return StrictCombatLocalLifeStatus.Unavailable;
            StrictCombatLifeBarrier? barrier = _nativeLifeBarrier;
            if (barrier == null || barrier.IsRetired || !ReferenceEquals(barrier.Player, _localPlayer)) return StrictCombatLocalLifeStatus.BarrierRequired;
            if (state.LifeGeneration == 0 || state.LifeGeneration != barrier.LifeGeneration)
                return StrictCombatLocalLifeStatus.LifeChanged;
            StrictCombatLocalLifeStatus? equipmentStatus = PrepareEquipmentLifeTransition(in state);
            if (equipmentStatus.HasValue) return equipmentStatus.Value;
            // The local life wrapper is rebuilt whenever it does not belong to the current life
            // barrier.
            if (_localLife == null || !_localLife.OwnedBy(barrier))
            {
                if (!StrictCombatLocalLife.TryCapture(barrier, out _localLife))
                    return StrictCombatLocalLifeStatus.UnsupportedContext;
            }
            return _localLife.Advance(in binding, in state);
        }
        catch (Exception) { _nativeLifeBarrier?.Retire(); return StrictCombatLocalLifeStatus.Unavailable; }
        finally { _projectingLife = false; }
    }
    public StrictCombatRespawnClientStatus RespawnStatus => _respawnStatus;
    /// <summary>
    /// Blocked while a rebreather request is pending, another native operation runs, or equipment
    /// is out. A request that has not committed is returned again while Requested, Offered or
    /// Placed and the player is still dead in that life. A committed request is replaced only once
    /// the life has advanced. A new request also needs the local life ready to place a respawn.
    /// </summary>
    public bool TryRequestRespawn(out StrictCombatRespawnRequest request)
    {
        request = default;
        if (_state.HasPendingRebreatherRequest || _state.HasPendingRebreatherWearRequest ||
            _placingRespawn || _projectingLife || _projectingHealth || _presentingWeapon ||
            _projectingArmour || _projectingAmmunition || _updatingEquipment ||
            EquipmentBlocksRespawn || !IsRespawnCurrent(out long now) ||
            !TryRead(out StrictCombatBinding binding, out StrictCombatSnapshot state)) return false;
        AdvanceRespawnDeadline(now);
        if (_respawnRequest.IsValid)
        {
            if (_respawnStatus != StrictCombatRespawnClientStatus.Committed)
            {
                if ((_respawnStatus == StrictCombatRespawnClientStatus.Requested ||
                    _respawnStatus == StrictCombatRespawnClientStatus.Offered ||
                    _respawnStatus == StrictCombatRespawnClientStatus.Placed) &&
                    state.LifeGeneration == _respawnRequest.LifeGeneration &&
                    state.LifeStage == StrictCombatLifeStage.Dead)
                {
                    request = _respawnRequest;
                    return true;
                }
                return false;
            }
            if (state.LifeGeneration <= _respawnRequest.LifeGeneration) return false;
        }
        if (_nativeLifeBarrier == null || _nativeLifeBarrier.IsRetired ||
            _localLife == null || !_localLife.OwnedBy(_nativeLifeBarrier) ||
            !_localLife.CanPlaceRespawn(in binding, in state)) return false;
        var created = new StrictCombatRespawnRequest(binding, Guid.NewGuid(), state.LifeGeneration);
        if (!created.IsValid) return false;
        ResetRespawn();
        _respawnRequest = created;
        request = created;
        _respawnStarted = now;
        _respawnStatus = StrictCombatRespawnClientStatus.Requested;
        return true;
    }
    /// <summary>
    /// An offer must answer the current request. A repeat of the stored offer succeeds, and a
    /// different offer fails the respawn. Outcomes must match request and offer. A repeated outcome
    /// is compared byte for byte with the stored one serialized again. A committed outcome is taken
    /// only after a successful local placement, and a non-committed outcome after placement makes
    /// the respawn Uncertain.
    /// </summary>
    public bool TryReceiveRespawn(Datagram message)
    {
        if (message == null || !ReferenceEquals(message.Peer, _peer) || _placingRespawn ||
            _projectingLife || _projectingHealth || _presentingWeapon ||
            _projectingArmour || _projectingAmmunition || _updatingEquipment || EquipmentBlocksRespawn ||
            !IsRespawnCurrent(out long now)) return false;
        AdvanceRespawnDeadline(now);
        if (StrictCombatRespawnProtocol.TryReadOffer(message.Payload.Span,
            out StrictCombatRespawnOffer offer))
        {
            if (!_respawnRequest.SameRequest(offer.Request)) return false;
            if (_respawnOffer.IsValid)
            {
                if (_respawnOffer.SameOffer(in offer)) return true;
                if (!RespawnFinished()) FailRespawn();
                return false;
            }
            if (_respawnStatus != StrictCombatRespawnClientStatus.Requested) return false;
            _respawnOffer = offer;
            _respawnStatus = StrictCombatRespawnClientStatus.Offered;
            return true;
        }
        if (!StrictCombatRespawnProtocol.TryReadOutcome(message.Payload.Span,
            out StrictCombatRespawnOutcome outcome) ||
            !_respawnRequest.SameRequest(outcome.Request) || !_respawnOffer.IsValid ||
            outcome.OperationId != _respawnOffer.OperationId) return false;
        if (_respawnOutcome.IsValid)
        {
            Span<byte> wire = stackalloc byte[StrictCombatRespawnProtocol.OutcomeLength];
            return StrictCombatRespawnProtocol.TryWriteOutcome(_respawnOutcome, wire, out _) &&
                message.Payload.Span.SequenceEqual(wire);
        }
        if (outcome.Result == StrictCombatRespawnResult.Committed)
        {
            if (_respawnStatus != StrictCombatRespawnClientStatus.Placed ||
                _respawnReport.Placement != StrictCombatRespawnPlacement.Placed ||
                !TryCommitRespawn(in outcome, now))
            {
                if (!RespawnFinished()) FailRespawn();
                return false;
            }
            _respawnOutcome = outcome;
            _respawnStatus = StrictCombatRespawnClientStatus.Committed;
            return true;
        }
        // After the respawn has finished, an outcome is recorded only over Rejected or Uncertain.
        if (RespawnFinished() && _respawnStatus != StrictCombatRespawnClientStatus.Rejected &&
            _respawnStatus != StrictCombatRespawnClientStatus.Uncertain) return false;
        _respawnOutcome = outcome;
        // Native placement may already have happened, or the server is unsure, so the respawn
        // becomes Uncertain and the life barrier is retired; otherwise it is a plain rejection.
        if (_respawnReport.Placement == StrictCombatRespawnPlacement.Placed ||
            outcome.Result == StrictCombatRespawnResult.Uncertain) FailRespawn();
        else _respawnStatus = StrictCombatRespawnClientStatus.Rejected;
        return true;
    }

    /// <summary>
    /// Only an Offered respawn is placed. The status is set to Uncertain before placement, so an
    /// exception leaves it there. The placement result becomes a report for the server, and its
    /// send counters are reset so UpdateRespawn sends it right away.
    /// </summary>
    public StrictCombatRespawnClientStatus ApplyRespawnPlacement()
    {
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
            return StrictCombatRespawnClientStatus.WrongThread;
        if (_placingRespawn || _projectingLife || _projectingHealth ||
            _presentingWeapon || _projectingArmour || _projectingAmmunition ||
            _updatingEquipment || EquipmentBlocksRespawn)
            return StrictCombatRespawnClientStatus.Busy;
        if (!IsRespawnCurrent(out long now)) return StrictCombatRespawnClientStatus.Unavailable;
        AdvanceRespawnDeadline(now);
        if (_respawnStatus != StrictCombatRespawnClientStatus.Offered) return _respawnStatus;
        _placingRespawn = true;
        _respawnStatus = StrictCombatRespawnClientStatus.Uncertain;
        StrictCombatRespawnPlacement placement = StrictCombatRespawnPlacement.Rejected;
        try
        {
            if (TryRead(out StrictCombatBinding binding, out StrictCombatSnapshot state) &&
                MatchesRespawnBinding(in binding) &&
                state.LifeGeneration == _respawnRequest.LifeGeneration &&
                state.LifeStage == StrictCombatLifeStage.Dead && _localLife != null &&
                _nativeLifeBarrier != null && _localLife.OwnedBy(_nativeLifeBarrier))
            {
                placement = _localLife.PlaceRespawn(in binding, in state, in _respawnOffer);
            }
        }
        catch (Exception) { placement = StrictCombatRespawnPlacement.Uncertain; }
        finally { _placingRespawn = false; }
        _respawnReport = new StrictCombatRespawnReport(_respawnRequest,
            _respawnOffer.OperationId, placement);
        _respawnAttempts = 0;
        _respawnLastSent = 0;
        if (placement == StrictCombatRespawnPlacement.Placed)
            _respawnStatus = StrictCombatRespawnClientStatus.Placed;
        else if (placement == StrictCombatRespawnPlacement.Rejected)
            _respawnStatus = StrictCombatRespawnClientStatus.Rejected;
        else FailRespawn();
        return _respawnStatus;
    }

    /// <summary>
    /// Sends the request, or once placed the report, at most 8 times and at least 500 ms apart,
    /// with the first send immediate. Example: sent at t = 1000, no send at 1400, the next at 1500.
    /// Sending stops after an outcome, on expiry, or 30 s after the request.
    /// </summary>
    public bool UpdateRespawn()
    {
        if (_placingRespawn || _presentingWeapon || _projectingArmour || _projectingAmmunition || _updatingEquipment || EquipmentBlocksRespawn || !IsRespawnCurrent(out long now))
            return false;
        AdvanceRespawnDeadline(now);
        if (_respawnOutcome.IsValid || !_respawnRequest.IsValid ||
            _respawnStatus == StrictCombatRespawnClientStatus.Expired ||
            now - _respawnStarted >= 30000) return true;
        bool hasReport = _respawnReport.IsValid;
        // A placed but uncertain respawn is not reported, as its native state is unknown.
        if (_respawnStatus == StrictCombatRespawnClientStatus.Uncertain &&
            _respawnReport.Placement == StrictCombatRespawnPlacement.Placed) return true;
        if (!hasReport && _respawnStatus != StrictCombatRespawnClientStatus.Requested)
            return true;
        if (_respawnAttempts >= 8 || _respawnAttempts != 0 &&
            now - _respawnLastSent < 500) return true;
        Span<byte> message = stackalloc byte[96];
        int written;
        if (!(hasReport
            ? StrictCombatRespawnProtocol.TryWriteReport(_respawnReport, message, out written)
            : StrictCombatRespawnProtocol.TryWriteRequest(_respawnRequest, message, out written)))
        { FailRespawn(); return false; }
        _respawnAttempts++;
        _respawnLastSent = now;
        Datagrams.Send(_peer, message[..written]);
        return true;
    }

    public bool TryReadRespawnOutcome(out StrictCombatRespawnOutcome outcome)
    {
        outcome = default;
        if (!IsRespawnCurrent(out long now)) return false;
        AdvanceRespawnDeadline(now);
        if (!_respawnOutcome.IsValid) return false;
        outcome = _respawnOutcome;
        return true;
    }

    /// <summary>
    /// Checks the local life, barrier and player are current and ready to complete. Then the state
    /// accepts the outcome and the life barrier moves to the new life generation; a failure at that
    /// point, or any exception, fails the respawn.
    /// </summary>
    private bool TryCommitRespawn(in StrictCombatRespawnOutcome outcome, long now)
    {
        StrictCombatLifeBarrier? barrier = _nativeLifeBarrier;
        try
        {
            if (barrier == null || barrier.IsRetired || _localPlayer == null ||
                _localLife == null || !_localLife.OwnedBy(barrier) ||
                !ReferenceEquals(barrier.Owner, this) ||
                !ReferenceEquals(barrier.Player, _localPlayer) ||
                barrier.LifeGeneration != _respawnRequest.LifeGeneration ||
                !TryRead(out StrictCombatBinding binding,
                    out StrictCombatSnapshot state) ||
                !MatchesRespawnBinding(in binding) ||
                !_localPlayer.Matches(in binding) ||
                !_localPlayer.IsCurrent(out _) ||
                !_localLife.CanCompleteRespawn(in binding, in state)) return false;
            if (!_state.TryAcceptRespawnOutcome(in outcome, now) ||
                !barrier.TryAdvanceLife(_respawnRequest.LifeGeneration,
                    outcome.State.LifeGeneration))
            {
                FailRespawn();
                return false;
            }
            return true;
        }
        catch (Exception) { FailRespawn(); return false; }
    }
    /// <summary>
    /// Containment holds after local placement while the commit is awaited: the barrier is still on
    /// the requested life, the state is one life ahead, the binding matches, and less than 30 s
    /// have passed since the request.
    /// </summary>
    private bool RetainsRespawnContainment(StrictCombatLifeBarrier barrier,
        in StrictCombatSnapshot state)
    {
        long now = Environment.TickCount64;
        return _respawnStatus == StrictCombatRespawnClientStatus.Placed &&
            _respawnRequest.IsValid && _respawnReport.Placement == StrictCombatRespawnPlacement.Placed &&
            barrier.LifeGeneration == _respawnRequest.LifeGeneration &&
            state.LifeGeneration == _respawnRequest.LifeGeneration + 1 &&
            MatchesRespawnBinding(_state.Binding) && now >= _respawnStarted &&
            now - _respawnStarted < 30000;
    }
    /// <summary>
    /// Besides IsCurrent, respawn needs bits 4, 8 and 16 (together 28) both required and offered.
    /// </summary>
    private bool IsRespawnCurrent(out long now)
    {
        if (!IsCurrent(out now)) return false;
        return ClientEnrollment.TryRead(_peer, out EnrollmentSnapshot enrollment) == EnrollmentReadStatus.Success &&
            ReferenceEquals(enrollment.Peer, _peer) && enrollment.State == EnrollmentState.Enrolled &&
            (enrollment.RequiredCapabilities & 28UL) == 28UL &&
            (enrollment.OfferedCapabilities & 28UL) == 28UL;
    }
    private bool MatchesRespawnBinding(in StrictCombatBinding binding)
    {
        return _respawnRequest.Binding.SameBinding(in binding);
    }
    private bool RespawnFinished()
    {
        return _respawnStatus is StrictCombatRespawnClientStatus.Committed
            or StrictCombatRespawnClientStatus.Rejected
            or StrictCombatRespawnClientStatus.Uncertain
            or StrictCombatRespawnClientStatus.Expired;
    }
    /// <summary>
    /// A placed respawn fails 30 s after its request. Earlier stages expire after
    /// StrictCombatRespawnProtocol.MaximumLifetimeMs.
    /// </summary>
    private void AdvanceRespawnDeadline(long now)
    {
        if (!_respawnRequest.IsValid || RespawnFinished()) return;
        if (_respawnStatus == StrictCombatRespawnClientStatus.Placed)
        {
            if (now - _respawnStarted >= 30000) FailRespawn();
        }
        else if (now - _respawnStarted >= StrictCombatRespawnProtocol.MaximumLifetimeMs)
            _respawnStatus = StrictCombatRespawnClientStatus.Expired;
    }
    /// <summary>
    /// Retires the life barrier, since native life may be in an unknown state.
    /// </summary>
    private void FailRespawn()
    {
        _respawnStatus = StrictCombatRespawnClientStatus.Uncertain;
        _nativeLifeBarrier?.Retire();
    }
    private void ResetRespawn()
    {
        _respawnRequest = default;
        _respawnOffer = default;
        _respawnReport = default;
        _respawnOutcome = default;
        _respawnStatus = StrictCombatRespawnClientStatus.Unavailable;
        _respawnStarted = _respawnLastSent = 0;
        _respawnAttempts = 0;
    }
    public StrictCombatWeaponInputStatus WeaponInputStatus => _weaponInputStatus;
    public static StrictCombatWeaponStatus PrepareNativeWeaponBarrierForNextStart()
    { return StrictCombatWeaponHooks.PrepareForNextStart(); }

    /// <summary>
    /// Uses _readingWeaponInput as its busy flag while capturing the held weapon and acquiring the
    /// barrier. A new barrier replaces and retires the old one and drops buffered input and shots
    /// tied to it.
    /// </summary>
    public bool TryAcquireNativeWeaponBarrier(out StrictCombatWeaponStatus status)
    {
        status = StrictCombatWeaponStatus.WrongThread;
        if (Environment.CurrentManagedThreadId != _ownerThreadId) return false;
        status = StrictCombatWeaponStatus.UnsupportedContext;
        if (_readingWeaponInput || _projectingHealth || _projectingLife ||
            _placingRespawn || _presentingWeapon || _projectingArmour || _projectingAmmunition || _updatingEquipment) return false;
        _readingWeaponInput = true;
        try
        {
            StrictCombatLifeBarrier? life = _nativeLifeBarrier;
            if (life == null || life.IsRetired || !ReferenceEquals(life.Owner, this) ||
                !ReferenceEquals(life.Player, _localPlayer) ||
                !TryRead(out StrictCombatBinding binding, out StrictCombatSnapshot state) ||
                state.LifeGeneration != life.LifeGeneration ||
                !StrictCombatLocalWeapon.TryCapture(this, life, in binding, in state,
                    out StrictCombatLocalWeapon? capture)) return false;
            if (!StrictCombatWeaponHooks.TryAcquire(capture!, out StrictCombatWeaponBarrier? barrier,
                out status)) return false;
            if (!ReferenceEquals(barrier, _nativeWeaponBarrier))
            {
                _nativeWeaponBarrier?.Retire();
                ClearWeaponInput();
                ClearWeaponShots();
                _nativeWeaponBarrier = barrier;
            }
            _weaponInputStatus = StrictCombatWeaponInputStatus.Ready;
            return true;
        }
        catch (Exception error)
        {
            StrictCombatDiagnostics.ReportOnce(ref _weaponAcquireFailureReported,
                "weapon acquisition", error);
            status = StrictCombatWeaponStatus.Failed;
            return false;
        }
        finally { _readingWeaponInput = false; }
    }

    /// <summary>
    /// Drops buffered input without touching the barrier; the status shows whether a live barrier
    /// remains.
    /// </summary>
    public bool DiscardLocalWeaponInput()
    {
        if (Environment.CurrentManagedThreadId != _ownerThreadId || _readingWeaponInput ||
            _projectingHealth || _projectingLife || _placingRespawn || _presentingWeapon || _projectingArmour || _projectingAmmunition || _updatingEquipment) return false;
        ClearWeaponInput();
        _weaponInputStatus = _nativeWeaponBarrier == null || _nativeWeaponBarrier.IsRetired
            ? StrictCombatWeaponInputStatus.Unavailable
            : StrictCombatWeaponInputStatus.Ready;
        return true;
    }

    /// <summary>
    /// Called from the weapon hook for the barrier's controller. Only Fire and Reload are handled,
    /// and at most one press per action per frame. Only one input is buffered: a stale one is
    /// cleared, but a valid one blocks new presses until it is queued, expires or loses its
    /// context. Fire also stores the aim direction, and the frame and input checks run again after
    /// reading it.
    /// </summary>
    internal void ObserveWeaponInput(StrictCombatWeaponBarrier barrier,
        global::Sons.Weapon.RangedWeaponController controller, StrictCombatAction action)
    {
        if (Environment.CurrentManagedThreadId != _ownerThreadId || _readingWeaponInput ||
            _projectingHealth || _projectingLife || _placingRespawn || _presentingWeapon || _projectingArmour || _projectingAmmunition || _updatingEquipment ||
            !ReferenceEquals(barrier, _nativeWeaponBarrier) || barrier.IsRetired ||
            controller == null || controller.Pointer != barrier.Capture.Controller.Pointer ||
            action is not (StrictCombatAction.Fire or StrictCombatAction.Reload)) return;
        _readingWeaponInput = true;
        try
        {
            if (!IsCurrent(out long now) || !TryRead(out StrictCombatBinding binding,
                out StrictCombatSnapshot state)) return;
            int frame = Time.frameCount;
            if ((action == StrictCombatAction.Fire ? _lastFireInputFrame :
                _lastReloadInputFrame) == frame) return;
            bool pressed = action == StrictCombatAction.Fire
                ? global::Sons.Input.InputSystem.GetButtonDown(global::Sons.Input.InputSystem.Actions.PrimaryAction)
                : global::Sons.Input.InputSystem.GetButtonDown(global::Sons.Input.InputSystem.Actions.Reload);
            if (!pressed) return;
            if (action == StrictCombatAction.Fire) _lastFireInputFrame = frame;
            else _lastReloadInputFrame = frame;
            if (!barrier.Capture.CanReadInput(action, in binding, in state)) return;
            if (_hasWeaponInput && !WeaponInputMatches(in binding, in state, now)) ClearWeaponInput();
            if (_hasWeaponInput) return;
            Vector3 direction = default;
            if (action == StrictCombatAction.Fire && !barrier.Capture.TryReadFireDirection(
                in binding, in state, out direction)) return;
            if (frame != Time.frameCount || barrier.IsRetired ||
                !barrier.Capture.CanReadInput(action, in binding, in state)) return;
            _weaponInputOwner = barrier;
            _weaponInputBinding = binding;
            _weaponInputLife = state.LifeGeneration;
            _weaponInputAction = action;
            _weaponInputDirection = direction;
            _weaponInputStarted = now;
            _hasWeaponInput = true;
            _weaponInputStatus = StrictCombatWeaponInputStatus.Buffered;
        }
        catch (Exception)
        {
            // An exception retires the weapon barrier, since native input reading failed.
            ClearWeaponInput();
            barrier.Retire();
            _weaponInputStatus = StrictCombatWeaponInputStatus.Unavailable;
        }
        finally { _readingWeaponInput = false; }
    }

    /// <summary>
    /// Turns the buffered input into a queued intent in the state, checking held weapon, age,
    /// context and the state's own binding first. Every path stores the returned status in
    /// _weaponInputStatus.
    /// </summary>
    public StrictCombatWeaponInputStatus UpdateLocalWeaponInput()
    {
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
            return StrictCombatWeaponInputStatus.WrongThread;
        if (_readingWeaponInput || _projectingHealth || _projectingLife ||
            _placingRespawn || _presentingWeapon || _projectingArmour || _projectingAmmunition || _updatingEquipment)
            return StrictCombatWeaponInputStatus.Busy;
        _readingWeaponInput = true;
        try
        {
            if (!IsCurrent(out long now) || !TryRead(out StrictCombatBinding binding,
                out StrictCombatSnapshot state))
            { ClearWeaponInput(); return _weaponInputStatus = StrictCombatWeaponInputStatus.Unavailable; }
            StrictCombatWeaponBarrier? barrier = _nativeWeaponBarrier;
            if (barrier == null || barrier.IsRetired)
            { ClearWeaponInput(); return _weaponInputStatus = StrictCombatWeaponInputStatus.BarrierRequired; }
            if (!barrier.Capture.IsHeldCurrent(in binding, in state, true))
            { ClearWeaponInput(); return _weaponInputStatus = StrictCombatWeaponInputStatus.ContextChanged; }
            if (!_hasWeaponInput) return _weaponInputStatus = StrictCombatWeaponInputStatus.Ready;
            if (now < _weaponInputStarted || now - _weaponInputStarted >= WeaponInputLifetimeMs)
            { ClearWeaponInput(); return _weaponInputStatus = StrictCombatWeaponInputStatus.Expired; }
            if (!WeaponInputMatches(in binding, in state, now) ||
                !barrier.Capture.CanReadInput(_weaponInputAction, in binding, in state))
            { ClearWeaponInput(); return _weaponInputStatus = StrictCombatWeaponInputStatus.ContextChanged; }
            Vector3 direction = _weaponInputDirection;
            StrictCombatAction action = _weaponInputAction;
            if (!_state.HasBinding || !_state.HasSnapshot ||
                !WeaponInputMatches(_state.Binding, _state.Snapshot, now))
            { ClearWeaponInput(); return _weaponInputStatus = StrictCombatWeaponInputStatus.ContextChanged; }
            // A rejection keeps the buffered input, so a later call can retry it until its 250 ms
            // lifetime ends.
            if (!_state.TryBegin(action, now, direction.x, direction.y, direction.z))
                return _weaponInputStatus = StrictCombatWeaponInputStatus.Rejected;
            // The shot is remembered before the input is cleared, because it needs the input's
            // start tick.
            RememberWeaponShot(barrier, in binding, _state.PendingIntent, _weaponInputStarted);
            ClearWeaponInput();
            return _weaponInputStatus = StrictCombatWeaponInputStatus.Queued;
        }
        catch (Exception error)
        {
            StrictCombatDiagnostics.ReportOnce(ref _weaponInputFailureReported,
                "weapon input", error);
            ClearWeaponInput();
            _nativeWeaponBarrier?.Retire();
            return _weaponInputStatus = StrictCombatWeaponInputStatus.Unavailable;
        }
        finally { _readingWeaponInput = false; }
    }
    /// <summary>
    /// Matches only for the buffered owner barrier, within 250 ms of the start tick, for the same
    /// binding and life, while alive, owning the pistol and equipped.
    /// </summary>
    private bool WeaponInputMatches(in StrictCombatBinding binding,
        in StrictCombatSnapshot state, long now)
    {
        return _hasWeaponInput && _weaponInputOwner != null &&
            ReferenceEquals(_weaponInputOwner, _nativeWeaponBarrier) &&
            !_weaponInputOwner.IsRetired && now >= _weaponInputStarted &&
            now - _weaponInputStarted < WeaponInputLifetimeMs &&
            binding.SameBinding(in _weaponInputBinding) &&
            state.LifeGeneration == _weaponInputLife &&
            state.LifeStage == StrictCombatLifeStage.Alive &&
            state.OwnsPistol && state.Equipped;
    }
    private void ClearWeaponInput()
    {
        _hasWeaponInput = false;
        _weaponInputOwner = null;
        _weaponInputBinding = default;
        _weaponInputLife = 0;
        _weaponInputAction = StrictCombatAction.None;
        _weaponInputDirection = default;
        _weaponInputStarted = 0;
    }
    /// <summary>
    /// Valid only during UpdateLocalLife. It hands the life code the captured weapon when the
    /// inventory and item pointers are those of the barrier's capture.
    /// </summary>
    internal bool TryReadWeaponForStash(StrictCombatLifeBarrier life,
        TheForest.Items.Inventory.PlayerInventory inventory, global::Sons.Inventory.ItemInstance item,
        out StrictCombatLocalWeapon? capture)
    {
        capture = null;
        if (Environment.CurrentManagedThreadId != _ownerThreadId || !_projectingLife ||
            _readingWeaponInput || _placingRespawn || _presentingWeapon || _projectingArmour || _projectingAmmunition || _updatingEquipment) return false;
        StrictCombatWeaponBarrier? barrier = _nativeWeaponBarrier;
        if (barrier == null || barrier.IsRetired || !ReferenceEquals(life, _nativeLifeBarrier) ||
            !ReferenceEquals(life, barrier.Capture.Life) || inventory is null || item is null ||
            inventory.Pointer != barrier.Capture.Inventory.Pointer ||
            item.Pointer != barrier.Capture.Item.Pointer ||
            !TryRead(out StrictCombatBinding binding, out StrictCombatSnapshot state) ||
            !barrier.Capture.IsHeldForStash(in binding, in state)) return false;
        capture = barrier.Capture;
        return true;
    }
    /// <summary>
    /// Cancels any equipment operation, retires the weapon barrier and drops buffered input and
    /// shots.
    /// </summary>
    private void ReleaseLocalWeapon()
    {
        _equipmentOperation?.RequestCancellation();
        _nativeWeaponBarrier?.Retire(); ClearWeaponInput(); ClearWeaponShots();
        _weaponInputStatus = StrictCombatWeaponInputStatus.Unavailable;
    }
    public StrictCombatEquipmentStatus EquipmentStatus =>
        _equipmentOperation?.Status ?? StrictCombatEquipmentStatus.Unavailable;
    public bool EquipmentCleanupPending =>
        _equipmentOperation?.RequiresCleanup ?? false;
    internal bool HasUnfinishedEquipmentOperation =>
        _equipmentOperation != null && !_equipmentOperation.IsFinished;
    /// <summary>
    /// An equipment operation that has not yet returned blocks every respawn entry point.
    /// </summary>
    private bool EquipmentBlocksRespawn =>
        _equipmentOperation != null && !_equipmentOperation.IsReturned;

    /// <summary>
    /// Equips the pistol through a new StrictCombatEquipmentOperation. The source is the weapon
    /// adopted last time or the one stashed by the local life, and it must belong to this client,
    /// the current life barrier and the binding. It retains the cleanup pump, then advances the
    /// operation once; Pending or Equipped counts as success.
    /// </summary>
    public bool TryBeginLocalEquipment(out StrictCombatEquipmentStatus status)
    {
        status = StrictCombatEquipmentStatus.WrongThread;
        if (Environment.CurrentManagedThreadId != _ownerThreadId) return false;
        status = StrictCombatEquipmentStatus.Busy;
        if (EquipmentMutationBusy()) return false;
        // Only one operation may exist until it has returned, and its status is reported instead.
        if (_equipmentOperation is { IsReturned: false }) { status = _equipmentOperation.Status; return false; }
        _updatingEquipment = true;
        try
        {
            status = StrictCombatEquipmentStatus.UnsupportedContext;
            if (_localLife == null || !_localLife.IsReadyForEquipment() ||
                !TryRead(out StrictCombatBinding binding, out StrictCombatSnapshot state) ||
                !state.OwnsPistol || !state.Equipped) return false;
            StrictCombatLocalWeapon? source = _equipmentRecoverySource;
            if (source == null && !_localLife.TryReadStashedEquipment(out source)) return false;
            if (!ReferenceEquals(source!.Owner, this) || !ReferenceEquals(source.Life, _nativeLifeBarrier) || !source.MatchesEquipmentBinding(in binding)) return false;
            status = StrictCombatEquipmentStatus.Busy;
            if (!StrictCombatEquipmentCleanupPump.TryRetain(this, _ownerThreadId)) return false;
            ClearWeaponInput(); ClearWeaponShots();
            _equipmentOperation = new StrictCombatEquipmentOperation(source, in binding, in state);
            status = _equipmentOperation.Advance();
            return status is StrictCombatEquipmentStatus.Pending or StrictCombatEquipmentStatus.Equipped;
        }
        catch (Exception) { _equipmentOperation?.RequestCancellation(); status = _equipmentOperation?.Status ?? StrictCombatEquipmentStatus.UnsupportedContext; return false; }
        finally { _updatingEquipment = false; }
    }

    public StrictCombatEquipmentStatus UpdateLocalEquipment()
    {
        if (Environment.CurrentManagedThreadId != _ownerThreadId) return StrictCombatEquipmentStatus.WrongThread;
        if (EquipmentMutationBusy()) return StrictCombatEquipmentStatus.Busy;
        if (_equipmentOperation == null) return StrictCombatEquipmentStatus.Unavailable;
        _updatingEquipment = true;
        try { return _equipmentOperation.Advance(); }
        finally { _updatingEquipment = false; }
    }

    /// <summary>
    /// Cancellation is only requested; later UpdateLocalEquipment calls drive it to its end.
    /// </summary>
    public bool CancelLocalEquipment()
    {
        if (Environment.CurrentManagedThreadId != _ownerThreadId || _equipmentOperation is not { IsFinished: false }) return false;
        _equipmentOperation.RequestCancellation();
        ClearWeaponInput(); ClearWeaponShots();
        return true;
    }

    private bool EquipmentMutationBusy()
    {
        return _updatingEquipment || _readingWeaponInput || _projectingHealth || _projectingLife || _placingRespawn || _presentingWeapon || _projectingArmour || _projectingAmmunition;
    }

    internal bool IsEquipmentOperationCurrent(StrictCombatEquipmentOperation operation)
    {
        return Environment.CurrentManagedThreadId == _ownerThreadId && ReferenceEquals(operation, _equipmentOperation);
    }

    /// <summary>
    /// The adopted weapon is current while its barrier is live, owned here, representable by the
    /// operation's reservation, and held with current state.
    /// </summary>
    internal bool IsAdoptedEquipmentCurrent(StrictCombatEquipmentOperation operation)
    {
        StrictCombatWeaponBarrier? barrier = _nativeWeaponBarrier;
        return IsEquipmentOperationCurrent(operation) && operation.IsActive &&
            barrier != null && !barrier.IsRetired && ReferenceEquals(barrier.Owner, this) &&
            operation.Reservation.CanRepresent(barrier.Capture) &&
            TryRead(out StrictCombatBinding binding, out StrictCombatSnapshot state) &&
            barrier.Capture.IsHeldCurrent(in binding, in state, false);
    }

    /// <summary>
    /// Called by the operation during UpdateLocalEquipment. It captures the now held weapon,
    /// acquires a barrier for it, and projects ammunition with _projectingAmmunition set so
    /// IsCurrentAmmoProjection accepts the call. A failed projection retires the new barrier. On
    /// success the weapon becomes the recovery source for later equipment operations.
    /// </summary>
    internal bool TryAdoptEquipment(StrictCombatEquipmentOperation operation)
    {
        if (!_updatingEquipment || !IsEquipmentOperationCurrent(operation) || !operation.CanAdopt ||
            _projectingArmour || _projectingAmmunition ||
            !TryRead(out StrictCombatBinding binding, out StrictCombatSnapshot state) || !StrictCombatLocalWeapon.TryCapture(this, _nativeLifeBarrier, in binding, in state, out StrictCombatLocalWeapon? capture) ||
            !operation.Reservation.CanAdopt(capture) || !StrictCombatWeaponHooks.TryAcquire(capture, out StrictCombatWeaponBarrier? barrier, out StrictCombatWeaponStatus status)) return false;
        _nativeWeaponBarrier?.Retire();
        _nativeWeaponBarrier = barrier;
        ClearWeaponInput();
        ClearWeaponShots();
        _projectingAmmunition = true;
        try
        {
            StrictCombatAmmoProjectionStatus ammo = capture.ProjectAmmunition(
                this, barrier, in binding, in state,
                global::UnityEngine.Time.frameCount);
            if (ammo != StrictCombatAmmoProjectionStatus.Applied &&
                ammo != StrictCombatAmmoProjectionStatus.AlreadyCurrent)
            { barrier.Retire(); return false; }
            _equipmentRecoverySource = capture;
            _weaponInputStatus = StrictCombatWeaponInputStatus.Ready;
            return true;
        }
        finally { _projectingAmmunition = false; }
    }

    /// <summary>
    /// Null means the life update may go ahead. Otherwise the operation is cancelled and advanced
    /// once, and the life update waits (Busy) or reports MutationUncertain until it has returned.
    /// </summary>
    private StrictCombatLocalLifeStatus? PrepareEquipmentLifeTransition(in StrictCombatSnapshot state)
    {
        if (_equipmentOperation == null || _equipmentOperation.IsReturned) return null;
        if (state.LifeStage == StrictCombatLifeStage.Alive && !_equipmentOperation.IsUncertain) return null;
        _equipmentOperation.RequestCancellation();
        _updatingEquipment = true;
        try
        {
            StrictCombatEquipmentStatus status = _equipmentOperation.Advance();
            return status == StrictCombatEquipmentStatus.Returned ? null :
                status == StrictCombatEquipmentStatus.MutationUncertain
                ? StrictCombatLocalLifeStatus.MutationUncertain
                : StrictCombatLocalLifeStatus.Busy;
        }
        finally { _updatingEquipment = false; }
    }

    /// <summary>
    /// Projects server magazine state into the held weapon while _projectingAmmunition is set.
    /// Exceptions are reported as UnsupportedContext.
    /// </summary>
    public StrictCombatAmmoProjectionStatus ProjectLocalAmmunition()
    {
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
            return StrictCombatAmmoProjectionStatus.WrongThread;
        if (_updatingEquipment)
            return StrictCombatAmmoProjectionStatus.Busy;
        if (_projectingArmour || _projectingAmmunition ||
            _projectingHealth || _projectingLife || _placingRespawn ||
            _readingWeaponInput || _presentingWeapon)
            return StrictCombatAmmoProjectionStatus.Busy;
        _projectingAmmunition = true;
        try
        {
            if (!TryRead(out StrictCombatBinding binding, out StrictCombatSnapshot state))
                return StrictCombatAmmoProjectionStatus.Unavailable;
            StrictCombatWeaponBarrier? barrier = _nativeWeaponBarrier;
            if (barrier == null || barrier.IsRetired || !ReferenceEquals(barrier.Owner, this) ||
                !ReferenceEquals(barrier.Capture.Life, _nativeLifeBarrier) ||
                _nativeLifeBarrier.IsRetired)
                return StrictCombatAmmoProjectionStatus.BarrierRequired;
            if (state.LifeGeneration == 0 ||
                state.LifeGeneration != barrier.Capture.Life.LifeGeneration)
                return StrictCombatAmmoProjectionStatus.LifeChanged;
            if (!barrier.Capture.IsHeldCurrent(in binding, in state, false))
                return StrictCombatAmmoProjectionStatus.UnsupportedContext;
            int frame = Time.frameCount;
            return barrier.Capture.ProjectAmmunition(this, barrier, in binding, in state, frame);
        }
        catch (Exception) { return StrictCombatAmmoProjectionStatus.UnsupportedContext; }
        finally { _projectingAmmunition = false; }
    }
    /// <summary>
    /// Callback during ammunition projection. The snapshot check runs once more after
    /// IsHeldCurrent, so the answer reflects state after that native read.
    /// </summary>
    internal bool IsCurrentAmmoProjection(StrictCombatLocalWeapon capture,
        StrictCombatWeaponBarrier barrier, in StrictCombatBinding binding,
        in StrictCombatSnapshot state, int frame)
    {
        if (!_projectingAmmunition || Environment.CurrentManagedThreadId != _ownerThreadId ||
            !ReferenceEquals(barrier, _nativeWeaponBarrier) || barrier.IsRetired ||
            !ReferenceEquals(capture, barrier.Capture) ||
            !ReferenceEquals(barrier.Owner, this) ||
            !ReferenceEquals(capture.Life, _nativeLifeBarrier) ||
            capture.Life.IsRetired || !AmmoSnapshotMatches(in binding, in state, frame) ||
            !capture.IsHeldCurrent(in binding, in state, false)) return false;
        return AmmoSnapshotMatches(in binding, in state, frame);
    }
    /// <summary>
    /// Besides binding, revision and life, the magazine value must equal the current snapshot's and
    /// the frame must not have changed.
    /// </summary>
    private bool AmmoSnapshotMatches(in StrictCombatBinding binding,
        in StrictCombatSnapshot state, int frame)
    {
        return IsCurrent(out _) && _state.HasBinding && _state.HasSnapshot &&
            binding.SameBinding(_state.Binding) &&
            state.Revision == _state.Snapshot.Revision &&
            state.LifeGeneration == _state.Snapshot.LifeGeneration &&
            state.LifeGeneration != 0 &&
            state.LifeStage == StrictCombatLifeStage.Alive &&
            state.OwnsPistol && state.Equipped &&
            state.Magazine == _state.Snapshot.Magazine && Time.frameCount == frame;
    }
    public static StrictCombatRebreatherStatus PrepareNativeRebreatherBarrierForNextStart()
    { return StrictCombatRebreatherHooks.PrepareForNextStart(); }
    /// <summary>
    /// Uses _updatingEquipment as its busy flag. A different barrier from the hooks replaces and
    /// retires the held one.
    /// </summary>
    public bool TryAcquireNativeRebreatherBarrier(out StrictCombatRebreatherStatus status)
    {
        status = StrictCombatRebreatherStatus.WrongThread;
        if (Environment.CurrentManagedThreadId != _ownerThreadId) return false;
        status = StrictCombatRebreatherStatus.UnsupportedContext;
        if (_readingWeaponInput || _projectingHealth || _projectingLife || _placingRespawn || _presentingWeapon || _projectingArmour || _projectingAmmunition || _updatingEquipment) return false;
        _updatingEquipment = true;
        try
        {
            StrictCombatLifeBarrier? life = _nativeLifeBarrier;
            if (life == null || life.IsRetired || !ReferenceEquals(life.Owner, this) ||
                !ReferenceEquals(life.Player, _localPlayer) ||
                !TryRead(out StrictCombatBinding binding, out StrictCombatSnapshot state) ||
                state.LifeGeneration != life.LifeGeneration ||
                !StrictCombatLocalRebreather.TryCapture(this, life, in binding, in state,
                    out StrictCombatLocalRebreather? capture)) return false;
            if (!StrictCombatRebreatherHooks.TryAcquire(capture!, out StrictCombatRebreatherBarrier? barrier,
                out status)) return false;
            if (!ReferenceEquals(barrier, _nativeRebreatherBarrier))
            { _nativeRebreatherBarrier?.Retire(); _nativeRebreatherBarrier = barrier; }
            return true;
        }
        catch (Exception) { status = StrictCombatRebreatherStatus.Failed; return false; }
        finally { _updatingEquipment = false; }
    }
    /// <summary>
    /// Carries the rebreather barrier across a committed respawn. It needs provisioned owned
    /// rebreather air in an Alive state of the new life. A barrier already for this life is checked
    /// and kept. Otherwise a new capture must be able to retain the old native objects before
    /// StrictCombatRebreatherHooks.TryHandoff installs a replacement, and the replacement is
    /// retired if the checks after install fail.
    /// </summary>
    public bool TryHandoffNativeRebreatherBarrier(out StrictCombatRebreatherStatus status)
    {
        status = StrictCombatRebreatherStatus.WrongThread;
        if (Environment.CurrentManagedThreadId != _ownerThreadId) return false;
        status = StrictCombatRebreatherStatus.UnsupportedContext;
        if (_updatingEquipment || _projectingRebreather || _acquiringArmour || _readingArmour ||
            _projectingArmour || _projectingAmmunition || _projectingHealth || _projectingLife || _placingRespawn ||
            _readingWeaponInput || _presentingWeapon) return false;
        _updatingEquipment = true;
        StrictCombatRebreatherBarrier? replacement = null;
        bool mutationStarted = false;
        try
        {
            StrictCombatRebreatherBarrier? previous = _nativeRebreatherBarrier;
            StrictCombatLifeBarrier? life = _nativeLifeBarrier;
            if (previous == null || previous.IsRetired || !ReferenceEquals(previous.Owner, this) ||
                life == null || life.IsRetired || !ReferenceEquals(previous.Capture.Life, life) ||
                !ReferenceEquals(life.Owner, this) || !ReferenceEquals(life.Player, _localPlayer) ||
                !TryReadOwnedRebreather(out StrictCombatBinding binding,
                    out StrictCombatSnapshot state, out StrictCombatOwnedRebreatherState? air) ||
                air is null || !air.IsProvisioned || state.LifeStage != StrictCombatLifeStage.Alive ||
                state.LifeGeneration != life.LifeGeneration ||
                !HasCommittedNativeRespawn(_respawnRequest.LifeGeneration, in binding, in state))
                return false;
            int frame = Time.frameCount;
            if (previous.Capture.LifeGeneration == state.LifeGeneration)
            {
                if (!previous.Capture.IsCurrent(in binding, in state) ||
                    !RebreatherSnapshotMatches(in binding, in state, air, frame) || previous.IsRetired)
                    return false;
                status = StrictCombatRebreatherStatus.Success;
                return true;
            }
            if (previous.Capture.LifeGeneration != _respawnRequest.LifeGeneration ||
                !StrictCombatLocalRebreather.TryCapture(this, life, in binding, in state,
                    out StrictCombatLocalRebreather? candidate) ||
                !previous.Capture.CanRetainNativeForNextLife(candidate!)) return false;
            if (!StrictCombatRebreatherHooks.TryHandoff(this, previous, candidate!, air,
                in binding, in state, frame, out replacement, out status))
            { replacement?.Retire(); return false; }
            _nativeRebreatherBarrier = replacement;
            mutationStarted = true;
            if (replacement.IsRetired || !candidate!.IsCurrent(in binding, in state) ||
                !RebreatherSnapshotMatches(in binding, in state, air, frame) ||
                replacement.IsRetired)
            { replacement.Retire(); status = StrictCombatRebreatherStatus.UnsupportedContext; return false; }
            status = StrictCombatRebreatherStatus.Success;
            return true;
        }
        catch (Exception)
        {
            if (mutationStarted) replacement?.Retire();
            status = StrictCombatRebreatherStatus.Failed; return false;
        }
        finally { _updatingEquipment = false; }
    }
    /// <summary>
    /// Callback during the rebreather handoff, valid only under the handoff's _updatingEquipment
    /// without a rebreather projection.
    /// </summary>
    internal bool IsCurrentRebreatherHandoffContext(StrictCombatRebreatherBarrier previous,
        StrictCombatLocalRebreather candidate, StrictCombatOwnedRebreatherState owned,
        in StrictCombatBinding binding, in StrictCombatSnapshot state, int frame)
    {
        return _updatingEquipment && !_projectingRebreather &&
            Environment.CurrentManagedThreadId == _ownerThreadId &&
            previous != null && !previous.IsRetired && candidate != null &&
            ReferenceEquals(previous, _nativeRebreatherBarrier) &&
            ReferenceEquals(previous.Owner, this) &&
            ReferenceEquals(candidate.Owner, this) &&
            ReferenceEquals(candidate.Life, _nativeLifeBarrier) &&
            candidate.Life != null && !candidate.Life.IsRetired &&
            ReferenceEquals(candidate.Life.Player, _localPlayer) &&
            previous.Capture.CanRetainNativeForNextLife(candidate) &&
            HasCommittedNativeRespawn(previous.Capture.LifeGeneration, in binding, in state) &&
            RebreatherSnapshotMatches(in binding, in state, owned, frame) &&
            candidate.IsCurrent(in binding, in state) &&
            RebreatherSnapshotMatches(in binding, in state, owned, frame) &&
            !previous.IsRetired;
    }
    /// <summary>
    /// Same rule as TryReadOwnedArmour: accepted breathing is readable only for its exact binding,
    /// revision and life.
    /// </summary>
    public bool TryReadOwnedBreathing(out StrictCombatBinding binding,
        out StrictCombatSnapshot state, out StrictCombatOwnedBreathingState? breathing)
    {
        breathing = null;
        if (!TryRead(out binding, out state) || !_requiresBreathingReceipts ||
            _acceptedBreathing is not { } accepted ||
            !binding.SameBinding(in _acceptedBreathingBinding) ||
            state.Revision != _acceptedBreathingStateRevision ||
            state.LifeGeneration != _acceptedBreathingLife) return false;
        breathing = accepted;
        return true;
    }
    /// <summary>
    /// Reads a breathing receipt. Failing that, it reads a rebreather or armour fragment, which
    /// arrives without a breathing part. Parts are matched to the pending intent and added to the
    /// ShotPending or final assembly. A conflicting part retires the client.
    /// </summary>
    private bool TryReceiveBreathingReceipt(ReadOnlySpan<byte> payload,
        out StrictCombatReceipt receipt,
        out StrictCombatOwnedArmourState? armour,
        out StrictCombatOwnedRebreatherState? rebreather,
        out StrictCombatOwnedBreathingState? breathing,
        out bool ready)
    {
        receipt = default;
        armour = null;
        rebreather = null;
        breathing = null;
        ready = false;
        if (!_state.HasBinding || !_state.HasPendingRequest) return false;
        StrictCombatOwnedArmourState? armourPart = null;
        StrictCombatOwnedRebreatherState? rebreatherPart = null;
        StrictCombatReceipt candidate;
        StrictCombatOwnedBreathingState? breathingPart;
        if (!StrictCombatBreathingProtocol.TryReadReceipt(payload,
            out candidate, out breathingPart))
        {
            if (_requiresRebreatherReceipts)
            {
                if (!TryReceiveRebreatherReceipt(payload, out candidate,
                    out armourPart, out rebreatherPart, out bool partReady)) return false;
                if (!partReady) return true;
            }
            else if (_requiresArmourReceipts)
            {
                if (!TryReceiveArmourPage(payload, out candidate,
                    out armourPart, out bool partReady)) return false;
                if (!partReady) return true;
            }
            else return false;
        }
        StrictCombatIntent intent = _state.PendingIntent;
        if (candidate.Epoch != _state.Binding.Epoch ||
            candidate.Sequence != intent.Sequence ||
            candidate.Action != intent.Action ||
            candidate.RequestLifeGeneration != intent.LifeGeneration) return false;
        BreathingReceiptAssembly assembly = candidate.Result == StrictCombatResult.ShotPending
            ? _pendingBreathingReceipt
            : _finalBreathingReceipt;
        if (!assembly.TryAdd(in candidate, breathingPart, rebreatherPart, armourPart,
            _requiresRebreatherReceipts, _requiresArmourReceipts, out breathing,
            out rebreather, out armour, out ready)) { Retire(); return false; }
        if (ready) receipt = candidate;
        return true;
    }
    /// <summary>
    /// A newer revision for the same life must keep its capacity bit for bit. Older receipts, first
    /// values and values over an unprovisioned state pass. A false result makes TryReceive retire
    /// the client.
    /// </summary>
    private bool CanAcceptOwnedBreathing(in StrictCombatReceipt receipt,
        StrictCombatOwnedBreathingState? value)
    {
        if (value is null) return false;
        StrictCombatSnapshot snapshot = receipt.State;
        if (_state.HasSnapshot && snapshot.Revision < _state.Snapshot.Revision) return true;
        StrictCombatOwnedBreathingState? accepted = _acceptedBreathing;
        if (accepted is null || _acceptedBreathingLife != snapshot.LifeGeneration ||
            !accepted.IsProvisioned) return true;
        if (!value.IsProvisioned || value.Revision < accepted.Revision) return false;
        if (value.Revision == accepted.Revision) return accepted.SameContents(value);
        return BitConverter.DoubleToInt64Bits(value.Capacity) ==
            BitConverter.DoubleToInt64Bits(accepted.Capacity);
    }
    private void AcceptOwnedBreathing(in StrictCombatReceipt receipt,
        StrictCombatOwnedBreathingState? value)
    {
        if (!_state.HasSnapshot || _state.Snapshot.Revision != receipt.State.Revision ||
            _state.Snapshot.LifeGeneration != receipt.State.LifeGeneration) return;
        _acceptedBreathing = value;
        _acceptedBreathingBinding = _state.Binding;
        _acceptedBreathingStateRevision = receipt.State.Revision;
        _acceptedBreathingLife = receipt.State.LifeGeneration;
    }
    private void ResetBreathingFragments()
    {
        _pendingBreathingReceipt.Clear();
        _finalBreathingReceipt.Clear();
    }
    private void ResetOwnedBreathing()
    {
        ResetBreathingFragments();
        _acceptedBreathing = null;
        _acceptedBreathingBinding = default;
        _acceptedBreathingStateRevision = 0;
        _acceptedBreathingLife = 0;
    }
    public static StrictCombatBreathingStatus PrepareNativeBreathingBarrierForNextStart()
    {
        return StrictCombatLifeHooks.PrepareBreathingForNextStart();
    }
    /// <summary>
    /// Three entry points share AcquireNativeBreathing. Acquire needs no existing barrier.
    /// Take-over allows completed native activity and reports Busy instead of UnsupportedContext.
    /// Handoff needs a previous barrier from the respawned life.
    /// </summary>
    public bool TryAcquireNativeBreathingBarrier(out StrictCombatBreathingStatus status) =>
        AcquireNativeBreathing(false, false, out status);
    public bool TryTakeOverNativeBreathingBarrier(
        out StrictCombatBreathingStatus status) =>
        AcquireNativeBreathing(false, true, out status);
    public bool TryHandoffNativeBreathingBarrier(out StrictCombatBreathingStatus status) =>
        AcquireNativeBreathing(true, false, out status);

    private bool BreathingOperationBusy =>
        _updatingEquipment || _acquiringArmour || _readingArmour || _projectingArmour ||
        _projectingAmmunition || _projectingHealth || _projectingLife || _placingRespawn ||
        _readingWeaponInput || _presentingWeapon;

    /// <summary>
    /// Runs under _updatingEquipment. A barrier already for the current life succeeds, after a
    /// committed respawn check for handoff. Otherwise a previous barrier must exist exactly when
    /// handing off, native lung breathing must be alive, and the represented capacity must be
    /// finite and positive. The new barrier inherits the completed activity setting from its
    /// predecessor.
    /// </summary>
    private bool AcquireNativeBreathing(bool handoff, bool allowCompletedNativeActivity,
        out StrictCombatBreathingStatus status)
    {
        status = StrictCombatBreathingStatus.WrongThread;
        if (Environment.CurrentManagedThreadId != _ownerThreadId) return false;
        status = StrictCombatBreathingStatus.UnsupportedContext;
        if (BreathingOperationBusy)
        {
            if (allowCompletedNativeActivity)
                status = StrictCombatBreathingStatus.Busy;
            return false;
        }
        _updatingEquipment = true;
        StrictCombatBreathingBarrier? replacement = null;
        try
        {
            StrictCombatLifeBarrier? life = _nativeLifeBarrier;
            if (life == null || life.IsRetired || !IsCurrentNativeHealthOwner(life) ||
                !TryReadOwnedBreathing(out StrictCombatBinding binding,
                    out StrictCombatSnapshot state, out StrictCombatOwnedBreathingState? breathing) ||
                breathing is not { IsProvisioned: true } ||
                state.LifeStage != StrictCombatLifeStage.Alive ||
                state.LifeGeneration != life.LifeGeneration) return false;
            int frame = Time.frameCount;
            StrictCombatBreathingBarrier? previous = life.Breathing;
            if (previous != null && previous.LifeGeneration == state.LifeGeneration)
            {
                if (handoff && !HasCommittedNativeRespawn(
                    _respawnRequest.LifeGeneration, in binding, in state)) return false;
                if (!IsCurrentBreathingOperation(previous, in binding, in state, breathing, frame))
                    return false;
                status = StrictCombatBreathingStatus.Success;
                return true;
            }
            if ((previous != null) != handoff) return false;
            BreathingData? nativeAir = life.Vitals.LungBreathing;
            if (nativeAir is null || nativeAir.WasCollected) return false;
            float capacity = StrictCombatBreathingBarrier.Represent(breathing.Capacity);
            if (!float.IsFinite(capacity) || capacity <= 0f) return false;
            replacement = new StrictCombatBreathingBarrier(life, in binding, nativeAir,
                capacity, previous?.AllowsCompletedNativeActivity ?? allowCompletedNativeActivity);
            return StrictCombatLifeHooks.TryAcquireBreathing(replacement, previous,
                in binding, in state, breathing, frame, out status);
        }
        catch (Exception)
        {
            // The replacement is retired only if it had been installed on the life.
            if (replacement != null && ReferenceEquals(replacement.Life.Breathing, replacement))
                replacement.Retire();
            status = StrictCombatBreathingStatus.Failed; return false;
        }
        finally { _updatingEquipment = false; }
    }

    /// <summary>
    /// Projects owned breathing into the life's breathing barrier while _updatingEquipment is set,
    /// which BreathingContextCurrent requires.
    /// </summary>
    public StrictCombatBreathingProjectionStatus ProjectLocalBreathing()
    {
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
            return StrictCombatBreathingProjectionStatus.WrongThread;
        if (BreathingOperationBusy)
            return StrictCombatBreathingProjectionStatus.Busy;
        _updatingEquipment = true;
        try
        {
            if (!TryReadOwnedBreathing(out StrictCombatBinding binding,
                out StrictCombatSnapshot state, out StrictCombatOwnedBreathingState? breathing) ||
                breathing is not { IsProvisioned: true })
                return StrictCombatBreathingProjectionStatus.Unavailable;
            StrictCombatBreathingBarrier? barrier = _nativeLifeBarrier?.Breathing;
            if (barrier == null || barrier.IsRetired)
                return StrictCombatBreathingProjectionStatus.BarrierRequired;
            return barrier.Project(in binding, in state, breathing,
                global::UnityEngine.Time.frameCount);
        }
        catch (Exception) { return StrictCombatBreathingProjectionStatus.UnsupportedContext; }
        finally { _updatingEquipment = false; }
    }
    internal bool IsCurrentBreathingOperation(StrictCombatBreathingBarrier barrier,
        in StrictCombatBinding binding, in StrictCombatSnapshot state,
        StrictCombatOwnedBreathingState air, int frame)
    {
        return barrier is not null &&
            ReferenceEquals(barrier.Life.Breathing, barrier) &&
            BreathingContextCurrent(barrier, in binding, in state, air, frame);
    }
    /// <summary>
    /// The candidate is not installed yet, so the life must still hold the previous barrier, or
    /// none. A previous barrier must share native objects and binding with the candidate and be
    /// exactly one life behind through a committed respawn.
    /// </summary>
    internal bool IsCurrentBreathingAcquisition(StrictCombatBreathingBarrier candidate,
        StrictCombatBreathingBarrier? previous, in StrictCombatBinding binding,
        in StrictCombatSnapshot state, StrictCombatOwnedBreathingState air, int frame)
    {
        if (!BreathingContextCurrent(candidate, in binding, in state, air, frame) ||
            !ReferenceEquals(candidate.Life.Breathing, previous)) return false;
        return previous is null || (!previous.IsRetired && candidate.SameObjects(previous) &&
            previous.Binding.SameBinding(in binding) &&
            previous.LifeGeneration != 0 && previous.LifeGeneration != ulong.MaxValue &&
            state.LifeGeneration == previous.LifeGeneration + 1 &&
            HasCommittedNativeRespawn(previous.LifeGeneration, in binding, in state));
    }
    /// <summary>
    /// The snapshot is checked both before and after the native object check, so reading native
    /// objects cannot leave an outdated snapshot accepted.
    /// </summary>
    private bool BreathingContextCurrent(StrictCombatBreathingBarrier barrier,
        in StrictCombatBinding binding, in StrictCombatSnapshot state,
        StrictCombatOwnedBreathingState air, int frame)
    {
        return _updatingEquipment &&
            Environment.CurrentManagedThreadId == _ownerThreadId &&
            barrier is not null && ReferenceEquals(barrier.Owner, this) &&
            ReferenceEquals(barrier.Life, _nativeLifeBarrier) &&
            air is { IsProvisioned: true } &&
            barrier.Binding.SameBinding(in binding) &&
            state.LifeStage == StrictCombatLifeStage.Alive &&
            state.LifeGeneration == barrier.LifeGeneration &&
            barrier.Capacity == StrictCombatBreathingBarrier.Represent(air.Capacity) &&
            BreathingSnapshotCurrent(in binding, in state, air, frame) &&
            barrier.NativeObjectsCurrent() &&
            BreathingSnapshotCurrent(in binding, in state, air, frame);
    }
    /// <summary>
    /// air must still be the very object accepted now, for the same binding, revision and life,
    /// while alive and on the same frame.
    /// </summary>
    private bool BreathingSnapshotCurrent(in StrictCombatBinding binding,
        in StrictCombatSnapshot state, StrictCombatOwnedBreathingState air, int frame)
    {
        return TryReadOwnedBreathing(out StrictCombatBinding currentBinding,
            out StrictCombatSnapshot currentState,
            out StrictCombatOwnedBreathingState? currentAir) &&
            ReferenceEquals(air, currentAir) &&
            binding.SameBinding(in currentBinding) &&
            state.Revision == currentState.Revision &&
            state.LifeGeneration == currentState.LifeGeneration &&
            currentState.LifeStage == StrictCombatLifeStage.Alive &&
            global::UnityEngine.Time.frameCount == frame;
    }
    /// <summary>
    /// Blocked while a respawn is in progress or another native operation runs. The request names
    /// the owned rebreather revision it was based on.
    /// </summary>
    public bool TryRequestRebreatherRefill(StrictCombatRebreatherRefillMode mode,
        out StrictCombatRebreatherRefillRequest request)
    {
        request = default;
        if (!_requiresRebreatherReceipts || _projectingHealth || _projectingLife ||
            _placingRespawn || _presentingWeapon || _projectingArmour ||
            _projectingAmmunition || _updatingEquipment) return false;
        StrictCombatRespawnClientStatus respawn = _respawnStatus;
        if (respawn == StrictCombatRespawnClientStatus.Requested ||
            respawn == StrictCombatRespawnClientStatus.Offered ||
            respawn == StrictCombatRespawnClientStatus.Placed) return false;
        if (!IsCurrent(out long now) || !RebreatherRefillNegotiated() ||
            !TryReadOwnedRebreather(out _, out _, out StrictCombatOwnedRebreatherState? air) ||
            air is not { IsProvisioned: true } || !_state.TryBeginRebreather(mode, air.Revision, now, _requiresRebreatherProgress))
            return false;
        _lastRebreatherResponse = default;
        request = _state.PendingRebreatherRequest;
        return true;
    }
    public bool TryReadRebreatherRefillResponse(
        out StrictCombatRebreatherRefillResponse response)
    {
        response = default; if (!IsCurrent(out _) || !_lastRebreatherResponse.IsValid) return false;
        response = _lastRebreatherResponse; return true;
    }
    /// <summary>
    /// A response must agree with the negotiated progress mode. After it is accepted, all fragments
    /// are cleared and a ReadState request is queued to fetch the resulting state; if that cannot
    /// be queued the client retires.
    /// </summary>
    private bool AcceptRebreatherRefillResponse(in StrictCombatRebreatherRefillResponse response, long now)
    {
        if (response.Request.AllowsTimedProgress != _requiresRebreatherProgress ||
            !RebreatherRefillNegotiated()) return false;
        if (!_state.TryAcceptRebreatherResponse(in response, now)) return false;
        if (_state.IsRetired) { ReleaseLocalPlayer(); return true; }
        _lastRebreatherResponse = response;
        ResetArmourFragments();
        ResetRebreatherFragments();
        ResetBreathingFragments();
        if (!_state.TryBegin(StrictCombatAction.ReadState, now)) { Retire(); return false; }
        _lastObservation = now;
        return true;
    }
    private bool RebreatherRefillNegotiated()
    {
        return _requiresRebreatherReceipts && _peer.IsCurrent &&
            ClientEnrollment.TryRead(_peer, out EnrollmentSnapshot enrollment) == EnrollmentReadStatus.Success &&
            ReferenceEquals(enrollment.Peer, _peer) && enrollment.State == EnrollmentState.Enrolled &&
            HasCapabilities(enrollment, 4UL | 8UL | 256UL | 512UL);
    }
    /// <summary>
    /// Overload for IsCurrent, which passes in the enrollment it has already read; needs bits 4, 8,
    /// 256 and 512.
    /// </summary>
    private bool RebreatherRefillNegotiated(EnrollmentSnapshot enrollment)
    {
        return _requiresRebreatherReceipts && _peer.IsCurrent &&
            HasCapabilities(enrollment, 4UL | 8UL | 256UL | 512UL); }
    /// <summary>
    /// Like the refill request, and the owned rebreather must also carry a wear state.
    /// </summary>
    public bool TryRequestRebreatherWear(bool isWorn,
        out StrictCombatRebreatherWearRequest request)
    {
        request = default;
        if (!_requiresRebreatherWearReceipts) return false;
        if (_projectingHealth || _projectingLife || _placingRespawn || _projectingRebreather ||
            _presentingWeapon || _projectingArmour || _projectingAmmunition ||
            _updatingEquipment) return false;
        StrictCombatRespawnClientStatus respawn = _respawnStatus;
        if (respawn == StrictCombatRespawnClientStatus.Requested ||
            respawn == StrictCombatRespawnClientStatus.Offered ||
            respawn == StrictCombatRespawnClientStatus.Placed) return false;
        if (!IsCurrent(out long now) || !RebreatherWearNegotiated() ||
            !TryReadOwnedRebreather(out _, out _, out StrictCombatOwnedRebreatherState? air) ||
            air is not { IsProvisioned: true, HasWearState: true } ||
            !_state.TryBeginRebreatherWear(isWorn, air.Revision, now,
                _requiresRebreatherProgress)) return false;
        _lastRebreatherWearResponse = default;
        request = _state.PendingRebreatherWearRequest;
        return true;
    }
    public bool TryReadRebreatherWearResponse(
        out StrictCombatRebreatherWearResponse response)
    {
        response = default; if (!IsCurrent(out _) || !_lastRebreatherWearResponse.IsValid) return false;
        response = _lastRebreatherWearResponse; return true;
    }
    private bool AcceptRebreatherWearResponse(in StrictCombatRebreatherWearResponse response,
        long now)
    {
        // Same handling as AcceptRebreatherRefillResponse, for wear responses.
        if (response.Request.AllowsTimedProgress != _requiresRebreatherProgress ||
            !RebreatherWearNegotiated()) return false;
        if (!_state.TryAcceptRebreatherWearResponse(in response, now)) return false;
        if (_state.IsRetired) { ReleaseLocalPlayer(); return true; }
        _lastRebreatherWearResponse = response;
        ResetArmourFragments();
        ResetRebreatherFragments();
        ResetBreathingFragments();
        if (!_state.TryBegin(StrictCombatAction.ReadState, now)) { Retire(); return false; }
        _lastObservation = now;
        return true;
    }
    /// <summary>
    /// Needs bits 4, 8, 256 and 1024 both required and offered, on a peer without a server session.
    /// </summary>
    private bool RebreatherWearNegotiated()
    {
        return _requiresRebreatherWearReceipts && _peer.IsCurrent &&
            _peer.ServerSession == null &&
            ClientEnrollment.TryRead(_peer, out EnrollmentSnapshot enrollment) ==
                EnrollmentReadStatus.Success &&
            ReferenceEquals(enrollment.Peer, _peer) &&
            enrollment.State == EnrollmentState.Enrolled &&
            HasCapabilities(enrollment, 4UL | 8UL | 256UL | 1024UL);
    }
    private bool RebreatherWearNegotiated(EnrollmentSnapshot enrollment)
    { return _requiresRebreatherWearReceipts && _peer.IsCurrent &&
        HasCapabilities(enrollment, 4UL | 8UL | 256UL | 1024UL); }
    public bool TryReadOwnedRebreather(out StrictCombatBinding binding,
        out StrictCombatSnapshot state, out StrictCombatOwnedRebreatherState? rebreather)
    {
        rebreather = null;
        if (!TryRead(out binding, out state) || !_requiresRebreatherReceipts || _acceptedRebreather is not { } accepted ||
            !binding.SameBinding(in _acceptedRebreatherBinding) ||
            state.Revision != _acceptedRebreatherStateRevision ||
            state.LifeGeneration != _acceptedRebreatherLife) return false;
        rebreather = accepted; return true;
    }
    /// <summary>
    /// Reads a wear or plain rebreather receipt depending on the enrollment, or falls back to an
    /// armour page, and adds the part to the matching assembly. Conflicts retire the client.
    /// </summary>
    private bool TryReceiveRebreatherReceipt(ReadOnlySpan<byte> payload,
        out StrictCombatReceipt receipt, out StrictCombatOwnedArmourState? armour,
        out StrictCombatOwnedRebreatherState? rebreather, out bool ready)
    {
        receipt = default;
        armour = null;
        rebreather = null;
        ready = false;
        if (!_state.HasBinding || !_state.HasPendingRequest) return false;
        StrictCombatReceipt candidate;
        StrictCombatOwnedArmourState? armourPart = null;
        StrictCombatOwnedRebreatherState? rebreatherPart;
        if (!(_requiresRebreatherWearReceipts
            ? StrictCombatRebreatherProtocol.TryReadWearReceipt(payload, out candidate, out rebreatherPart)
            : StrictCombatRebreatherProtocol.TryReadReceipt(payload, out candidate, out rebreatherPart)))
        {
            if (!_requiresArmourReceipts || !TryReceiveArmourPage(payload, out candidate,
                out armourPart, out bool partReady)) return false;
            if (!partReady) return true;
        }
        StrictCombatIntent intent = _state.PendingIntent;
        if (candidate.Epoch != _state.Binding.Epoch || candidate.Sequence != intent.Sequence ||
            candidate.Action != intent.Action ||
            candidate.RequestLifeGeneration != intent.LifeGeneration) return false;
        RebreatherReceiptAssembly assembly = candidate.Result == StrictCombatResult.ShotPending
            ? _pendingRebreatherReceipt : _finalRebreatherReceipt;
        if (!assembly.TryAdd(in candidate, rebreatherPart, armourPart, _requiresArmourReceipts,
            out rebreather, out armour, out ready)) { Retire(); return false; }
        if (ready) receipt = candidate;
        return true;
    }
    /// <summary>
    /// A provisioned state must carry a wear state exactly when wear receipts are required. A newer
    /// revision in the same life must keep capacity bit for bit and must not lower
    /// LastRefillSequence.
    /// </summary>
    private bool CanAcceptOwnedRebreather(in StrictCombatReceipt receipt,
        StrictCombatOwnedRebreatherState? value)
    {
        if (value == null || value.IsProvisioned &&
            value.HasWearState != _requiresRebreatherWearReceipts) return false;
        StrictCombatSnapshot snapshot = receipt.State;
        if (_state.HasSnapshot && snapshot.Revision < _state.Snapshot.Revision) return true;
        StrictCombatOwnedRebreatherState? accepted = _acceptedRebreather;
        if (accepted is null || _acceptedRebreatherLife != snapshot.LifeGeneration ||
            !accepted.IsProvisioned)
            return true;
        if (!value.IsProvisioned || value.Revision < accepted.Revision) return false;
        if (value.Revision == accepted.Revision) return accepted.SameContents(value);
        return BitConverter.DoubleToInt64Bits(value.Capacity) ==
            BitConverter.DoubleToInt64Bits(accepted.Capacity) &&
            value.LastRefillSequence >= accepted.LastRefillSequence;
    }
    private void AcceptOwnedRebreather(in StrictCombatReceipt receipt, StrictCombatOwnedRebreatherState? value)
    {
        if (!_state.HasSnapshot || _state.Snapshot.Revision != receipt.State.Revision ||
            _state.Snapshot.LifeGeneration != receipt.State.LifeGeneration) return;
        _acceptedRebreather = value;
        _acceptedRebreatherBinding = _state.Binding;
        _acceptedRebreatherStateRevision = receipt.State.Revision;
        _acceptedRebreatherLife = receipt.State.LifeGeneration;
    }
    private void ResetRebreatherFragments()
    {
        _pendingRebreatherReceipt.Clear();
        _finalRebreatherReceipt.Clear();
    }
    private void ResetOwnedRebreather()
    {
        ResetRebreatherFragments();
        _acceptedRebreather = null;
        _acceptedRebreatherBinding = default;
        _acceptedRebreatherStateRevision = 0;
        _acceptedRebreatherLife = 0;
    }
    public StrictCombatRebreatherProjectionStatus ProjectLocalRebreather()
    { return ProjectLocalRebreather(false); }
    public StrictCombatRebreatherProjectionStatus ProjectLocalRebreatherActivation()
    { return ProjectLocalRebreather(true); }
    /// <summary>
    /// Sets three flags so hooks can confirm the context, and records whether activation is
    /// included, so IsCurrentRebreatherProjection can tell the two projection kinds apart.
    /// </summary>
    private StrictCombatRebreatherProjectionStatus ProjectLocalRebreather(bool includeActivation)
    {
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
            return StrictCombatRebreatherProjectionStatus.WrongThread;
        if (_projectingRebreather || _updatingEquipment || _projectingArmour ||
            _projectingAmmunition || _projectingHealth || _projectingLife || _placingRespawn ||
            _readingWeaponInput || _presentingWeapon) return StrictCombatRebreatherProjectionStatus.Busy;
        _projectingRebreather = true;
        _projectingRebreatherActivation = includeActivation;
        _updatingEquipment = true;
        try
        {
            if (!TryReadOwnedRebreather(out StrictCombatBinding binding,
                out StrictCombatSnapshot state, out StrictCombatOwnedRebreatherState? air) ||
                air is not { IsProvisioned: true })
                return StrictCombatRebreatherProjectionStatus.Unavailable;
            if (!RebreatherProjectionAllowed(air, includeActivation))
                return StrictCombatRebreatherProjectionStatus.UnsupportedContext;
            StrictCombatRebreatherBarrier? barrier = _nativeRebreatherBarrier;
            if (barrier == null || barrier.IsRetired || !ReferenceEquals(barrier.Owner, this) ||
                !ReferenceEquals(barrier.Capture.Life, _nativeLifeBarrier) ||
                _nativeLifeBarrier.IsRetired)
                return StrictCombatRebreatherProjectionStatus.BarrierRequired;
            if (state.LifeGeneration == 0 || state.LifeGeneration != barrier.Capture.LifeGeneration ||
                state.LifeGeneration != barrier.Capture.Life.LifeGeneration)
                return StrictCombatRebreatherProjectionStatus.LifeChanged;
            if (!barrier.Capture.IsCurrent(in binding, in state))
                return StrictCombatRebreatherProjectionStatus.UnsupportedContext;
            int frame = Time.frameCount;
            return includeActivation
                ? barrier.Capture.ProjectActivation(this, barrier, in binding, in state, air, frame)
                : barrier.Capture.ProjectAir(this, barrier, in binding, in state, air, frame);
        }
        catch (Exception) { return StrictCombatRebreatherProjectionStatus.UnsupportedContext; }
        finally
        {
            _updatingEquipment = false;
            _projectingRebreatherActivation = false;
            _projectingRebreather = false;
        }
    }
    internal bool IsCurrentRebreatherProjection(StrictCombatLocalRebreather capture,
        StrictCombatRebreatherBarrier barrier, in StrictCombatBinding binding,
        in StrictCombatSnapshot state, StrictCombatOwnedRebreatherState air, int frame,
        bool includeActivation = false)
    {
        if (!_projectingRebreather || !_updatingEquipment ||
            Environment.CurrentManagedThreadId != _ownerThreadId ||
            _projectingRebreatherActivation != includeActivation ||
            !ReferenceEquals(barrier, _nativeRebreatherBarrier) || barrier.IsRetired ||
            !ReferenceEquals(capture, barrier.Capture) ||
            !ReferenceEquals(barrier.Owner, this) ||
            !ReferenceEquals(capture.Life, _nativeLifeBarrier) || capture.Life.IsRetired ||
            !RebreatherProjectionAllowed(air, includeActivation) ||
            !RebreatherSnapshotMatches(in binding, in state, air, frame) ||
            !capture.IsCurrent(in binding, in state)) return false;
        return RebreatherSnapshotMatches(in binding, in state, air, frame);
    }
    /// <summary>
    /// With wear receipts required, air is projected only while the rebreather is worn. Activation
    /// is projected only with wear receipts and a wear state present.
    /// </summary>
    private bool RebreatherProjectionAllowed(
        StrictCombatOwnedRebreatherState? air, bool includeActivation)
    {
        return air is not null && (!includeActivation
            ? !_requiresRebreatherWearReceipts || air.HasWearState && air.IsWorn
            : _requiresRebreatherWearReceipts && air.HasWearState);
    }
    private bool RebreatherSnapshotMatches(in StrictCombatBinding binding,
        in StrictCombatSnapshot state, StrictCombatOwnedRebreatherState? air, int frame)
    {
        return TryReadOwnedRebreather(out StrictCombatBinding currentBinding,
            out StrictCombatSnapshot currentState, out StrictCombatOwnedRebreatherState? currentRebreather) &&
            ReferenceEquals(air, currentRebreather) && air.IsProvisioned &&
            binding.SameBinding(in currentBinding) &&
            state.Revision == currentState.Revision &&
            state.LifeGeneration == currentState.LifeGeneration &&
            state.LifeGeneration != 0 && state.LifeStage == StrictCombatLifeStage.Alive &&
            global::UnityEngine.Time.frameCount == frame;
    }
    private void RememberWeaponShot(StrictCombatWeaponBarrier owner,
        in StrictCombatBinding binding, in StrictCombatIntent intent, long started)
    {
        if (intent.Action != StrictCombatAction.Fire) return;
        _pendingWeaponShot = new StrictCombatLocalShot(owner, in binding, in intent, started);
    }
    /// <summary>
    /// A ShotPending result keeps waiting. Any final result clears the pending shot, and only
    /// Accepted on a client that is not retired makes it ready for presentation.
    /// </summary>
    private void ObserveWeaponReceipt(in StrictCombatReceipt receipt)
    {
        StrictCombatLocalShot? pending = _pendingWeaponShot;
        if (pending == null || !pending.Matches(in receipt)) return;
        if (receipt.Result == StrictCombatResult.ShotPending) return;
        _pendingWeaponShot = null;
        if (receipt.Result != StrictCombatResult.Accepted || _state.IsRetired) return;
        _readyWeaponShot = pending;
    }
    /// <summary>
    /// Takes the ready shot once, whatever the outcome. It expires 1000 ms after the input was
    /// buffered, or if the clock went backwards. Presentation runs with _presentingShot set, so
    /// IsCurrentShotPresentation accepts callbacks only for this shot. An exception retires the
    /// shot's weapon barrier.
    /// </summary>
    public StrictCombatShotPresentationStatus UpdateLocalShotPresentation()
    {
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
            return StrictCombatShotPresentationStatus.WrongThread;
        if (_projectingArmour || _projectingAmmunition || _updatingEquipment ||
            _presentingWeapon || _readingWeaponInput || _projectingHealth ||
            _projectingLife || _placingRespawn)
            return StrictCombatShotPresentationStatus.Busy;
        _presentingWeapon = true;
        try
        {
            if (!IsCurrent(out long now) || !TryRead(out StrictCombatBinding binding,
                out StrictCombatSnapshot state))
            { ClearWeaponShots(); return StrictCombatShotPresentationStatus.Unavailable; }
            StrictCombatLocalShot? shot = _readyWeaponShot;
            if (shot == null) return StrictCombatShotPresentationStatus.NoShot;
            _readyWeaponShot = null;
            long elapsed = Environment.TickCount64;
            if (elapsed < shot.Started || elapsed - shot.Started >= ShotPresentationLifetimeMs)
                return StrictCombatShotPresentationStatus.Expired;
            if (!IsCurrentShot(shot, in binding, in state))
                return StrictCombatShotPresentationStatus.ContextChanged;
            _presentingShot = shot;
            int frame = Time.frameCount;
            return shot.Owner.Capture.PresentShot(this, shot, in binding, in state, frame);
        }
        catch (Exception) { _presentingShot?.Owner.Retire(); return StrictCombatShotPresentationStatus.MutationUncertain; }
        finally { _presentingShot = null; _presentingWeapon = false; }
    }
    internal bool IsCurrentShotPresentation(StrictCombatLocalShot shot,
        in StrictCombatBinding binding, in StrictCombatSnapshot state, int frame)
    {
        return _presentingWeapon && ReferenceEquals(shot, _presentingShot) &&
            Environment.CurrentManagedThreadId == _ownerThreadId && IsCurrent(out _) &&
            _state.HasBinding && _state.HasSnapshot &&
            IsCurrentShot(shot, _state.Binding, _state.Snapshot) &&
            binding.SameBinding(_state.Binding) &&
            state.Revision == _state.Snapshot.Revision && Time.frameCount == frame &&
            shot.Owner.Capture.IsHeldCurrent(in binding, in state, false);
    }
    /// <summary>
    /// A shot is current only while its barrier is the live weapon barrier and the binding, life
    /// and alive, pistol owned and equipped state still hold.
    /// </summary>
    private bool IsCurrentShot(StrictCombatLocalShot shot,
        in StrictCombatBinding binding, in StrictCombatSnapshot state)
    {
        return ReferenceEquals(shot.Owner, _nativeWeaponBarrier) &&
            !shot.Owner.IsRetired && shot.Binding.SameBinding(in binding) &&
            shot.Intent.LifeGeneration == state.LifeGeneration &&
            state.LifeStage == StrictCombatLifeStage.Alive && state.OwnsPistol &&
            state.Equipped;
    }
    private void ClearWeaponShots()
    {
        _pendingWeaponShot = null;
        _readyWeaponShot = null;
    }
}
