/*
 * Holds a set of per-stat survival overrides, at most nine, and moves it between three forms:
 * native StatOverrideSet objects, an immutable managed array of entries, and a fixed 184-byte
 * little-endian buffer. Capture reads a native set into entries by resolving each override's stat
 * name to an index in the supplied stats array. Matches re-reads a native set and compares it
 * entry by entry. CreateActorCopy builds a fresh native set from the entries and checks it through
 * Matches. Encode and TryDecode round-trip the buffer, and IsValid is the rule that both Capture
 * and TryDecode enforce.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace Dortelio.Sons;

/// <summary>
/// Carries two sequence counters, the weather values and a location snapshot as one immutable
/// value; record equality compares every field.
/// </summary>
internal readonly record struct PlayerExposureReading(
    ulong SourceSequence,
    ulong WeatherSequence,
    float Wetness,
    float RainIntensity,
    bool Raining,
    bool Snowing,
    int Frame,
    UnityEngine.Vector3 Position,
    int AreaMask,
    bool InCaves,
    bool InDeepCaves,
    ulong LocationRevision);

/// <summary>
/// Has the same location fields as the tail of PlayerExposureReading, with Revision in place of
/// LocationRevision.
/// </summary>
internal readonly record struct PlayerExposureLocation(
    int Frame,
    UnityEngine.Vector3 Position,
    int AreaMask,
    bool InCaves,
    bool InDeepCaves,
    ulong Revision);

/// <summary>
/// StatIndex is a position in the stats array passed to Capture, Matches or CreateActorCopy, so it
/// only has meaning against that array. Fade and Regeneration are kept even when their override
/// flags are false.
/// </summary>
public readonly record struct PlayerSurvivalOverride(
    int StatIndex,
    bool OverridesFade,
    bool OverridesRegeneration,
    float Fade,
    float Regeneration,
    float RegenerationMultiplier);

public sealed class PlayerSurvivalOverrideProfile
{
    /// <summary>
    /// The buffer always reserves this many slots, and IsValid and Capture reject sets with more
    /// entries.
    /// </summary>
    private const int StatCount = 9;
    /// <summary>
    /// Each slot holds the stat index at offset 0, the flags at 4, then fade, regeneration and
    /// multiplier as singles at 8, 12 and 16.
    /// </summary>
    private const int OverrideStride = 20;
    private const uint OverrideFadeFlag = 1u;
    private const uint OverrideRegenerationFlag = 2u;

    /// <summary>
    /// This is a 4-byte count header plus nine 20-byte slots, 184 bytes whatever the real count.
    /// </summary>
    internal const int EncodedLength = 4 + StatCount * OverrideStride;

    private readonly PlayerSurvivalOverride[] _entries;
    /// <summary>
    /// False means the source had no override set at all, which differs from a present set with
    /// zero entries; the buffer header is -1 for the first and 0 for the second.
    /// </summary>
    public bool IsPresent { get; }
    public int Count => _entries.Length;
    public PlayerSurvivalOverride this[int index] => _entries[index];

    private PlayerSurvivalOverrideProfile(bool present, PlayerSurvivalOverride[] entries)
    {
        IsPresent = present;
        _entries = entries;
    }

    /// <summary>
    /// An absent profile must have no entries. The product check catches finite pairs that
    /// overflow, such as 1e30 times 1e30 giving infinity, where each field passes alone.
    /// </summary>
    internal bool IsValid
    {
        get
        {
            if (Count > StatCount || (!IsPresent && Count != 0))
                return false;
            foreach (PlayerSurvivalOverride entry in _entries)
            {
                if ((uint)entry.StatIndex >= StatCount ||
                    !float.IsFinite(entry.Fade) ||
                    !float.IsFinite(entry.Regeneration) ||
                    !float.IsFinite(entry.RegenerationMultiplier) ||
                    !float.IsFinite(entry.Regeneration * entry.RegenerationMultiplier))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Clearing first leaves unused slots zero, which TryDecode requires. For example, two entries
    /// give header 2, slots at bytes 4–23 and 24–43, and zeros from 44 to 183, while an absent
    /// profile writes header -1 and nothing else.
    /// </summary>
    internal void Encode(Span<byte> bytes)
    {
        bytes.Clear();
        BinaryPrimitives.WriteInt32LittleEndian(bytes, IsPresent ? Count : -1);
        for (int i = 0; i < Count; i++)
        {
            var entry = _entries[i];
            var destination = bytes.Slice(4 + i * OverrideStride, OverrideStride);
            BinaryPrimitives.WriteInt32LittleEndian(destination, entry.StatIndex);
            // Fade sets value 1 and regeneration sets value 2, so overriding both encodes as 3.
            uint flags = (entry.OverridesFade ? OverrideFadeFlag : 0u) |
                         (entry.OverridesRegeneration ? OverrideRegenerationFlag : 0u);
            BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4), flags);
            BinaryPrimitives.WriteSingleLittleEndian(destination.Slice(8), entry.Fade);
            BinaryPrimitives.WriteSingleLittleEndian(destination.Slice(12), entry.Regeneration);
            BinaryPrimitives.WriteSingleLittleEndian(destination.Slice(16), entry.RegenerationMultiplier);
        }
    }

    /// <summary>
    /// On any deviation from what Encode writes, this returns false instead of throwing and leaves
    /// profile null.
    /// </summary>
    internal static bool TryDecode(ReadOnlySpan<byte> bytes, out PlayerSurvivalOverrideProfile? profile)
    {
        profile = null;
        if (bytes.Length != EncodedLength)
            return false;

        int countValue = BinaryPrimitives.ReadInt32LittleEndian(bytes);
        // A count of -1 decodes as absent with no entries; 0 through 9 decode as present.
        if (countValue < -1 || countValue > StatCount)
            return false;

        var entries = new PlayerSurvivalOverride[Math.Max(0, countValue)];
        for (int i = 0; i < entries.Length; i++)
        {
            var source = bytes.Slice(4 + i * OverrideStride, OverrideStride);
            uint flags = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(4));
            // Any flag bit besides the two known ones rejects the buffer.
            if ((flags & ~(OverrideFadeFlag | OverrideRegenerationFlag)) != 0)
                return false;
            entries[i] = new PlayerSurvivalOverride(
                BinaryPrimitives.ReadInt32LittleEndian(source),
                (flags & OverrideFadeFlag) != 0,
                (flags & OverrideRegenerationFlag) != 0,
                BinaryPrimitives.ReadSingleLittleEndian(source.Slice(8)),
                BinaryPrimitives.ReadSingleLittleEndian(source.Slice(12)),
                BinaryPrimitives.ReadSingleLittleEndian(source.Slice(16)));
        }

        // Everything after the last used slot must be zero, so a profile has exactly one accepted
        // encoding; with a count of -1 or 0 this covers all 180 slot bytes.
        var trailing = bytes.Slice(4 + entries.Length * OverrideStride);
        for (int i = 0; i < trailing.Length; i++)
        {
            if (trailing[i] != 0)
                return false;
        }

        var candidate = new PlayerSurvivalOverrideProfile(countValue >= 0, entries);
        // The stat index and floats were read unchecked, and this is where out-of-range indices
        // and non-finite values are rejected.
        if (!candidate.IsValid)
            return false;
        profile = candidate;
        return true;
    }

    /// <summary>
    /// A null source yields an absent profile. A set that is destroyed or collected, lacks its
    /// list, or holds more than nine entries throws instead, as does any entry ReadEntry cannot
    /// resolve.
    /// </summary>
    internal static PlayerSurvivalOverrideProfile Capture(
        global::Sons.StatSystem.StatOverrideSet? source,
        global::Sons.StatSystem.Stat[] stats)
    {
        if (source is null)
            return new PlayerSurvivalOverrideProfile(false, Array.Empty<PlayerSurvivalOverride>());
        if (source.WasCollected || !source || source._stats is null ||
            source._stats.WasCollected || source._stats.Count > StatCount)
        {
            throw new InvalidOperationException(
                "The native override entries are unavailable or exceed the nine-stat contract.");
        }

        var entries = new PlayerSurvivalOverride[source._stats.Count];
        for (int i = 0; i < entries.Length; i++)
            entries[i] = ReadEntry(source._stats[i], stats);
        var profile = new PlayerSurvivalOverrideProfile(true, entries);
        if (!profile.IsValid)
            throw new InvalidOperationException("A native override contains invalid values.");
        return profile;
    }

    /// <summary>
    /// An absent profile matches only a null source. Entries are compared in order by record
    /// equality, so the same overrides in another order do not match, and ReadEntry may throw
    /// instead of returning false when a native entry or stat name is unusable.
    /// </summary>
    internal bool Matches(
        global::Sons.StatSystem.StatOverrideSet? source,
        global::Sons.StatSystem.Stat[] stats)
    {
        if (!IsPresent)
            return source is null;
        if (source is null || source.WasCollected || !source ||
            source._stats is null || source._stats.WasCollected ||
            source._stats.Count != Count)
        {
            return false;
        }
        for (int i = 0; i < Count; i++)
        {
            if (ReadEntry(source._stats[i], stats) != _entries[i])
                return false;
        }
        return true;
    }

    /// <summary>
    /// Builds a new native set from the stored entries, mapping each index back to its stat name.
    /// It then reads the set back through Matches so the name-to-index mapping must round-trip, and
    /// any exception destroys the new object before rethrowing.
    /// </summary>
    internal global::Sons.StatSystem.StatOverrideSet? CreateActorCopy(
        global::Sons.StatSystem.Stat[] stats)
    {
        if (!IsPresent)
            return null;
        var created = UnityEngine.ScriptableObject.CreateInstance<global::Sons.StatSystem.StatOverrideSet>();
        if (created is null || created.WasCollected || !created)
        {
            throw new InvalidOperationException("An actor-local stat profile could not be created.");
        }

        try
        {
            created._stats = new Il2CppSystem.Collections.Generic.List<
                global::Sons.StatSystem.StatOverride>();
            foreach (var entry in _entries)
            {
                created._stats.Add(new global::Sons.StatSystem.StatOverride
                {
                    // The stats array must line up with the one the profile was captured against,
                    // because the index is looked up here without a range check.
                    _assignedType = stats[entry.StatIndex].GetName(),
                    _overrideFadeRate = entry.OverridesFade,
                    _fadeRate = entry.Fade,
                    _overrideRegenRate = entry.OverridesRegeneration,
                    _regenRate = entry.Regeneration,
                    _regenRateMultiplier = entry.RegenerationMultiplier,
                });
            }
            if (!Matches(created, stats))
                throw new InvalidOperationException("Actor-local override readback differs.");
            return created;
        }
        catch
        {
            UnityEngine.Object.Destroy(created);
            throw;
        }
    }

    /// <summary>
    /// Resolves the override's name to an index by ordinal comparison, scanning the whole array
    /// instead of stopping at the first hit so that a shared name is caught. For example, a name
    /// matching stats 2 and 5 throws as ambiguous, and one matching none throws as unregistered.
    /// </summary>
    private static PlayerSurvivalOverride ReadEntry(
        global::Sons.StatSystem.StatOverride entry,
        global::Sons.StatSystem.Stat[] stats)
    {
        if (entry is null || entry.WasCollected || string.IsNullOrEmpty(entry._assignedType))
            throw new InvalidOperationException("A native stat override entry is unavailable.");

        int index = -1;
        for (int i = 0; i < stats.Length; i++)
        {
            // Stats that do not match are checked too, so one unavailable stat fails the lookup
            // for every entry.
            if (stats[i] is null || stats[i].WasCollected)
                throw new InvalidOperationException("A registered stat name is unavailable.");
            string value = stats[i].GetName();
            if (string.IsNullOrEmpty(value))
                throw new InvalidOperationException("A registered stat name is unavailable.");
            if (!string.Equals(entry._assignedType, value, StringComparison.Ordinal))
                continue;
            if (index != -1)
                throw new InvalidOperationException("A native stat override name is ambiguous.");
            index = i;
        }
        if (index == -1)
            throw new InvalidOperationException("A native override targets an unregistered stat.");

        return new PlayerSurvivalOverride(
            index,
            entry._overrideFadeRate,
            entry._overrideRegenRate,
            entry._fadeRate,
            entry._regenRate,
            entry._regenRateMultiplier);
    }
}
