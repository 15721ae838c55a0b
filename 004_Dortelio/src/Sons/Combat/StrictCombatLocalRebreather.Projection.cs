/*
 * Writes an owned rebreather air state into the live game objects. Capacity and current air go
 * into both the item's volume module and the player's breathing data, and in activation mode the
 * breathing active flag is written too. ProjectAir and ProjectActivation share one routine and
 * differ only in whether that flag is checked and written. After every read or write,
 * owner.IsCurrentRebreatherProjection is checked again, so a capture that stops being current
 * aborts at the next step. Once writing has begun, an abort or exception retires both barriers and
 * reports MutationUncertain, because the game fields may be partly changed. Earlier failures
 * return without retiring anything.
 */
using System;
using Sons.Gameplay;
using UnityEngine;

namespace Dortelio.Sons.Combat;

internal sealed partial class StrictCombatLocalRebreather
{
    internal StrictCombatRebreatherProjectionStatus ProjectAir(StrictCombatClient owner,
        StrictCombatRebreatherBarrier barrier, in StrictCombatBinding binding,
        in StrictCombatSnapshot state, StrictCombatOwnedRebreatherState air, int frame)
    {
        return Project(owner, barrier, in binding, in state, air, frame, false);
    }

    internal StrictCombatRebreatherProjectionStatus ProjectActivation(
        StrictCombatClient owner, StrictCombatRebreatherBarrier barrier,
        in StrictCombatBinding binding, in StrictCombatSnapshot state,
        StrictCombatOwnedRebreatherState air, int frame)
    {
        return Project(owner, barrier, in binding, in state, air, frame, true);
    }

    private StrictCombatRebreatherProjectionStatus Project(
        StrictCombatClient owner, StrictCombatRebreatherBarrier barrier,
        in StrictCombatBinding binding, in StrictCombatSnapshot state,
        StrictCombatOwnedRebreatherState air, int frame, bool includeActivation)
    {
        // Marks the point after which game fields may have been written; the catch block uses it
        // to choose between Failed and the retiring UncertainAir path.
        var crossed = false;
        try
        {
            if (!owner.IsCurrentRebreatherProjection(this, barrier, in binding, in state,
                    air, frame, includeActivation))
            {
                return StrictCombatRebreatherProjectionStatus.Unavailable;
            }
            // Rejects unprovisioned state, activation without wear state, any capacity outside (0,
            // float.MaxValue] and any air outside [0, capacity]; the IsFinite checks also turn
            // away NaN and infinities.
            if (!air.IsProvisioned
                || (includeActivation && !air.HasWearState)
                || !double.IsFinite(air.Capacity) || air.Capacity <= 0
                || air.Capacity > float.MaxValue || !double.IsFinite(air.Air)
                || air.Air < 0 || air.Air > air.Capacity)
            {
                return StrictCombatRebreatherProjectionStatus.UnsupportedContext;
            }
            // Casting a double to float rounds to nearest and can land above the double. Stepping
            // down one float value keeps the stored capacity at or below the owned one.
            var capacity = (float)air.Capacity;
            if (capacity > air.Capacity)
                capacity = MathF.BitDecrement(capacity);
            // A very small positive capacity can round or step down to zero, so it is rejected
            // again here.
            if (capacity <= 0)
                return StrictCombatRebreatherProjectionStatus.UnsupportedContext;
            var current = (float)air.Air;
            if (current > air.Air)
                current = MathF.BitDecrement(current);
            // Air and capacity are rounded separately, so the clamp keeps current no larger than
            // the capacity actually written.
            current = Math.Min(current, capacity);
            if (!owner.IsCurrentRebreatherProjection(this, barrier, in binding, in state,
                    air, frame, includeActivation))
            {
                return StrictCombatRebreatherProjectionStatus.Unavailable;
            }
            // If every field, and the flag in activation mode, already holds exactly these bits,
            // nothing is written and AlreadyCurrent is returned.
            var equivalent = AirFieldsMatch(capacity, current, includeActivation,
                air.IsWorn);
            if (!owner.IsCurrentRebreatherProjection(this, barrier, in binding, in state,
                    air, frame, includeActivation))
            {
                return StrictCombatRebreatherProjectionStatus.Unavailable;
            }
            if (equivalent)
                return StrictCombatRebreatherProjectionStatus.AlreadyCurrent;
            crossed = true;
            // An unworn rebreather has its active flag cleared before any volume is written. A
            // worn one is set active only after all four values are written and verified.
            if (includeActivation && !air.IsWorn)
            {
                Breathing.RebreatherIsActive = false;
                if (!owner.IsCurrentRebreatherProjection(this, barrier, in binding,
                        in state, air, frame, includeActivation))
                {
                    return UncertainAir(barrier);
                }
            }
            // Each backing-field write is followed by a currency check, so an abort leaves at most
            // the fields written so far.
            Module._MaxVolume_k__BackingField = capacity;
            if (!owner.IsCurrentRebreatherProjection(this, barrier, in binding, in state,
                    air, frame, includeActivation))
            {
                return UncertainAir(barrier);
            }
            Module._CurrentVolume_k__BackingField = current;
            if (!owner.IsCurrentRebreatherProjection(this, barrier, in binding, in state,
                    air, frame, includeActivation))
            {
                return UncertainAir(barrier);
            }
            Breathing.MaxRebreatherAirCapacity = capacity;
            if (!owner.IsCurrentRebreatherProjection(this, barrier, in binding, in state,
                    air, frame, includeActivation))
            {
                return UncertainAir(barrier);
            }
            Breathing.CurrentRebreatherAir = current;
            if (!owner.IsCurrentRebreatherProjection(this, barrier, in binding, in state,
                    air, frame, includeActivation))
            {
                return UncertainAir(barrier);
            }
            if (includeActivation && air.IsWorn)
            {
                // Reads back the four values without the flag, so the rebreather is never switched
                // active over a partial write.
                var activeStateMatched = AirFieldsMatch(capacity, current, false, false);
                if (!owner.IsCurrentRebreatherProjection(this, barrier, in binding,
                        in state, air, frame, includeActivation) || !activeStateMatched)
                {
                    return UncertainAir(barrier);
                }
                Breathing.RebreatherIsActive = true;
                if (!owner.IsCurrentRebreatherProjection(this, barrier, in binding,
                        in state, air, frame, includeActivation))
                {
                    return UncertainAir(barrier);
                }
            }
            // A final readback of all fields, plus the flag in activation mode, confirms the whole
            // projection took effect.
            var currentStateMatched = AirFieldsMatch(capacity, current, includeActivation,
                air.IsWorn);
            if (!owner.IsCurrentRebreatherProjection(this, barrier, in binding, in state,
                    air, frame, includeActivation) || !currentStateMatched)
            {
                return UncertainAir(barrier);
            }
            return StrictCombatRebreatherProjectionStatus.Applied;
        }
        catch (Exception)
        {
            // An exception before the first write means nothing changed, so it reports Failed.
            // After that point the state is unknown and both barriers are retired.
            return crossed
                ? UncertainAir(barrier)
                : StrictCombatRebreatherProjectionStatus.Failed;
        }
    }

    /// <summary>
    /// Compares raw bit patterns rather than float values, so +0 and -0 count as different. Returns
    /// true only when all four fields match and, if requested, the active flag equals isWorn.
    /// </summary>
    private bool AirFieldsMatch(float capacity, float current, bool includeActivation,
        bool isWorn)
    {
        var volumeCapacity = Module._MaxVolume_k__BackingField;
        var volumeCurrent = Module._CurrentVolume_k__BackingField;
        var breathingCapacity = Breathing.MaxRebreatherAirCapacity;
        var breathingCurrent = Breathing.CurrentRebreatherAir;
        var activationMatches = !includeActivation
            || Breathing.RebreatherIsActive == isWorn;
        var capacityBits = BitConverter.SingleToInt32Bits(capacity);
        var currentBits = BitConverter.SingleToInt32Bits(current);
        return (BitConverter.SingleToInt32Bits(volumeCapacity) == capacityBits
                && BitConverter.SingleToInt32Bits(volumeCurrent) == currentBits
                && BitConverter.SingleToInt32Bits(breathingCapacity) == capacityBits
                && BitConverter.SingleToInt32Bits(breathingCurrent) == currentBits)
            && activationMatches;
    }

    /// <summary>
    /// Retiring the rebreather barrier and the life barrier stops further use of both once a write
    /// may have been left half done.
    /// </summary>
    private StrictCombatRebreatherProjectionStatus UncertainAir(
        StrictCombatRebreatherBarrier barrier)
    {
        barrier.Retire();
        Life.Retire();
        return StrictCombatRebreatherProjectionStatus.MutationUncertain;
    }
}
