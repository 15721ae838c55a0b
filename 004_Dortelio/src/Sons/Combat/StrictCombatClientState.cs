/*
 * Tracks one client's combat exchange with the server: the routed binding, the last accepted
 * server snapshot and at most one pending request, which is a combat intent, a rebreather refill
 * or a rebreather wear change. A caller accepts a binding, starts a request with a TryBegin
 * method, repeatedly takes it for sending with the matching TryTake method, and finishes it with
 * the matching TryAccept method, which either advances that kind's sequence or retires the state.
 * Every entry point first goes through TryObserveTime, which enforces a non-decreasing clock and
 * retires a request that has been pending too long. The three request kinds share
 * HasPendingRequest and the retry fields, so starting one blocks the others. Retirement is
 * one-way: nothing here clears IsRetired, so every later Try call returns false.
 */
using System;

namespace Dortelio.Sons.Combat;

/// <summary>
/// Accepts only the exact already-authenticated continuity routed to this client and its one pending exchange.
/// </summary>
internal sealed class StrictCombatClientState
{
    /// <summary>
    /// Measured from the TryBegin call, not from the first send, and checked in TryObserveTime for
    /// all three request kinds.
    /// </summary>
    private const long RequestTimeoutMs = 8_000;
    private const long RetryIntervalMs = 500;
    /// <summary>
    /// After this many sends the TryTake methods return false, but the request stays pending until
    /// the timeout retires it. At 500 ms pacing, eight sends can finish 3500 ms after the first,
    /// well inside the 8000 ms limit.
    /// </summary>
    private const int MaximumAttempts = 8;

    /// <summary>
    /// One counter per request kind, starting at 1. Each is reset by a new binding and advanced
    /// only after a terminal result for its kind.
    /// </summary>
    private ulong _nextSequence = 1;
    private ulong _nextRebreatherSequence = 1;
    private ulong _nextRebreatherWearSequence = 1;
    /// <summary>
    /// High-water mark of observed time; a smaller nowMs is rejected.
    /// </summary>
    private long _lastNowMs;
    /// <summary>
    /// These three fields are shared by whichever request kind is pending.
    /// </summary>
    private long _requestStartedMs;
    private long _lastOutboundMs;
    private int _attempts;
    private StrictCombatIntent _pending;
    private StrictCombatRebreatherRefillRequest _pendingRebreather;
    private StrictCombatRebreatherWearRequest _pendingRebreatherWear;

    internal bool IsRetired { get; private set; }
    internal bool HasBinding { get; private set; }
    internal bool HasPendingRequest { get; private set; }
    internal bool HasSnapshot { get; private set; }
    internal StrictCombatBinding Binding { get; private set; }
    internal StrictCombatSnapshot Snapshot { get; private set; }
    internal StrictCombatIntent PendingIntent => _pending;

    /// <summary>
    /// Lets the caller run the clock and timeout check without any exchange; false means retired, a
    /// backward clock or a timeout that just retired the state.
    /// </summary>
    internal bool Tick(long nowMs)
    {
        return TryObserveTime(nowMs);
    }

    internal bool TryAcceptBinding(in StrictCombatBinding binding, long nowMs)
    {
        var validBinding = StrictCombatProtocol.IsValidBinding(in binding);
        // TryObserveTime runs first, so even an invalid binding advances the clock and can trigger
        // a timeout retirement.
        if (!TryObserveTime(nowMs) || !validBinding)
        {
            return false;
        }

        // Example with the stored generation 3 and epoch 10: generation 2 is ignored; generation 3
        // with identical fields is accepted without any reset; generation 3 with other fields
        // retires; generation 4 with epoch 10 retires; generation 4 with epoch 11 replaces the
        // binding.
        if (HasBinding)
        {
            if (binding.Generation < Binding.Generation)
            {
                return false;
            }

            if (binding.Generation == Binding.Generation)
            {
                if (binding.SameBinding(Binding))
                {
                    return true;
                }

                Retire();
                return false;
            }

            if (binding.Epoch == Binding.Epoch)
            {
                Retire();
                return false;
            }
        }

        // A replacement binding drops any pending request, all sequences and the snapshot, so the
        // next combat request can only be ReadState.
        ClearPending();
        _nextSequence = 1;
        _nextRebreatherSequence = 1;
        _nextRebreatherWearSequence = 1;
        Snapshot = default;
        HasSnapshot = false;
        Binding = binding;
        HasBinding = true;
        return true;
    }

    internal bool TryBegin(
        StrictCombatAction action,
        long nowMs,
        float directionX = 0.0f,
        float directionY = 0.0f,
        float directionZ = 0.0f)
    {
        if (!TryObserveTime(nowMs) || !HasBinding || HasPendingRequest)
        {
            return false;
        }

        // Only ReadState may run before a snapshot exists or while its life generation is 0; it
        // always carries life generation 0.
        if (action != StrictCombatAction.ReadState &&
            (!HasSnapshot || Snapshot.LifeGeneration == 0))
        {
            return false;
        }

        var lifeGeneration = action == StrictCombatAction.ReadState
            ? 0
            : Snapshot.LifeGeneration;
        var intent = new StrictCombatIntent(
            Binding.Epoch,
            _nextSequence,
            lifeGeneration,
            action,
            directionX,
            directionY,
            directionZ);
        // Rejected intents leave no pending request and consume no sequence number.
        if (!intent.IsValid)
        {
            return false;
        }

        _pending = intent;
        _requestStartedMs = nowMs;
        // Zero attempts lets the first TryTakeOutbound send immediately, ignoring the retry
        // interval.
        _lastOutboundMs = 0;
        _attempts = 0;
        HasPendingRequest = true;
        return true;
    }

    internal bool TryTakeOutbound(long nowMs, out StrictCombatIntent intent)
    {
        intent = default;
        // The same intent with the same sequence is returned on every retry. Example: a send at
        // 1000 allows the next at 1500 or later.
        if (!TryObserveTime(nowMs) ||
            !HasPendingRequest ||
            HasPendingRebreatherRequest ||
            HasPendingRebreatherWearRequest ||
            _attempts >= MaximumAttempts ||
            (_attempts > 0 && nowMs - _lastOutboundMs < RetryIntervalMs))
        {
            return false;
        }

        _attempts++;
        _lastOutboundMs = nowMs;
        intent = _pending;
        return true;
    }

    internal bool TryAcceptReceipt(in StrictCombatReceipt receipt, long nowMs)
    {
        // A receipt must echo the pending intent's epoch, sequence, action and life generation
        // exactly; anything else is ignored without changing state.
        if (!TryObserveTime(nowMs) ||
            !HasBinding ||
            !HasPendingRequest ||
            HasPendingRebreatherRequest ||
            HasPendingRebreatherWearRequest ||
            receipt.Epoch != Binding.Epoch ||
            receipt.Sequence != _pending.Sequence ||
            receipt.Action != _pending.Action ||
            receipt.RequestLifeGeneration != _pending.LifeGeneration ||
            !StrictCombatProtocol.IsValidReceipt(in receipt))
        {
            return false;
        }

        var state = receipt.State;
        // A newer revision, or the first snapshot, is stored unless it breaks life ordering: a
        // lower life generation, a non-Alive snapshot becoming Alive, or Dead leaving Dead within
        // the same generation. Such a receipt retires the state and returns false. A return to
        // Alive can only come through TryAcceptRespawnOutcome.
        if (!HasSnapshot || state.Revision > Snapshot.Revision)
        {
            if (HasSnapshot &&
                (state.LifeGeneration < Snapshot.LifeGeneration ||
                    (Snapshot.LifeStage != StrictCombatLifeStage.Alive &&
                        state.LifeStage == StrictCombatLifeStage.Alive) ||
                    (state.LifeGeneration == Snapshot.LifeGeneration &&
                        Snapshot.LifeStage == StrictCombatLifeStage.Dead &&
                        state.LifeStage != StrictCombatLifeStage.Dead)))
            {
                Retire();
                return false;
            }

            Snapshot = state;
            HasSnapshot = true;
        }
        else if (state.Revision == Snapshot.Revision)
        {
            if (state.OwnsPistol != Snapshot.OwnsPistol ||
                state.Equipped != Snapshot.Equipped ||
                state.Magazine != Snapshot.Magazine ||
                state.Reserve != Snapshot.Reserve ||
                state.ReloadRounds != Snapshot.ReloadRounds ||
                state.LifeStage != Snapshot.LifeStage ||
                state.LifeGeneration != Snapshot.LifeGeneration ||
                BitConverter.SingleToInt32Bits(state.Health) != BitConverter.SingleToInt32Bits(Snapshot.Health) ||
                BitConverter.SingleToInt32Bits(state.MaximumHealth) != BitConverter.SingleToInt32Bits(Snapshot.MaximumHealth))
            {
                Retire();
                return true;
            }

            MergeSnapshotTimers(in state);
        }

        switch (receipt.Result)
        {
            // The request stays pending with the same sequence, so sends and further receipts for
            // it continue.
            case StrictCombatResult.ShotPending:
                return true;
            // Terminal results, including refusals, end the request. At ulong.MaxValue the state
            // retires instead of wrapping to 0.
            case StrictCombatResult.Accepted:
            case StrictCombatResult.NoWeapon:
            case StrictCombatResult.NotEquipped:
            case StrictCombatResult.EmptyMagazine:
            case StrictCombatResult.AlreadyReloading:
            case StrictCombatResult.MagazineFull:
            case StrictCombatResult.NoReserve:
            case StrictCombatResult.Cooldown:
            case StrictCombatResult.EffectFailed:
            case StrictCombatResult.Incapacitated:
            case StrictCombatResult.StaleLife:
            case StrictCombatResult.NotReady:
                ClearPending();
                if (_nextSequence == ulong.MaxValue)
                {
                    Retire();
                }
                else
                {
                    _nextSequence++;
                }

                return true;
            // These results mean the two sides disagree about the exchange itself, so the state
            // retires.
            case StrictCombatResult.InvalidIntent:
            case StrictCombatResult.OutOfOrder:
            case StrictCombatResult.Conflict:
            case StrictCombatResult.StaleSequence:
            case StrictCombatResult.Busy:
            case StrictCombatResult.Retired:
                Retire();
                return true;
            // An unknown result leaves the request pending and returns false, although the
            // snapshot may already have been updated above.
            default:
                return false;
        }
    }

    internal bool TryAcceptRespawnOutcome(in StrictCombatRespawnOutcome outcome, long nowMs)
    {
        // Needs no pending combat intent, but is refused while either rebreather request is
        // pending. Only committed outcomes for the current binding count.
        if (!TryObserveTime(nowMs) ||
            !HasBinding ||
            !HasSnapshot ||
            HasPendingRebreatherRequest ||
            HasPendingRebreatherWearRequest ||
            !outcome.IsValid ||
            outcome.Result != StrictCombatRespawnResult.Committed ||
            !outcome.Request.Binding.SameBinding(Binding))
        {
            return false;
        }

        var state = outcome.State;
        // A respawn from the Dead life the request names, with a newer revision, replaces the
        // snapshot wholesale. This is the one path here that bypasses the life-ordering checks in
        // TryAcceptReceipt.
        if (Snapshot.LifeGeneration == outcome.Request.LifeGeneration &&
            Snapshot.LifeStage == StrictCombatLifeStage.Dead &&
            state.Revision > Snapshot.Revision)
        {
            Snapshot = state;
            return true;
        }

        // Otherwise the outcome must describe the current life and must not be newer than the
        // stored snapshot.
        if (Snapshot.LifeGeneration != state.LifeGeneration || Snapshot.Revision < state.Revision)
        {
            return false;
        }

        // An older revision is already superseded and is accepted as a no-op.
        if (Snapshot.Revision > state.Revision)
        {
            return true;
        }

        // LifeGeneration is left out because it was already matched above. Unlike in
        // TryAcceptReceipt, a mismatch here is rejected without retiring.
        if (state.OwnsPistol != Snapshot.OwnsPistol ||
            state.Equipped != Snapshot.Equipped ||
            state.Magazine != Snapshot.Magazine ||
            state.Reserve != Snapshot.Reserve ||
            state.ReloadRounds != Snapshot.ReloadRounds ||
            state.LifeStage != Snapshot.LifeStage ||
            BitConverter.SingleToInt32Bits(state.Health) != BitConverter.SingleToInt32Bits(Snapshot.Health) ||
            BitConverter.SingleToInt32Bits(state.MaximumHealth) != BitConverter.SingleToInt32Bits(Snapshot.MaximumHealth))
        {
            return false;
        }

        MergeSnapshotTimers(in state);
        return true;
    }

    /// <summary>
    /// Used only after equal revisions with equal fields. Each countdown keeps the smaller value,
    /// so a late copy cannot lengthen a timer. Example: stored ReloadRemainingMs 300 and incoming
    /// 450 keep 300.
    /// </summary>
    private void MergeSnapshotTimers(in StrictCombatSnapshot state)
    {
        Snapshot = new StrictCombatSnapshot(
            state.Revision,
            state.OwnsPistol,
            state.Equipped,
            state.Magazine,
            state.Reserve,
            state.ReloadRounds,
            Math.Min(state.ReloadRemainingMs, Snapshot.ReloadRemainingMs),
            Math.Min(state.FireRemainingMs, Snapshot.FireRemainingMs),
            state.LifeStage,
            state.LifeGeneration,
            state.Health,
            state.MaximumHealth,
            Math.Min(state.DownedRemainingMs, Snapshot.DownedRemainingMs));
    }

    /// <summary>
    /// The binding and snapshot stay readable after retirement; only the pending request is
    /// dropped.
    /// </summary>
    internal void Retire()
    {
        IsRetired = true;
        ClearPending();
    }

    private bool TryObserveTime(long nowMs)
    {
        // Equal times are allowed, and negative times are always refused.
        if (IsRetired || nowMs < 0 || nowMs < _lastNowMs)
        {
            return false;
        }

        _lastNowMs = nowMs;
        // Example: a request begun at 1000 retires at the first observation at 9000 or later.
        if (HasPendingRequest && nowMs - _requestStartedMs >= RequestTimeoutMs)
        {
            Retire();
            return false;
        }

        return true;
    }

    /// <summary>
    /// All three request kinds and the shared retry fields are cleared together.
    /// </summary>
    private void ClearPending()
    {
        HasPendingRequest = false;
        HasPendingRebreatherRequest = false;
        HasPendingRebreatherWearRequest = false;
        _pending = default;
        _pendingRebreather = default;
        _pendingRebreatherWear = default;
        _requestStartedMs = 0;
        _lastOutboundMs = 0;
        _attempts = 0;
    }

    /// <summary>
    /// Set together with HasPendingRequest, which keeps combat sends and receipts blocked while a
    /// refill is pending.
    /// </summary>
    internal bool HasPendingRebreatherRequest { get; private set; }
    internal StrictCombatRebreatherRefillRequest PendingRebreatherRequest => _pendingRebreather;

    internal bool TryBeginRebreather(
        StrictCombatRebreatherRefillMode mode,
        ulong expectedRevision,
        long nowMs,
        bool allowsTimedProgress = false)
    {
        // Refills need an Alive snapshot with a nonzero life generation. The expected revision
        // comes from the caller, not from the snapshot.
        if (!TryObserveTime(nowMs) ||
            !HasBinding ||
            HasPendingRequest ||
            !HasSnapshot ||
            Snapshot.LifeStage != StrictCombatLifeStage.Alive ||
            Snapshot.LifeGeneration == 0)
        {
            return false;
        }

        var request = new StrictCombatRebreatherRefillRequest(
            Binding,
            _nextRebreatherSequence,
            Snapshot.LifeGeneration,
            expectedRevision,
            mode,
            allowsTimedProgress);
        if (!request.IsValid)
        {
            return false;
        }

        _pendingRebreather = request;
        _requestStartedMs = nowMs;
        _lastOutboundMs = 0;
        _attempts = 0;
        HasPendingRebreatherRequest = true;
        HasPendingRequest = true;
        return true;
    }

    internal bool TryTakeRebreatherOutbound(long nowMs, out StrictCombatRebreatherRefillRequest request)
    {
        request = default;
        // Same pacing and attempt limit as combat intents.
        if (!TryObserveTime(nowMs) ||
            !HasPendingRequest ||
            !HasPendingRebreatherRequest ||
            _attempts >= MaximumAttempts ||
            (_attempts > 0 && nowMs - _lastOutboundMs < RetryIntervalMs))
        {
            return false;
        }

        _attempts++;
        _lastOutboundMs = nowMs;
        request = _pendingRebreather;
        return true;
    }

    internal bool TryAcceptRebreatherResponse(in StrictCombatRebreatherRefillResponse response, long nowMs)
    {
        // SameRequest decides the match, and the snapshot is never touched by refill responses.
        if (!TryObserveTime(nowMs) ||
            !HasBinding ||
            !HasPendingRequest ||
            !HasPendingRebreatherRequest ||
            !response.IsValid ||
            !_pendingRebreather.SameRequest(response.Request))
        {
            return false;
        }

        switch (response.Result)
        {
            case StrictCombatRebreatherRefillResult.Accepted:
            case StrictCombatRebreatherRefillResult.Denied:
            case StrictCombatRebreatherRefillResult.StaleLife:
            case StrictCombatRebreatherRefillResult.StaleRevision:
            case StrictCombatRebreatherRefillResult.Incapacitated:
            case StrictCombatRebreatherRefillResult.Unavailable:
                ClearPending();
                // Same overflow rule as combat sequences: retire rather than wrap.
                if (_nextRebreatherSequence == ulong.MaxValue)
                {
                    Retire();
                }
                else
                {
                    _nextRebreatherSequence++;
                }
                return true;
            // As with combat receipts, these results retire the state.
            case StrictCombatRebreatherRefillResult.Conflict:
            case StrictCombatRebreatherRefillResult.StaleSequence:
            case StrictCombatRebreatherRefillResult.OutOfOrder:
                Retire();
                return true;
            default:
                return false;
        }
    }

    internal bool HasPendingRebreatherWearRequest { get; private set; }
    internal StrictCombatRebreatherWearRequest PendingRebreatherWearRequest => _pendingRebreatherWear;

    internal bool TryBeginRebreatherWear(bool isWorn, ulong expectedRevision, long nowMs, bool allowsTimedProgress = false)
    {
        // Same preconditions as a refill request: an Alive snapshot with a nonzero life
        // generation.
        if (!TryObserveTime(nowMs) ||
            !HasBinding ||
            HasPendingRequest ||
            !HasSnapshot ||
            Snapshot.LifeStage != StrictCombatLifeStage.Alive ||
            Snapshot.LifeGeneration == 0)
        {
            return false;
        }

        var request = new StrictCombatRebreatherWearRequest(
            Binding,
            _nextRebreatherWearSequence,
            Snapshot.LifeGeneration,
            expectedRevision,
            isWorn,
            allowsTimedProgress);
        if (!request.IsValid)
        {
            return false;
        }

        _pendingRebreatherWear = request;
        _requestStartedMs = nowMs;
        _lastOutboundMs = 0;
        _attempts = 0;
        HasPendingRebreatherWearRequest = true;
        HasPendingRequest = true;
        return true;
    }

    internal bool TryTakeRebreatherWearOutbound(long nowMs, out StrictCombatRebreatherWearRequest request)
    {
        request = default;
        // Same pacing and attempt limit as the other two request kinds.
        if (!TryObserveTime(nowMs) ||
            !HasPendingRequest ||
            !HasPendingRebreatherWearRequest ||
            _attempts >= MaximumAttempts ||
            (_attempts > 0 && nowMs - _lastOutboundMs < RetryIntervalMs))
        {
            return false;
        }

        _attempts++;
        _lastOutboundMs = nowMs;
        request = _pendingRebreatherWear;
        return true;
    }

    internal bool TryAcceptRebreatherWearResponse(in StrictCombatRebreatherWearResponse response, long nowMs)
    {
        // SameRequest decides the match, and wear responses never change the snapshot either.
        if (!TryObserveTime(nowMs) ||
            !HasBinding ||
            !HasPendingRequest ||
            !HasPendingRebreatherWearRequest ||
            !response.IsValid ||
            !_pendingRebreatherWear.SameRequest(response.Request))
        {
            return false;
        }

        switch (response.Result)
        {
            // Unchanged counts as a terminal outcome and advances the wear sequence like Accepted
            // does.
            case StrictCombatRebreatherWearResult.Accepted:
            case StrictCombatRebreatherWearResult.Unchanged:
            case StrictCombatRebreatherWearResult.Denied:
            case StrictCombatRebreatherWearResult.StaleLife:
            case StrictCombatRebreatherWearResult.StaleRevision:
            case StrictCombatRebreatherWearResult.Incapacitated:
            case StrictCombatRebreatherWearResult.Unavailable:
                ClearPending();
                if (_nextRebreatherWearSequence == ulong.MaxValue)
                {
                    Retire();
                }
                else
                {
                    _nextRebreatherWearSequence++;
                }
                return true;
            // These results retire the state rather than advancing the wear sequence.
            case StrictCombatRebreatherWearResult.Conflict:
            case StrictCombatRebreatherWearResult.StaleSequence:
            case StrictCombatRebreatherWearResult.OutOfOrder:
                Retire();
                return true;
            default:
                return false;
        }
    }
}
