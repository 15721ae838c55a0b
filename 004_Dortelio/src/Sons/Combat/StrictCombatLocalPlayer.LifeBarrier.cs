/*
 * Writes server health into the local player's health stat and vitals. After every step it asks
 * the owner whether this projection is still current for this player, barrier, binding, state and
 * frame. Before any write, the method can return Unavailable, NativeStateUnavailable or
 * AlreadyCurrent, and nothing is changed. After a write has started, a lost check, a final
 * mismatch or an exception retires the barrier and reports MutationUncertain. The name list feeds
 * the pending-call test in the other part of this class.
 */
using System;
using global::Sons.StatSystem;
using Il2CppInterop.Runtime.InteropTypes;

namespace Dortelio.Sons.Combat;

internal sealed partial class StrictCombatLocalPlayer
{
    internal StrictCombatHealthProjectionStatus ProjectHealth(
        StrictCombatClient owner,
        StrictCombatLifeBarrier barrier,
        in StrictCombatBinding binding,
        in StrictCombatSnapshot state,
        int frame)
    {
        bool mutationStarted = false;
        try
        {
            if (!owner.IsCurrentHealthProjection(
                    this,
                    barrier,
                    in binding,
                    in state,
                    frame))
            {
                return StrictCombatHealthProjectionStatus.Unavailable;
            }
            // The native minimum must be finite and must not exceed the incoming health or
            // maximum. For example, min 0 with health 80 and max 100 passes, while a NaN min or a
            // min of 120 stops here untouched.
            float minimum = _health._min;
            if (!float.IsFinite(minimum) || minimum > state.Health
                || minimum > state.MaximumHealth)
            {
                return StrictCombatHealthProjectionStatus.NativeStateUnavailable;
            }
            // When the values already match, nothing is written. A final currency check then
            // chooses between AlreadyCurrent and Unavailable.
            if (HealthMatches(in state))
            {
                return owner.IsCurrentHealthProjection(
                        this,
                        barrier,
                        in binding,
                        in state,
                        frame)
                    ? StrictCombatHealthProjectionStatus.AlreadyCurrent
                    : StrictCombatHealthProjectionStatus.Unavailable;
            }
            if (!owner.IsCurrentHealthProjection(
                    this,
                    barrier,
                    in binding,
                    in state,
                    frame))
            {
                return StrictCombatHealthProjectionStatus.Unavailable;
            }
            // This is set before the first assignment, so the catch block reports uncertainty
            // instead of a clean failure once any field may have changed.
            mutationStarted = true;
            // A field is assigned only when its bits differ, so an unchanged maximum or current
            // value is not rewritten.
            if (!SameBits(_health._max, state.MaximumHealth))
            {
                _health._max = state.MaximumHealth;
            }
            if (!owner.IsCurrentHealthProjection(
                    this,
                    barrier,
                    in binding,
                    in state,
                    frame))
            {
                return Uncertain(barrier);
            }
            if (!SameBits(_health._currentValue, state.Health))
            {
                _health._currentValue = state.Health;
            }
            if (!owner.IsCurrentHealthProjection(
                    this,
                    barrier,
                    in binding,
                    in state,
                    frame))
            {
                return Uncertain(barrier);
            }
            // Target health is assigned without a prior comparison. The closing HealthMatches
            // read-back covers it.
            _vitals._targetHealth = state.Health;
            // The last gate re-reads all three fields, so a value changed between the writes and
            // this point is caught.
            if (!owner.IsCurrentHealthProjection(
                    this,
                    barrier,
                    in binding,
                    in state,
                    frame)
                || !HealthMatches(in state))
            {
                return Uncertain(barrier);
            }
            return StrictCombatHealthProjectionStatus.Applied;
        }
        catch (Exception)
        {
            return mutationStarted
                ? Uncertain(barrier)
                : StrictCombatHealthProjectionStatus.Failed;
        }
    }

    private bool HealthMatches(in StrictCombatSnapshot state)
    {
        return SameBits(_health._max, state.MaximumHealth)
            && SameBits(_health._currentValue, state.Health)
            && SameBits(_vitals._targetHealth, state.Health);
    }

    /// <summary>
    /// Compares raw IEEE bit patterns. A NaN equals an identically encoded NaN, while 0f and -0f
    /// differ because -0f has the sign bit set.
    /// </summary>
    private static bool SameBits(float first, float second)
    {
        return BitConverter.SingleToInt32Bits(first)
            == BitConverter.SingleToInt32Bits(second);
    }

    /// <summary>
    /// The barrier is retired before the result is returned, so every MutationUncertain result
    /// leaves its barrier retired.
    /// </summary>
    private static StrictCombatHealthProjectionStatus Uncertain(
        StrictCombatLifeBarrier barrier)
    {
        barrier.Retire();
        return StrictCombatHealthProjectionStatus.MutationUncertain;
    }
}

/// <summary>
/// TryGetLifeBarrierObjects checks each name with IsInvoking. While any of them is scheduled on the
/// player stats, no objects are handed out.
/// </summary>
internal static class StrictCombatLifePendingCalls
{
    internal static readonly string[] Names =
    {
        "CheckFirstDeathRoutine",
        "CheckFirstDeathRoutineNoPrompt",
        "KillPlayer",
        "EndDeathRoutine",
        "EndSwimmingDeathRoutine",
        "resetInjuredBool",
        "disablePlayerControl",
        "ResetHit",
    };
}
