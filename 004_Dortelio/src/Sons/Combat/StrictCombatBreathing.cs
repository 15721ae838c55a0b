/*
 * Holds immutable, validated snapshots of owned rebreather and lung-air values. A codec wraps the
 * 96-byte combat receipt in a 128-byte record that starts with a 32-byte breathing header. A
 * barrier pins one life's native stats, vitals and breathing objects by pointer, and its Project
 * pushes an owned air value into the native breathing object. Project asks the owning client
 * before and after each step whether the operation is still current. When a write may have landed
 * only in part, the barrier retires itself and its life barrier.
 */
using System;
using System.Buffers.Binary;
using Il2CppInterop.Runtime.InteropTypes;
using TheForest.Utils;

namespace Dortelio.Sons.Combat;

/// <summary>
/// Instances come only from Unprovisioned or TryCreate, so every provisioned instance has passed
/// the range checks in the private TryCreate.
/// </summary>
public sealed class StrictCombatOwnedRebreatherState
{
    /// <summary>
    /// Shared all-zero instance with IsProvisioned false; TryCreate always passes true, so this is
    /// the only unprovisioned value.
    /// </summary>
    public static StrictCombatOwnedRebreatherState Unprovisioned { get; } = new(
        false,
        0,
        0,
        0,
        0,
        StrictCombatRebreatherRefillMode.None,
        0,
        0,
        false,
        false);

    private StrictCombatOwnedRebreatherState(bool isProvisioned, ulong revision,
        double capacity, double air, int canisters,
        StrictCombatRebreatherRefillMode mode, double remaining,
        ulong lastSequence, bool hasWearState, bool isWorn)
    {
        IsProvisioned = isProvisioned;
        HasWearState = hasWearState;
        IsWorn = isWorn;
        Revision = revision;
        Capacity = capacity;
        // Folds negative zero into positive zero (-0.0 == 0 is true), because SameContents
        // compares raw bits and would otherwise treat 0.0 and -0.0 as different.
        Air = air == 0 ? 0 : air;
        Canisters = canisters;
        RefillMode = mode;
        RemainingRefillAir = remaining == 0 ? 0 : remaining;
        LastRefillSequence = lastSequence;
    }

    public bool IsProvisioned { get; }
    public bool HasWearState { get; }
    public bool IsWorn { get; }
    public ulong Revision { get; }
    public ulong LastRefillSequence { get; }
    public double Capacity { get; }
    public double Air { get; }
    public double RemainingRefillAir { get; }
    public int Canisters { get; }
    public StrictCombatRebreatherRefillMode RefillMode { get; }

    /// <summary>
    /// Builds a state that carries no wear information: HasWearState and IsWorn are both false.
    /// </summary>
    public static bool TryCreate(ulong revision, double capacity, double air,
        int canisters, StrictCombatRebreatherRefillMode mode,
        double remaining, ulong lastSequence,
        out StrictCombatOwnedRebreatherState state)
        => TryCreate(revision, capacity, air, canisters, mode, remaining,
            lastSequence, false, false, out state);

    /// <summary>
    /// Same checks as the overload above, but records HasWearState true with the given IsWorn.
    /// </summary>
    public static bool TryCreate(ulong revision, double capacity, double air,
        int canisters, StrictCombatRebreatherRefillMode mode,
        double remaining, ulong lastSequence, bool isWorn,
        out StrictCombatOwnedRebreatherState state)
        => TryCreate(revision, capacity, air, canisters, mode, remaining,
            lastSequence, true, isWorn, out state);

    private static bool TryCreate(ulong revision, double capacity, double air,
        int canisters, StrictCombatRebreatherRefillMode mode,
        double remaining, ulong lastSequence, bool hasWearState, bool isWorn,
        out StrictCombatOwnedRebreatherState state)
    {
        state = null;
        // Capacity must be finite and above zero, air finite within [0, capacity], canisters and
        // remaining non-negative, and the mode's integer value 0, 1 or 2. Mode 0 demands remaining
        // exactly 0; modes 1 and 2 demand remaining above 0, air strictly below capacity and a
        // nonzero lastSequence. Example: capacity 100, air 40, mode 1, remaining 60, sequence 7
        // passes, while air 100 or sequence 0 fails. Revision is not checked.
        if (!double.IsFinite(capacity) || capacity <= 0 || !double.IsFinite(air)
            || air < 0 || air > capacity || canisters < 0
            || !double.IsFinite(remaining) || remaining < 0
            || (int)mode is < 0 or > 2
            || ((int)mode == 0 ? remaining != 0
                : remaining <= 0 || air >= capacity
                || lastSequence == 0)) return false;
        state = new StrictCombatOwnedRebreatherState(true, revision,
            capacity, air, canisters, mode, remaining, lastSequence,
            hasWearState, isWorn);
        return true;
    }

    /// <summary>
    /// Field-by-field equality with doubles compared by bit pattern, which agrees with == here
    /// because the constructor removes -0.0 and TryCreate rejects NaN; null gives false.
    /// </summary>
    public bool SameContents(StrictCombatOwnedRebreatherState other)
    {
        return other != null
            && IsProvisioned == other.IsProvisioned
            && Revision == other.Revision
            && LastRefillSequence == other.LastRefillSequence
            && Canisters == other.Canisters
            && HasWearState == other.HasWearState
            && IsWorn == other.IsWorn
            && RefillMode == other.RefillMode
            && BitConverter.DoubleToInt64Bits(Capacity)
                == BitConverter.DoubleToInt64Bits(other.Capacity)
            && BitConverter.DoubleToInt64Bits(Air)
                == BitConverter.DoubleToInt64Bits(other.Air)
            && BitConverter.DoubleToInt64Bits(RemainingRefillAir)
                == BitConverter.DoubleToInt64Bits(other.RemainingRefillAir);
    }
}

/// <summary>
/// Immutable lung-air state with the same construction rule: either the Unprovisioned singleton or
/// a checked TryCreate.
/// </summary>
public sealed class StrictCombatOwnedBreathingState
{
    public static StrictCombatOwnedBreathingState Unprovisioned { get; } = new(
        false,
        0,
        0,
        0);

    private StrictCombatOwnedBreathingState(
        bool isProvisioned, ulong revision, double capacity, double air)
    {
        IsProvisioned = isProvisioned;
        Revision = revision;
        Capacity = capacity;
        // Same negative-zero folding as the rebreather state, for the bitwise comparison in
        // SameContents.
        Air = air == 0 ? 0 : air;
    }

    public bool IsProvisioned { get; }
    public ulong Revision { get; }
    public double Capacity { get; }
    public double Air { get; }

    public static bool TryCreate(ulong revision, double capacity, double air,
        out StrictCombatOwnedBreathingState state)
    {
        state = null;
        // Capacity must lie between float.Epsilon and float.MaxValue, the range of positive finite
        // floats, so it converts to a usable float capacity; air must be finite within [0,
        // capacity].
        if (!double.IsFinite(capacity)
            || capacity < float.Epsilon || capacity > float.MaxValue
            || !double.IsFinite(air) || air < 0 || air > capacity) return false;
        state = new StrictCombatOwnedBreathingState(true, revision, capacity, air);
        return true;
    }

    public bool SameContents(StrictCombatOwnedBreathingState other)
    {
        return other != null && IsProvisioned == other.IsProvisioned
            && Revision == other.Revision
            && BitConverter.DoubleToInt64Bits(Capacity)
                == BitConverter.DoubleToInt64Bits(other.Capacity)
            && BitConverter.DoubleToInt64Bits(Air)
                == BitConverter.DoubleToInt64Bits(other.Air);
    }
}

/// <summary>
/// Byte layout: 0–3 magic, 4 version, 5 provisioned flag (0 or 1), 6–7 zero, 8–15 revision, 16–23
/// capacity bits, 24–31 air bits, all little-endian, then the inner combat receipt at 32–127.
/// </summary>
public static class StrictCombatBreathingProtocol
{
    public const ulong Capability = 1UL << 12;
    public const ulong RequiredCapabilities = 0x100C;
    private const uint Magic = 0x4C42534DU;
    public const byte Version = 1;
    public const int ReceiptLength = 128;

    public static bool TryWriteReceipt(in StrictCombatReceipt receipt,
        StrictCombatOwnedBreathingState breathing, Span<byte> destination,
        out int written)
    {
        written = 0;
        // Provisioned breathing is only written beside a receipt with a nonzero life generation
        // and an initialized life stage; TryReadReceipt enforces the same rule, so what is written
        // here reads back.
        if (destination.Length < ReceiptLength || breathing == null
            || !StrictCombatProtocol.IsValidReceipt(receipt)
            || (breathing.IsProvisioned
                && (receipt.State.LifeGeneration == 0
                    || receipt.State.LifeStage == StrictCombatLifeStage.Uninitialized)))
            return false;
        var output = destination[..ReceiptLength];
        // Zeroing first leaves bytes 6–7 and, for unprovisioned breathing, the whole 8–31 range
        // zero, which the reader requires.
        output.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(output, Magic);
        output[4] = Version;
        if (breathing.IsProvisioned)
        {
            output[5] = 1;
            BinaryPrimitives.WriteUInt64LittleEndian(output[8..], breathing.Revision);
            BinaryPrimitives.WriteInt64LittleEndian(output[16..],
                BitConverter.DoubleToInt64Bits(breathing.Capacity));
            BinaryPrimitives.WriteInt64LittleEndian(output[24..],
                BitConverter.DoubleToInt64Bits(breathing.Air));
        }
        // The inner writer must fill exactly the remaining 96 bytes; on failure the destination
        // may already hold the header, but written stays 0.
        if (!StrictCombatProtocol.TryWriteReceipt(receipt, output[32..],
                out var innerWritten) || innerWritten != 96)
            return false;
        written = ReceiptLength;
        return true;
    }

    public static bool TryReadReceipt(ReadOnlySpan<byte> source,
        out StrictCombatReceipt receipt, out StrictCombatOwnedBreathingState breathing)
    {
        receipt = default;
        breathing = null;
        // Length must be exactly 128, not just at least 128, and the flag and reserved bytes must
        // hold their only legal values.
        if (source.Length != ReceiptLength
            || BinaryPrimitives.ReadUInt32LittleEndian(source) != Magic
            || source[4] != Version || source[5] > 1 || source[6] != 0 || source[7] != 0
            || !StrictCombatProtocol.TryReadReceipt(source[32..], out var parsed))
            return false;
        StrictCombatOwnedBreathingState state;
        if (source[5] == 0)
        {
            // An unprovisioned header must carry zeros in bytes 8–31, so each state has one
            // encoding; the shared Unprovisioned instance is returned.
            for (var index = 8; index < 32; index++)
                if (source[index] != 0) return false;
            state = StrictCombatOwnedBreathingState.Unprovisioned;
        }
        else if (parsed.State.LifeGeneration == 0
                 || parsed.State.LifeStage == StrictCombatLifeStage.Uninitialized
                 || !StrictCombatOwnedBreathingState.TryCreate(
                 BinaryPrimitives.ReadUInt64LittleEndian(source[8..]),
                 BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(source[16..])),
                 BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(source[24..])),
                 out state)) return false;
        receipt = parsed;
        breathing = state;
        return true;
    }
}

/// <summary>
/// Binds breathing projection to one life; the pointers captured at construction are later compared
/// with the live objects to notice when any of them has been replaced.
/// </summary>
internal sealed class StrictCombatBreathingBarrier
{
    /// <summary>
    /// 0 while usable, 1 once retired; set atomically and never cleared here.
    /// </summary>
    private int _retired;

    internal StrictCombatBreathingBarrier(StrictCombatLifeBarrier life,
        in StrictCombatBinding binding, BreathingData breathing, float capacity,
        bool allowsCompletedNativeActivity)
    {
        Life = life;
        Binding = binding;
        Breathing = breathing;
        StatsPointer = life.Stats.Pointer;
        VitalsPointer = life.Vitals.Pointer;
        BreathingPointer = breathing.Pointer;
        LifeGeneration = life.LifeGeneration;
        Capacity = capacity;
        AllowsCompletedNativeActivity = allowsCompletedNativeActivity;
    }

    internal StrictCombatLifeBarrier Life { get; }
    internal StrictCombatClient Owner => Life.Owner;
    internal StrictCombatBinding Binding { get; }
    internal BreathingData Breathing { get; }
    internal IntPtr StatsPointer { get; }
    internal IntPtr VitalsPointer { get; }
    internal IntPtr BreathingPointer { get; }
    internal ulong LifeGeneration { get; }
    internal float Capacity { get; }
    internal bool AllowsCompletedNativeActivity { get; }
    internal bool IsRetired => System.Threading.Volatile.Read(ref _retired) != 0;

    internal void Retire()
    {
        System.Threading.Interlocked.Exchange(ref _retired, 1);
    }

    /// <summary>
    /// True only while all of these hold: the barrier is not retired; the owner still treats Life
    /// as its current health owner; the life generation is unchanged and nonzero; the wrappers are
    /// alive and point at the captured objects; the local player's stats are that same object; and
    /// the player is alive, not downed, not respawning and not dead.
    /// </summary>
    internal bool NativeObjectsCurrent()
    {
        if (IsRetired || !Owner.IsCurrentNativeHealthOwner(Life)
            || Life.LifeGeneration != LifeGeneration || LifeGeneration == 0) return false;
        var lifeStats = Life.Stats;
        var lifeVitals = Life.Vitals;
        var localStats = LocalPlayer.Stats;
        if (lifeStats == null || lifeStats.WasCollected || !lifeStats
            || localStats == null || localStats.WasCollected || !localStats
            || lifeStats.Pointer != StatsPointer || localStats.Pointer != StatsPointer
            || lifeVitals == null || lifeVitals.WasCollected
            || lifeVitals.Pointer != VitalsPointer || Breathing == null
            || Breathing.WasCollected || Breathing.Pointer != BreathingPointer) return false;
        // Also checks the links between objects: stats must still refer to the captured vitals,
        // and vitals to the captured breathing object.
        var statsVitals = lifeStats._vitals;
        var breathing = lifeVitals.LungBreathing;
        return statsVitals != null && !statsVitals.WasCollected
            && statsVitals.Pointer == VitalsPointer
            && breathing != null && !breathing.WasCollected
            && breathing.Pointer == BreathingPointer
            && lifeStats._dyingState == PlayerStats.DyingState.Alive
            && !lifeStats._playerIsDowned && !lifeStats._respawning
            && !lifeVitals._hasDied;
    }

    /// <summary>
    /// Compares identity only: the same Life instance and the same three native pointers;
    /// generation, capacity and retirement are ignored.
    /// </summary>
    internal bool SameObjects(StrictCombatBreathingBarrier other)
    {
        return other != null && ReferenceEquals(Life, other.Life)
            && StatsPointer == other.StatsPointer
            && VitalsPointer == other.VitalsPointer
            && BreathingPointer == other.BreathingPointer;
    }

    /// <summary>
    /// Returns the largest float not above the value. Example: 0.1 casts to 0.100000001…, which is
    /// above 0.1, so it steps down one float to 0.099999994.
    /// </summary>
    internal static float Represent(double value)
    {
        var result = (float)value;
        return result <= value ? result : MathF.BitDecrement(result);
    }

    /// <summary>
    /// Before any write, a stale operation gives Unavailable and an exception gives
    /// InjectionFailed. After the first write, staleness, an exception or a failed read-back all go
    /// through Uncertain.
    /// </summary>
    internal StrictCombatBreathingProjectionStatus Project(in StrictCombatBinding binding,
        in StrictCombatSnapshot state, StrictCombatOwnedBreathingState air, int frame)
    {
        var startedMutation = false;
        try
        {
            if (!Owner.IsCurrentBreathingOperation(this, binding, state, air, frame))
                return StrictCombatBreathingProjectionStatus.Unavailable;
            // Rounding down and capping keep the written air at or below both the owned value and
            // Capacity; with owned air 120 and Capacity 100, 100 is written.
            var finalAir = Math.Min(Represent(air.Air), Capacity);
            var already = FieldsMatch(finalAir);
            if (!Owner.IsCurrentBreathingOperation(this, binding, state, air, frame))
                return StrictCombatBreathingProjectionStatus.Unavailable;
            // When all three native fields already hold the target bits, nothing is written.
            if (already) return StrictCombatBreathingProjectionStatus.AlreadyCurrent;
            startedMutation = true;
            // Capacity is written before air. MaxLungAirCapacityFinal is never written here, so
            // Applied also needs it to equal Capacity already.
            Breathing.MaxLungAirCapacity = Capacity;
            if (!Owner.IsCurrentBreathingOperation(this, binding, state, air, frame))
                return Uncertain();
            Breathing.CurrentLungAir = finalAir;
            // Read-back confirms that both writes hold before Applied is reported.
            already = FieldsMatch(finalAir);
            if (!Owner.IsCurrentBreathingOperation(this, binding, state, air, frame)
                || !already)
                return Uncertain();
            return StrictCombatBreathingProjectionStatus.Applied;
        }
        catch (Exception)
        {
            return startedMutation
                ? Uncertain()
                : StrictCombatBreathingProjectionStatus.InjectionFailed;
        }
    }

    /// <summary>
    /// Compares bit patterns, so 0f and -0f differ; both capacity fields must equal Capacity and
    /// the air field must equal the target.
    /// </summary>
    private bool FieldsMatch(float current)
    {
        var max = Breathing.MaxLungAirCapacity;
        var air = Breathing.CurrentLungAir;
        var final = Breathing.MaxLungAirCapacityFinal;
        var bits = BitConverter.SingleToInt32Bits(Capacity);
        return BitConverter.SingleToInt32Bits(max) == bits
            && BitConverter.SingleToInt32Bits(final) == bits
            && BitConverter.SingleToInt32Bits(air) == BitConverter.SingleToInt32Bits(current);
    }

    /// <summary>
    /// Retiring both barriers makes later NativeObjectsCurrent calls on this barrier return false.
    /// </summary>
    private StrictCombatBreathingProjectionStatus Uncertain()
    {
        Retire();
        Life.Retire();
        return StrictCombatBreathingProjectionStatus.MutationUncertain;
    }
}
