/*
 * Encodes and decodes a fixed 76-byte little-endian record of one consumption. The record holds
 * quantities before and after, a held slot, volume figures, recipe ids, a perishable state and an
 * optional module fingerprint kept as 64 hex characters. Write fills a buffer of exactly that
 * size. TryRead checks the layout, rebuilds the record and then checks it against IsValid.
 * UsesVolume selects which of two rule sets IsValid applies.
 */
namespace Dortelio.Sons;

using System;
using System.Buffers.Binary;
using global::Sons.Items.Core;
using UnityEngine;

internal readonly record struct ConsumptionDebit(
    int BeforeQuantity,
    int AfterQuantity,
    int HeldSlot,
    bool UsesVolume,
    float Portion,
    float MaximumVolume,
    float BeforeVolume,
    float AfterVolume,
    int BeforeRecipeId,
    int AfterRecipeId,
    int PerishableState,
    string? BeforeModuleFingerprint)
{
    /// <summary>
    /// Offsets are 0, 4 and 8 for the first three ints, 12 for flags, 13 to 15 for zero padding, 16
    /// to 31 for four floats, 32 to 43 for three ints, and 44 to 75 for the 32 fingerprint bytes.
    /// </summary>
    internal const int WireLength = 76;

    internal void Write(Span<byte> bytes)
    {
        if (bytes.Length != WireLength)
        {
            throw new ArgumentException("An exact consumption debit is required.", nameof(bytes));
        }

        // Clearing first keeps the padding zero, and the fingerprint area too when there is no
        // fingerprint, which TryRead requires.
        bytes.Clear();
        BinaryPrimitives.WriteInt32LittleEndian(bytes, BeforeQuantity);
        BinaryPrimitives.WriteInt32LittleEndian(bytes[4..], AfterQuantity);
        BinaryPrimitives.WriteInt32LittleEndian(bytes[8..], HeldSlot);
        // Bit 1 marks volume use and bit 2 marks that fingerprint bytes follow.
        bytes[12] = (byte)((UsesVolume ? 1 : 0) | (BeforeModuleFingerprint is null ? 0 : 2));
        BinaryPrimitives.WriteSingleLittleEndian(bytes[16..], Portion);
        BinaryPrimitives.WriteSingleLittleEndian(bytes[20..], MaximumVolume);
        BinaryPrimitives.WriteSingleLittleEndian(bytes[24..], BeforeVolume);
        BinaryPrimitives.WriteSingleLittleEndian(bytes[28..], AfterVolume);
        BinaryPrimitives.WriteInt32LittleEndian(bytes[32..], BeforeRecipeId);
        BinaryPrimitives.WriteInt32LittleEndian(bytes[36..], AfterRecipeId);
        BinaryPrimitives.WriteInt32LittleEndian(bytes[40..], PerishableState);
        if (BeforeModuleFingerprint is not null)
        {
            // Exactly 64 hex characters decode to the 32 bytes after offset 44, and FromHexString
            // throws on any non-hex character.
            if (BeforeModuleFingerprint.Length != 64)
            {
                throw new InvalidOperationException("Invalid consumption module fingerprint.");
            }

            Convert.FromHexString(BeforeModuleFingerprint).CopyTo(bytes[44..]);
        }
    }

    internal static bool TryRead(ReadOnlySpan<byte> bytes, out ConsumptionDebit debit)
    {
        debit = default;
        // A flag bit beyond the two defined ones, or nonzero padding, rejects the buffer.
        if (bytes.Length != WireLength || bytes[12] > (1 | 2) || bytes[13] != 0 ||
            bytes[14] != 0 || bytes[15] != 0)
        {
            return false;
        }

        var fingerprint = (bytes[12] & 2) != 0;
        // Without the fingerprint flag every fingerprint byte must be zero, so each record has a
        // single encoding.
        if (!fingerprint)
        {
            foreach (var value in bytes[44..])
            {
                if (value != 0)
                {
                    return false;
                }
            }
        }

        debit = new(
            BinaryPrimitives.ReadInt32LittleEndian(bytes),
            BinaryPrimitives.ReadInt32LittleEndian(bytes[4..]),
            BinaryPrimitives.ReadInt32LittleEndian(bytes[8..]),
            (bytes[12] & 1) != 0,
            BinaryPrimitives.ReadSingleLittleEndian(bytes[16..]),
            BinaryPrimitives.ReadSingleLittleEndian(bytes[20..]),
            BinaryPrimitives.ReadSingleLittleEndian(bytes[24..]),
            BinaryPrimitives.ReadSingleLittleEndian(bytes[28..]),
            BinaryPrimitives.ReadInt32LittleEndian(bytes[32..]),
            BinaryPrimitives.ReadInt32LittleEndian(bytes[36..]),
            BinaryPrimitives.ReadInt32LittleEndian(bytes[40..]),
            fingerprint ? Convert.ToHexString(bytes[44..]) : null);
        // A record equal to default, such as one read from an all-zero buffer, is accepted even
        // though IsValid fails on its zero BeforeQuantity. On false, debit still holds the decoded
        // fields.
        return debit == default || debit.IsValid;
    }

    /// <summary>
    /// In volume mode with MaximumVolume 1, BeforeVolume 0.5 and Portion 0.75, AfterVolume must
    /// equal Max(-0.25, 0) = 0, and the single item stays. In count mode no volumes apply, and
    /// BeforeQuantity 3 requires AfterQuantity 2.
    /// </summary>
    internal bool IsValid =>
        BeforeQuantity > 0 && HeldSlot >= -1 &&
        float.IsFinite(Portion) && float.IsFinite(MaximumVolume) &&
        float.IsFinite(BeforeVolume) && float.IsFinite(AfterVolume) &&
        (PerishableState == -1 ||
            Enum.IsDefined(typeof(PerishableItemData.State), PerishableState)) &&
        (BeforeModuleFingerprint is null || BeforeModuleFingerprint.Length == 64) &&
        (UsesVolume ?
            BeforeModuleFingerprint is not null &&
            BeforeQuantity == 1 && AfterQuantity == BeforeQuantity &&
            PerishableState == -1 &&
            MaximumVolume > 0 &&
            BeforeVolume > 0 &&
            BeforeVolume <= MaximumVolume &&
            Portion > 0 &&
            Portion <= MaximumVolume &&
            AfterVolume < BeforeVolume &&
            AfterVolume == Mathf.Max(BeforeVolume - Portion, 0) :
            HeldSlot == -1 &&
            AfterQuantity == BeforeQuantity - 1 &&
            Portion == 0 && MaximumVolume == 0 &&
            BeforeVolume == 0 && AfterVolume == 0 &&
            BeforeRecipeId == -1 && AfterRecipeId == -1);
}
