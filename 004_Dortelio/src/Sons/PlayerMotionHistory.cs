/*
 * Keeps one player's recent predicted inputs in a 128-slot ring and reconciles them against
 * authoritative motion states with a two-phase correction. TryRecordPrediction appends strictly
 * increasing input sequences. TryPrepareCorrection finds the acknowledged input, measures position
 * and velocity offsets and issues a ticketed pending correction. TryCommitCorrection then drops
 * acknowledged inputs and shifts the rest by those offsets, while TryCancelCorrection only
 * releases the ticket. While a ticket is pending, recording, clearing and mode changes are
 * refused. Every call must come from the thread that built the instance, and Invalidate disables
 * it for good.
 */
using System;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>Correction sent to the client owner of one remote-controlled player.</summary>
public readonly record struct PlayerCorrection(
    Guid MigrationId, ulong Generation, ulong NetworkId, ulong Ticket,
    uint StateSequence, uint InputSequence, Vector3 PositionOffset, Vector3 VelocityOffset)
{
}

/// <summary>Retains only finite inputs that the committed state has not yet acknowledged.</summary>
public sealed class PlayerMotionHistory
{
    public const int Capacity = 128;

    private readonly Guid _migrationId;
    private readonly ulong _generation;
    private readonly ulong _networkId;
    private readonly Prediction[] _history = new Prediction[Capacity];
    /// <summary>
    /// The constructing thread is captured once; off-thread calls return false or WrongThread,
    /// except Invalidate, which throws.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;
    /// <summary>
    /// _head indexes the oldest live entry and _count is the number of live entries, so entry i
    /// lives at (_head + i) % Capacity.
    /// </summary>
    private int _head, _count;
    private uint _lastPrediction, _lastState, _lastAcknowledgement;
    private uint _movementTransitionSequence;
    private bool _hasMovementMode;
    private ulong _nextTicket;
    /// <summary>
    /// A nonzero Ticket marks an outstanding correction; tickets start at 1, so default means none.
    /// </summary>
    private PlayerCorrection _pending;
    private bool _invalidated;

    /// <summary>Creates isolated history for exactly one migrated-player instance.</summary>
    public PlayerMotionHistory(Guid migrationId, ulong generation, ulong networkId)
    {
        if (migrationId == Guid.Empty || generation == 0 || networkId == 0)
            throw new ArgumentException("A complete migrated-player identity is required.");
        _migrationId = migrationId;
        _generation = generation;
        _networkId = networkId;
    }
    internal bool TryBeginMode(uint transitionSequence)
    {
        // The transition sequence must strictly increase. Predictions are cleared because inputs
        // from the old mode cannot be compared with states from the new one. Afterwards every
        // state must carry this exact transition sequence.
        if (Environment.CurrentManagedThreadId != _thread || _invalidated || _pending.Ticket != 0 || transitionSequence <= _movementTransitionSequence || !TryClearPredictions()) return false;
        _movementTransitionSequence = transitionSequence; _hasMovementMode = true; return true;
    }
    internal bool TryClearPredictions()
    {
        if (Environment.CurrentManagedThreadId != _thread || _invalidated || _pending.Ticket != 0) return false;
        // _lastPrediction is kept, so inputs recorded after a clear must still exceed the last
        // sequence recorded before it.
        Array.Clear(_history); _head = _count = 0; return true;
    }
    internal bool ContainsPrediction(uint sequence) => Environment.CurrentManagedThreadId == _thread && !_invalidated && sequence != 0 && FindPredictionOffset(sequence) >= 0;
    private int FindPredictionOffset(uint sequence)
    {
        // The scan runs from oldest to newest. For example, with _head 126 and _count 4, offset 3
        // is slot 1.
        for (int i = 0; i < _count; i++) if (_history[(_head + i) % Capacity].Sequence == sequence) return i;
        return -1;
    }

    /// <summary>Appends exactly one game-thread input, replacing the oldest item at capacity.</summary>
    public bool TryRecordPrediction(uint inputSequence, Vector3 position, Vector3 velocity)
        => RecordPrediction(inputSequence, position, velocity, null);
    /// <summary>Appends input and its exact movement mode, replacing the oldest item at capacity.</summary>
    public bool TryRecordPrediction(uint inputSequence, Vector3 position, Vector3 velocity, PlayerMotionFlags flags)
        => PlayerBridgeProtocol.IsValidFlags(flags) && RecordPrediction(inputSequence, position, velocity, flags);
    private bool RecordPrediction(uint inputSequence, Vector3 position, Vector3 velocity, PlayerMotionFlags? flags)
    {
        // Sequences must strictly increase but may skip values, and zero is never stored, so
        // ContainsPrediction can reject zero up front.
        if (Environment.CurrentManagedThreadId != _thread || _invalidated || _pending.Ticket != 0 || inputSequence == 0 ||
            inputSequence <= _lastPrediction || !Finite(position) || !Finite(velocity)) return false;
        int slot = (_head + _count) % Capacity;
        // At capacity, slot equals _head, so the oldest entry is overwritten and _head advances;
        // for example, _head 5 with a full ring writes slot 5 and moves _head to 6.
        if (_count == Capacity) _head = (_head + 1) % Capacity; else _count++;
        _history[slot] = new(inputSequence, position, velocity, flags);
        _lastPrediction = inputSequence;
        return true;
    }

    /// <summary>Aligns matching history. Matching states are constant; diverging states become offsets.</summary>
    public PlayerCorrectionStatus TryPrepareCorrection(
        PlayerMotionState state, float maximumPositionCorrection,
        float maximumVelocityCorrection, out PlayerCorrection correction)
    {
        correction = default;
        if (Environment.CurrentManagedThreadId != _thread) return PlayerCorrectionStatus.WrongThread;
        if (_invalidated) return PlayerCorrectionStatus.Unavailable;
        if (_pending.Ticket != 0) return PlayerCorrectionStatus.CorrectionPending;
        Span<byte> exact = stackalloc byte[PlayerBridgeProtocol.StateLength];
        // Serializing the state into a stack buffer is used as a validity check; the limits must
        // be finite and non-negative.
        if (state.MigrationId != _migrationId || state.Generation != _generation || state.NetworkId != _networkId ||
            !float.IsFinite(maximumPositionCorrection) || maximumPositionCorrection < 0 ||
            !float.IsFinite(maximumVelocityCorrection) || maximumVelocityCorrection < 0 ||
            !PlayerBridgeProtocol.TryWriteState(state, exact, out int bytes)) return PlayerCorrectionStatus.InvalidState;
        // Both the state sequence and its acknowledged input must advance past the last committed
        // correction.
        if (state.Sequence <= _lastState || state.InputSequence <= _lastAcknowledgement) return PlayerCorrectionStatus.StaleState;
        if (_hasMovementMode && state.MovementTransitionSequence != _movementTransitionSequence)
            return PlayerCorrectionStatus.StaleState;
        int offset = FindPredictionOffset(state.InputSequence);
        if (offset < 0) return PlayerCorrectionStatus.HistoryUnavailable;
        var acknowledged = _history[(_head + offset) % Capacity];
        // Inputs recorded without flags skip the mode comparison.
        if (acknowledged.Flags is { } recorded && recorded != state.Flags) return PlayerCorrectionStatus.ResynchronizationRequired;
        var positionOffset = Subtract(state.Position, acknowledged.Position);
        var velocityOffset = Subtract(state.Velocity, acknowledged.Velocity);
        if (!Within(positionOffset, maximumPositionCorrection) || !Within(velocityOffset, maximumVelocityCorrection))
            return PlayerCorrectionStatus.ResynchronizationRequired;
        // Later inputs receive the same offsets at commit, so each shifted value must stay finite,
        // and a nonzero offset cannot be carried across a change of movement flags.
        for (int i = offset + 1; i < _count; i++)
        {
            var later = _history[(_head + i) % Capacity];
            // && binds tighter than ||, so the flag test and the two finiteness tests are
            // independent reasons to resynchronize.
            if (acknowledged.Flags is not null && later.Flags != acknowledged.Flags &&
                    (!IsZero(positionOffset) || !IsZero(velocityOffset)) ||
                !Finite(Add(later.Position, positionOffset)) || !Finite(Add(later.Velocity, velocityOffset)))
                return PlayerCorrectionStatus.ResynchronizationRequired;
        }
        // The ticket counter never wraps; once exhausted, this instance can no longer prepare
        // corrections.
        if (_nextTicket == ulong.MaxValue) return PlayerCorrectionStatus.Unavailable;
        correction = _pending = new(_migrationId, _generation, _networkId, ++_nextTicket, state.Sequence,
            state.InputSequence, positionOffset, velocityOffset);
        return PlayerCorrectionStatus.Prepared;
    }
    /// <summary>Publishes a successful client handoff atomically. The handle is deliberately one-shot.</summary>
    public bool TryCommitCorrection(PlayerCorrection correction)
    {
        // Record equality compares every field, so only the exact prepared value, including its
        // ticket, is accepted.
        if (Environment.CurrentManagedThreadId != _thread || _invalidated || _pending.Ticket == 0 || !correction.Equals(_pending))
            return false;
        // This removes the acknowledged input and everything older. For example, ring sequences
        // 10, 11, 12 committed with input 11 leave only 12.
        while (_count > 0 && _history[_head].Sequence <= correction.InputSequence)
        {
            _history[_head] = default; _head = (_head + 1) % Capacity; _count--;
        }
        for (int i = 0; i < _count; i++)
        {
            int slot = (_head + i) % Capacity; var value = _history[slot];
            _history[slot] = new(value.Sequence, Add(value.Position, correction.PositionOffset),
                Add(value.Velocity, correction.VelocityOffset), value.Flags);
        }
        // Recording both sequences makes a repeated or older state stale on the next prepare.
        _lastState = correction.StateSequence; _lastAcknowledgement = correction.InputSequence; _pending = default;
        return true;
    }
    /// <summary>Releases the ticket after a failed or abandoned client transaction.</summary>
    public bool TryCancelCorrection(PlayerCorrection correction)
    {
        if (Environment.CurrentManagedThreadId != _thread || _invalidated || _pending.Ticket == 0 || !correction.Equals(_pending))
            return false;
        // History and sequence marks are untouched, and the spent ticket number is not reused.
        _pending = default; return true;
    }
    public void Invalidate()
    {
        if (Environment.CurrentManagedThreadId != _thread)
            throw new InvalidOperationException("Invalidate prediction history on its game thread.");
        // There is no way to reset the flag, so every later call fails.
        _invalidated = true; Array.Clear(_history); _head = _count = 0; _pending = default;
    }
    private static Vector3 Add(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    private static Vector3 Subtract(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    private static bool IsZero(Vector3 value) => value.x == 0f && value.y == 0f && value.z == 0f;
    private static bool Finite(Vector3 value) => float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
    /// <summary>
    /// Squared length is compared in double to avoid float overflow. For example, offset (3, 4, 0)
    /// against limit 5 gives 25 ≤ 25, which passes.
    /// </summary>
    private static bool Within(Vector3 value, float limit) => Finite(value) && (double)value.x * value.x + (double)value.y * value.y + (double)value.z * value.z <= (double)limit * limit;
    /// <summary>
    /// Flags is null for inputs recorded through the overload without flags.
    /// </summary>
    private readonly record struct Prediction(uint Sequence, Vector3 Position, Vector3 Velocity, PlayerMotionFlags? Flags);
}

/// <summary>Validated thresholds and feedback limits supplied by client owners.</summary>
public readonly record struct PlayerClientCorrectionLimits(float Position, float Velocity, float Clearance)
{
}
