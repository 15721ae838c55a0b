/*
 * Defines the fixed-size little-endian wire format for combat traffic. A binding record ties an
 * epoch and generation to an actor and a reload time. An intent record carries one action with an
 * optional aim direction. A receipt record returns an action's result plus a full state snapshot.
 * Each writer validates its value before touching the buffer and fills exactly one record length;
 * each reader demands the exact length, a matching header and zeroed reserved bytes, then applies
 * the same validity rules. WriteHeader and TryReadHeader handle the 32-byte prefix of magic,
 * version, kind, epoch and sequence that all three record kinds share.
 */
using System.Buffers.Binary;

namespace Dortelio.Sons.Combat;

/// <summary>
/// One intent. The direction must be all-zero for every action except Fire, as IsValid enforces.
/// </summary>
public readonly struct StrictCombatIntent
{
    /// <summary>
    /// Leaves LifeGeneration at 0, which IsValid accepts only for ReadState; every other action
    /// needs the longer constructor.
    /// </summary>
    public StrictCombatIntent(
        Guid epoch,
        ulong sequence,
        StrictCombatAction action,
        float directionX = 0f,
        float directionY = 0f,
        float directionZ = 0f)
        : this(epoch, sequence, 0, action, directionX, directionY, directionZ)
    {
    }

    public StrictCombatIntent(
        Guid epoch,
        ulong sequence,
        ulong lifeGeneration,
        StrictCombatAction action,
        float directionX = 0f,
        float directionY = 0f,
        float directionZ = 0f)
    {
        Epoch = epoch;
        Sequence = sequence;
        LifeGeneration = lifeGeneration;
        Action = action;
        DirectionX = directionX;
        DirectionY = directionY;
        DirectionZ = directionZ;
    }

    public Guid Epoch { get; }
    public ulong Sequence { get; }
    public ulong LifeGeneration { get; }
    public StrictCombatAction Action { get; }
    public float DirectionX { get; }
    public float DirectionY { get; }
    public float DirectionZ { get; }

    /// <summary>
    /// The shape rules used by both TryWriteIntent and TryReadIntent: nonzero epoch and sequence,
    /// an action in the EquipPistol..Load range, and a life generation that is zero exactly when
    /// the action is ReadState.
    /// </summary>
    public bool IsValid
    {
        get
        {
            if (Epoch == Guid.Empty || Sequence == 0 ||
                Action < StrictCombatAction.EquipPistol || Action > StrictCombatAction.Load)
            {
                return false;
            }
            if (Action == StrictCombatAction.ReadState
                ? LifeGeneration != 0
                : LifeGeneration == 0)
            {
                return false;
            }
            // Non-Fire actions compare raw bits, so -0f (sign bit set) is rejected even though it
            // equals 0f; only positive zero leaves a valid pattern for an unused direction.
            if (Action != StrictCombatAction.Fire)
            {
                return BitConverter.SingleToInt32Bits(DirectionX) == 0 &&
                    BitConverter.SingleToInt32Bits(DirectionY) == 0 &&
                    BitConverter.SingleToInt32Bits(DirectionZ) == 0;
            }
            // Squares are summed in double so large components cannot overflow: x = 1e30f gives
            // 1e60, still finite, where float math would reach infinity. A NaN or infinite
            // component makes the sum non-finite and a zero vector gives 0, and both are rejected.
            // Any nonzero length passes, so the vector need not be normalized.
            double length = DirectionX * (double)DirectionX +
                DirectionY * (double)DirectionY +
                DirectionZ * (double)DirectionZ;
            return double.IsFinite(length) && length > 0;
        }
    }

    /// <summary>
    /// Field-by-field equality with directions compared by bit pattern, so 0f and -0f count as
    /// different requests, matching the exact bytes TryWriteIntent would emit.
    /// </summary>
    public bool SameRequest(in StrictCombatIntent other)
    {
        return Epoch == other.Epoch &&
            Sequence == other.Sequence &&
            LifeGeneration == other.LifeGeneration &&
            Action == other.Action &&
            BitConverter.SingleToInt32Bits(DirectionX) ==
                BitConverter.SingleToInt32Bits(other.DirectionX) &&
            BitConverter.SingleToInt32Bits(DirectionY) ==
                BitConverter.SingleToInt32Bits(other.DirectionY) &&
            BitConverter.SingleToInt32Bits(DirectionZ) ==
                BitConverter.SingleToInt32Bits(other.DirectionZ);
    }
}

/// <summary>
/// Plain carrier of one actor's combat and life state; all consistency rules for it live in
/// StrictCombatProtocol.IsValidReceipt.
/// </summary>
public readonly struct StrictCombatSnapshot
{
    public StrictCombatSnapshot(
        ulong revision,
        bool ownsPistol,
        bool equipped,
        int magazine,
        int reserve,
        int reloadRounds,
        uint reloadRemainingMs,
        uint fireRemainingMs,
        StrictCombatLifeStage lifeStage,
        ulong lifeGeneration,
        float health,
        float maximumHealth,
        uint downedRemainingMs)
    {
        Revision = revision;
        OwnsPistol = ownsPistol;
        Equipped = equipped;
        Magazine = magazine;
        Reserve = reserve;
        ReloadRounds = reloadRounds;
        ReloadRemainingMs = reloadRemainingMs;
        FireRemainingMs = fireRemainingMs;
        LifeStage = lifeStage;
        LifeGeneration = lifeGeneration;
        Health = health;
        MaximumHealth = maximumHealth;
        DownedRemainingMs = downedRemainingMs;
    }

    public ulong Revision { get; }
    public bool OwnsPistol { get; }
    public bool Equipped { get; }
    public int Magazine { get; }
    public int Reserve { get; }
    public int ReloadRounds { get; }
    public uint ReloadRemainingMs { get; }
    public uint FireRemainingMs { get; }
    public StrictCombatLifeStage LifeStage { get; }
    public ulong LifeGeneration { get; }
    public float Health { get; }
    public float MaximumHealth { get; }
    public uint DownedRemainingMs { get; }
}

/// <summary>
/// Pairs an epoch, sequence and action with a result and a state snapshot. IsValidReceipt compares
/// RequestLifeGeneration against State.LifeGeneration to tell current-life results from stale ones.
/// </summary>
public readonly struct StrictCombatReceipt
{
    /// <summary>
    /// Derives the request life generation: 0 for ReadState, otherwise the snapshot's own
    /// generation. That fits Accepted and ShotPending, but a StaleLife receipt built this way
    /// always fails IsValidReceipt, which needs the two generations to differ, so StaleLife needs
    /// the explicit constructor.
    /// </summary>
    public StrictCombatReceipt(
        Guid epoch,
        ulong sequence,
        StrictCombatAction action,
        StrictCombatResult result,
        StrictCombatSnapshot state)
        : this(
            epoch,
            sequence,
            action,
            result,
            action == StrictCombatAction.ReadState ? 0 : state.LifeGeneration,
            state)
    {
    }

    public StrictCombatReceipt(
        Guid epoch,
        ulong sequence,
        StrictCombatAction action,
        StrictCombatResult result,
        ulong requestLifeGeneration,
        StrictCombatSnapshot state)
    {
        Epoch = epoch;
        Sequence = sequence;
        Action = action;
        Result = result;
        RequestLifeGeneration = requestLifeGeneration;
        State = state;
    }

    public Guid Epoch { get; }
    public ulong Sequence { get; }
    public StrictCombatAction Action { get; }
    public StrictCombatResult Result { get; }
    public ulong RequestLifeGeneration { get; }
    public StrictCombatSnapshot State { get; }
}

/// <summary>
/// Binds an epoch and generation to one actor network id and a reload duration; every field must be
/// nonzero for IsValidBinding.
/// </summary>
public readonly struct StrictCombatBinding
{
    public StrictCombatBinding(
        Guid epoch,
        ulong generation,
        ulong actorNetworkId,
        uint reloadDurationMs)
    {
        Epoch = epoch;
        Generation = generation;
        ActorNetworkId = actorNetworkId;
        ReloadDurationMs = reloadDurationMs;
    }

    public Guid Epoch { get; }
    public ulong Generation { get; }
    public ulong ActorNetworkId { get; }
    public uint ReloadDurationMs { get; }

    /// <summary>
    /// Exact equality of all four fields; StrictCombatReadinessRequest.SameRequest relies on it.
    /// </summary>
    public bool SameBinding(in StrictCombatBinding other)
    {
        return Epoch == other.Epoch && Generation == other.Generation &&
            ActorNetworkId == other.ActorNetworkId &&
            ReloadDurationMs == other.ReloadDurationMs;
    }
}

public static class StrictCombatProtocol
{
    /// <summary>
    /// Feature bits 2 and 3; RequiredCapabilities combines them into 0b1100 (12).
    /// </summary>
    public const ulong Capability = 1UL << 2;
    public const ulong LifeBoundCapability = 1UL << 3;
    public const ulong RequiredCapabilities = Capability | LifeBoundCapability;
    /// <summary>
    /// Magic, Version and the kind byte fill header bytes 0-5, and any mismatch makes TryReadHeader
    /// reject the record.
    /// </summary>
    private const uint Magic = 0x4243134D;
    public const byte Version = 4;
    private const byte BindingKind = 1;
    private const byte IntentKind = 2;
    private const byte ReceiptKind = 3;

    /// <summary>
    /// Exact record sizes: readers require the source span to be exactly this long, while writers
    /// accept any larger destination and fill only the prefix.
    /// </summary>
    public const int BindingLength = 56;
    public const int IntentLength = 56;
    public const int ReceiptLength = 96;
    /// <summary>
    /// FireIntervalMs is written into every binding, must match on read, and caps FireRemainingMs
    /// in receipts; MagazineCapacity bounds Magazine and Magazine plus ReloadRounds.
    /// </summary>
    public const uint FireIntervalMs = 200;
    public const int MagazineCapacity = 12;

    /// <summary>
    /// Writes a 56-byte binding: header with sequence 0, actor id at 32, reload duration at 40,
    /// fire interval at 44 and generation at 48. On a short buffer or an invalid binding it returns
    /// false with written 0 and leaves the buffer untouched.
    /// </summary>
    public static bool TryWriteBinding(
        in StrictCombatBinding value,
        Span<byte> destination,
        out int written)
    {
        written = 0;
        if (destination.Length < BindingLength || !IsValidBinding(in value))
        {
            return false;
        }
        Span<byte> record = destination[..BindingLength];
        WriteHeader(record, BindingKind, value.Epoch, 0);
        BinaryPrimitives.WriteUInt64LittleEndian(record[32..], value.ActorNetworkId);
        BinaryPrimitives.WriteUInt32LittleEndian(record[40..], value.ReloadDurationMs);
        BinaryPrimitives.WriteUInt32LittleEndian(record[44..], FireIntervalMs);
        BinaryPrimitives.WriteUInt64LittleEndian(record[48..], value.Generation);
        written = BindingLength;
        return true;
    }

    public static bool TryReadBinding(
        ReadOnlySpan<byte> source,
        out StrictCombatBinding value)
    {
        value = default;
        // Sequence must be 0 and the stored fire interval must equal the local FireIntervalMs
        // constant, so a record carrying a different interval fails the read.
        if (!TryReadHeader(source, BindingLength, BindingKind, out Guid epoch, out ulong sequence) ||
            sequence != 0 ||
            BinaryPrimitives.ReadUInt32LittleEndian(source[44..]) != FireIntervalMs)
        {
            return false;
        }
        var candidate = new StrictCombatBinding(
            epoch,
            BinaryPrimitives.ReadUInt64LittleEndian(source[48..]),
            BinaryPrimitives.ReadUInt64LittleEndian(source[32..]),
            BinaryPrimitives.ReadUInt32LittleEndian(source[40..]));
        // Semantic checks run after decoding, so a zero generation, a zero actor id, or a reload
        // duration of 0 or above int.MaxValue is rejected just as on write.
        if (!IsValidBinding(in candidate))
        {
            return false;
        }
        value = candidate;
        return true;
    }

    /// <summary>
    /// Layout after the header: action byte at 32, three reserved zero bytes, direction bits at 36,
    /// 40 and 44, life generation at 48. Floats are stored as raw IEEE bit patterns so the reader
    /// recovers them exactly.
    /// </summary>
    public static bool TryWriteIntent(
        in StrictCombatIntent value,
        Span<byte> destination,
        out int written)
    {
        written = 0;
        if (destination.Length < IntentLength || !value.IsValid)
        {
            return false;
        }
        Span<byte> record = destination[..IntentLength];
        WriteHeader(record, IntentKind, value.Epoch, value.Sequence);
        record[32] = (byte)value.Action;
        BinaryPrimitives.WriteInt32LittleEndian(
            record[36..],
            BitConverter.SingleToInt32Bits(value.DirectionX));
        BinaryPrimitives.WriteInt32LittleEndian(
            record[40..],
            BitConverter.SingleToInt32Bits(value.DirectionY));
        BinaryPrimitives.WriteInt32LittleEndian(
            record[44..],
            BitConverter.SingleToInt32Bits(value.DirectionZ));
        BinaryPrimitives.WriteUInt64LittleEndian(
            record[48..],
            value.LifeGeneration);
        written = IntentLength;
        return true;
    }

    public static bool TryReadIntent(
        ReadOnlySpan<byte> source,
        out StrictCombatIntent value)
    {
        value = default;
        // Reserved bytes 33-35 must be zero; on the writing side, the Clear in WriteHeader leaves
        // them zero.
        if (!TryReadHeader(source, IntentLength, IntentKind, out Guid epoch, out ulong sequence) ||
            source[33] != 0 || source[34] != 0 || source[35] != 0)
        {
            return false;
        }
        // The action byte is cast without a range check here; IsValid below rejects anything
        // outside EquipPistol..Load.
        var candidate = new StrictCombatIntent(
            epoch,
            sequence,
            BinaryPrimitives.ReadUInt64LittleEndian(source[48..]),
            (StrictCombatAction)source[32],
            BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(source[36..])),
            BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(source[40..])),
            BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(source[44..])));
        if (!candidate.IsValid)
        {
            return false;
        }
        value = candidate;
        return true;
    }

    /// <summary>
    /// Packs the receipt after the header: action and result bytes, a flag byte, ammo counts,
    /// revision, timers, health bits, life generation, downed timer, life stage at 84 and the
    /// request's life generation at 88. Validation runs first, so nothing is written for an
    /// inconsistent receipt.
    /// </summary>
    public static bool TryWriteReceipt(
        in StrictCombatReceipt value,
        Span<byte> destination,
        out int written)
    {
        written = 0;
        if (destination.Length < ReceiptLength || !IsValidReceipt(in value))
        {
            return false;
        }
        Span<byte> record = destination[..ReceiptLength];
        WriteHeader(record, ReceiptKind, value.Epoch, value.Sequence);
        StrictCombatSnapshot state = value.State;
        record[32] = (byte)value.Action;
        record[33] = (byte)value.Result;
        // Flag bits: 0x01 owns pistol, 0x02 equipped, 0x04 reloading. The reload bit is derived
        // from ReloadRounds and duplicates it; TryReadReceipt requires the two to agree, so
        // ReloadRounds 3 with bit 0x04 clear is rejected.
        record[34] = (byte)((state.OwnsPistol ? 0x01 : 0) |
            (state.Equipped ? 0x02 : 0) |
            (state.ReloadRounds > 0 ? 0x04 : 0));
        BinaryPrimitives.WriteInt32LittleEndian(record[36..], state.Magazine);
        BinaryPrimitives.WriteInt32LittleEndian(record[40..], state.Reserve);
        BinaryPrimitives.WriteInt32LittleEndian(record[44..], state.ReloadRounds);
        BinaryPrimitives.WriteUInt64LittleEndian(record[48..], state.Revision);
        BinaryPrimitives.WriteUInt32LittleEndian(record[56..], state.ReloadRemainingMs);
        BinaryPrimitives.WriteUInt32LittleEndian(record[60..], state.FireRemainingMs);
        BinaryPrimitives.WriteInt32LittleEndian(record[64..], BitConverter.SingleToInt32Bits(state.Health));
        BinaryPrimitives.WriteInt32LittleEndian(record[68..], BitConverter.SingleToInt32Bits(state.MaximumHealth));
        BinaryPrimitives.WriteUInt64LittleEndian(record[72..], state.LifeGeneration);
        BinaryPrimitives.WriteUInt32LittleEndian(record[80..], state.DownedRemainingMs);
        record[84] = (byte)state.LifeStage;
        BinaryPrimitives.WriteUInt64LittleEndian(record[88..], value.RequestLifeGeneration);
        written = ReceiptLength;
        return true;
    }

    public static bool TryReadReceipt(
        ReadOnlySpan<byte> source,
        out StrictCombatReceipt value)
    {
        value = default;
        // Rejects unknown flag bits above 0x07 and nonzero reserved bytes 35 and 85-87 before
        // decoding anything.
        if (!TryReadHeader(source, ReceiptLength, ReceiptKind, out Guid epoch, out ulong sequence) ||
            (source[34] & ~0x07) != 0 || source[35] != 0 ||
            source[85] != 0 || source[86] != 0 || source[87] != 0)
        {
            return false;
        }

        byte flags = source[34];
        var state = new StrictCombatSnapshot(
            BinaryPrimitives.ReadUInt64LittleEndian(source[48..]),
            (flags & 0x01) != 0,
            (flags & 0x02) != 0,
            BinaryPrimitives.ReadInt32LittleEndian(source[36..]),
            BinaryPrimitives.ReadInt32LittleEndian(source[40..]),
            BinaryPrimitives.ReadInt32LittleEndian(source[44..]),
            BinaryPrimitives.ReadUInt32LittleEndian(source[56..]),
            BinaryPrimitives.ReadUInt32LittleEndian(source[60..]),
            (StrictCombatLifeStage)source[84],
            BinaryPrimitives.ReadUInt64LittleEndian(source[72..]),
            BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(source[64..])),
            BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(source[68..])),
            BinaryPrimitives.ReadUInt32LittleEndian(source[80..]));
        // Uses the explicit constructor so the request life generation is kept as read from bytes
        // 88-95 rather than derived from the snapshot.
        var candidate = new StrictCombatReceipt(
            epoch,
            sequence,
            (StrictCombatAction)source[32],
            (StrictCombatResult)source[33],
            BinaryPrimitives.ReadUInt64LittleEndian(source[88..]),
            state);
        if (((flags & 0x04) != 0) != (state.ReloadRounds > 0) ||
            !IsValidReceipt(in candidate))
        {
            return false;
        }
        value = candidate;
        return true;
    }

    /// <summary>
    /// Clears the whole record first so every reserved byte and gap is zero, as the readers
    /// require; then writes magic at 0, version at 4, kind at 5, epoch at 8-23 and sequence at
    /// 24-31, leaving bytes 6 and 7 zero. The Guid write targets an exact 16-byte slice, so its
    /// result is not checked.
    /// </summary>
    private static void WriteHeader(
        Span<byte> record,
        byte kind,
        Guid epoch,
        ulong sequence)
    {
        record.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(record, Magic);
        record[4] = Version;
        record[5] = kind;
        epoch.TryWriteBytes(record.Slice(8, 16));
        BinaryPrimitives.WriteUInt64LittleEndian(record[24..], sequence);
    }

    /// <summary>
    /// Requires an exact length, not a minimum, so trailing bytes cause rejection. It also rejects
    /// a bad magic, version or kind, nonzero bytes 6-7 and an empty epoch. The sequence is returned
    /// unchecked: the binding reader demands 0, while intents and receipts need nonzero through
    /// their validity checks.
    /// </summary>
    private static bool TryReadHeader(
        ReadOnlySpan<byte> source,
        int length,
        byte kind,
        out Guid epoch,
        out ulong sequence)
    {
        epoch = default;
        sequence = 0;
        if (source.Length != length ||
            BinaryPrimitives.ReadUInt32LittleEndian(source) != Magic ||
            source[4] != Version ||
            source[5] != kind ||
            source[6] != 0 || source[7] != 0)
        {
            return false;
        }
        epoch = new Guid(source.Slice(8, 16));
        sequence = BinaryPrimitives.ReadUInt64LittleEndian(source[24..]);
        return epoch != Guid.Empty;
    }

    /// <summary>
    /// The reload duration must lie in 1..int.MaxValue ms, keeping it within signed int range.
    /// </summary>
    public static bool IsValidBinding(in StrictCombatBinding value)
    {
        return value.Epoch != Guid.Empty &&
            value.Generation != 0 &&
            value.ActorNetworkId != 0 &&
            value.ReloadDurationMs > 0 &&
            value.ReloadDurationMs <= int.MaxValue;
    }

    /// <summary>
    /// Enforces every cross-field rule on a receipt; both TryWriteReceipt and TryReadReceipt call
    /// it, so an invalid receipt is neither written nor returned.
    /// </summary>
    public static bool IsValidReceipt(in StrictCombatReceipt value)
    {
        // ShotPending and EffectFailed are valid only as results of Fire.
        if (value.Epoch == Guid.Empty || value.Sequence == 0 ||
            value.Action < StrictCombatAction.EquipPistol ||
            value.Action > StrictCombatAction.Load ||
            value.Result > StrictCombatResult.GenerationOverflow ||
            ((value.Result == StrictCombatResult.ShotPending ||
                value.Result == StrictCombatResult.EffectFailed) &&
                value.Action != StrictCombatAction.Fire))
        {
            return false;
        }
        StrictCombatSnapshot state = value.State;
        // Same generation rule as intents: zero exactly when the action is ReadState.
        if (value.Action == StrictCombatAction.ReadState
            ? value.RequestLifeGeneration != 0
            : value.RequestLifeGeneration == 0)
        {
            return false;
        }
        // NotReady never answers ReadState or EquipPistol and must name the current life.
        // StaleLife is its mirror and requires the request's generation to differ from the
        // snapshot's, e.g. request 4 against current 5.
        if (value.Result == StrictCombatResult.NotReady &&
            (value.Action == StrictCombatAction.ReadState ||
                value.Action == StrictCombatAction.EquipPistol ||
                value.RequestLifeGeneration != state.LifeGeneration))
        {
            return false;
        }
        if (value.Result == StrictCombatResult.StaleLife &&
            (value.Action == StrictCombatAction.ReadState ||
                value.RequestLifeGeneration == state.LifeGeneration))
        {
            return false;
        }
        // An Accepted result for any action but ReadState, and every ShotPending result, must name
        // the current life generation.
        if (value.Result == StrictCombatResult.Accepted &&
            value.Action != StrictCombatAction.ReadState &&
            value.RequestLifeGeneration != state.LifeGeneration)
        {
            return false;
        }
        if (value.Result == StrictCombatResult.ShotPending &&
            value.RequestLifeGeneration != state.LifeGeneration)
        {
            return false;
        }
        // Health values must be finite, and a zero must be +0f because -0f compares equal to 0f
        // but has the sign bit set. Any stage other than Alive forbids being equipped or
        // mid-reload.
        if (!float.IsFinite(state.Health) ||
            !float.IsFinite(state.MaximumHealth) ||
            (state.Health == 0f &&
                BitConverter.SingleToInt32Bits(state.Health) != 0) ||
            (state.MaximumHealth == 0f &&
                BitConverter.SingleToInt32Bits(state.MaximumHealth) != 0) ||
            (state.LifeStage != StrictCombatLifeStage.Alive &&
                (state.Equipped || state.ReloadRounds != 0)))
        {
            return false;
        }
        // Per-stage rules: Uninitialized is all zero; Alive has health in (0, max] and no downed
        // timer, so with max 100 a health of 100 passes and 100.5 fails; Downed has zero health
        // and a timer of 1..int.MaxValue ms; Dead has zero health and no timer. Any other stage
        // value is rejected.
        switch (state.LifeStage)
        {
        case StrictCombatLifeStage.Uninitialized:
            if (state.LifeGeneration != 0 || state.Health != 0f ||
                state.MaximumHealth != 0f || state.DownedRemainingMs != 0)
            {
                return false;
            }
            break;
        case StrictCombatLifeStage.Alive:
            if (state.LifeGeneration == 0 || state.MaximumHealth <= 0f ||
                state.Health <= 0f || state.Health > state.MaximumHealth ||
                state.DownedRemainingMs != 0)
            {
                return false;
            }
            break;
        case StrictCombatLifeStage.Downed:
            if (state.LifeGeneration == 0 || state.MaximumHealth <= 0f ||
                state.Health != 0f || state.DownedRemainingMs == 0 ||
                state.DownedRemainingMs > int.MaxValue)
            {
                return false;
            }
            break;
        case StrictCombatLifeStage.Dead:
            if (state.LifeGeneration == 0 || state.MaximumHealth <= 0f ||
                state.Health != 0f || state.DownedRemainingMs != 0)
            {
                return false;
            }
            break;
        default:
            return false;
        }
        // Magazine must be 0..12 and ReloadRounds no more than the free space, so magazine 9
        // allows up to 3 reload rounds but not 4. The total is summed in long so large Reserve
        // values cannot wrap past int.MaxValue. Without a pistol, Reserve may be nonzero but
        // magazine, reload rounds and fire timer must be zero.
        if (state.Magazine < 0 || state.Magazine > MagazineCapacity ||
            state.Reserve < 0 || state.ReloadRounds < 0 ||
            state.ReloadRounds > MagazineCapacity - state.Magazine ||
            (long)state.Magazine + state.Reserve + state.ReloadRounds > int.MaxValue ||
            (state.Equipped && !state.OwnsPistol) ||
            (!state.OwnsPistol &&
                (state.Magazine != 0 || state.ReloadRounds != 0 ||
                    state.FireRemainingMs != 0)) ||
            state.ReloadRemainingMs > int.MaxValue ||
            state.FireRemainingMs > FireIntervalMs)
        {
            return false;
        }
        // A reload in progress needs the pistol owned and equipped with time remaining; with no
        // reload rounds the reload timer must be 0.
        return state.ReloadRounds > 0
            ? (state.OwnsPistol && state.Equipped && state.ReloadRemainingMs > 0)
            : state.ReloadRemainingMs == 0;
    }
}
