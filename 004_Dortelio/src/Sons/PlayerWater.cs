/*
 * Defines the identity of a player water transition, a record of one transition with its contact
 * sample and pose, and a fixed 64-byte little-endian wire frame that carries a Committed or
 * Applied message for a key. Write fills a span that TryRead can later parse back into the same
 * kind and key. TryRead rejects any frame whose layout, kind or key does not check out.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using Sons.Weapon;
using RedLoader;
using Sons;
using Sons.Gameplay;
using Sons.Gameplay.GameSetup;
using UnityEngine;

namespace Dortelio.Sons;

internal readonly record struct PlayerWaterTransitionKey(
    Guid Migration,
    ulong Generation,
    ulong Actor,
    ulong LifeGeneration,
    ulong Ordinal)
{
    /// <summary>
    /// A key is valid only when the Guid is non-empty and every counter is nonzero, so a frame body
    /// of all zeros is refused.
    /// </summary>
    internal bool IsValid => Migration != Guid.Empty && Generation != 0
    && Actor != 0 && LifeGeneration != 0 && Ordinal != 0;

    /// <summary>
    /// Only the migration id, generation and actor are compared with the bridge. LifeGeneration and
    /// Ordinal are ignored, so keys from different lives of one actor in one plan all match.
    /// </summary>
    internal bool Matches(PlayerBridge bridge) => bridge != null
    && Migration == bridge.Plan.Id && Generation == bridge.Plan.Generation
    && Actor == bridge.NetworkId;
}

internal sealed record PlayerWaterTransition(
    PlayerWaterTransitionKey Key, PlayerWaterContactSample Sample,
    Vector3 Position, bool Grounded, bool Jumping, double FixedTime);

internal readonly record struct PlayerWaterTransitionFrame(
    PlayerWaterTransitionMessage Kind, PlayerWaterTransitionKey Key)
{
    internal const int Length = 64;
    private const uint Magic = 0x4557504Du;

    internal static bool Matches(ReadOnlySpan<byte> bytes) =>
    bytes.Length == Length && BinaryPrimitives.ReadUInt32LittleEndian(bytes) == Magic;

    internal void Write(Span<byte> bytes)
    {
        // Clearing first leaves bytes 6–7 and 56–63 zero, which TryRead requires. The layout is
        // magic at 0, version 1 at 4, kind at 5, the Guid at 8–23, then four ulongs at 24, 32, 40
        // and 48.
        bytes.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, Magic);
        bytes[4] = 1;
        bytes[5] = (byte)Kind;
        Key.Migration.TryWriteBytes(bytes.Slice(8, 16));
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.Slice(24), Key.Generation);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.Slice(32), Key.Actor);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.Slice(40), Key.LifeGeneration);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.Slice(48), Key.Ordinal);
    }

    internal static bool TryRead(
        ReadOnlySpan<byte> bytes, out PlayerWaterTransitionFrame frame)
    {
        frame = default;
        // The frame is refused when its length differs from 64, the magic or version 1 is wrong,
        // or any reserved byte is nonzero.
        if (!Matches(bytes) || bytes[4] != 1 || bytes[6] != 0 || bytes[7] != 0
        || BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(56)) != 0) return false;
        byte wire = bytes[5];
        if (wire != (byte)PlayerWaterTransitionMessage.Committed
        && wire != (byte)PlayerWaterTransitionMessage.Applied) return false;
        frame = new PlayerWaterTransitionFrame(
        (PlayerWaterTransitionMessage)wire,
        new PlayerWaterTransitionKey(
            new Guid(bytes.Slice(8, 16)),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(24)),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(32)),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(40)),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(48))));
        // When the key is invalid, frame still holds the decoded values even though false is
        // returned.
        return frame.Key.IsValid;
    }
}
