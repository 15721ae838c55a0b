/*
 * Encodes and decodes fixed 56-byte enrollment frames. Each frame holds a little-endian magic
 * value and protocol version, a kind byte, a rejection byte, a 32-byte nonce and two 64-bit
 * capability masks. TryRead and Write apply the same field rules through IsValid, and
 * EnrollmentFrame holds the decoded fields with its own copy of the nonce.
 */
using System;
using System.Buffers.Binary;

namespace Dortelio.Sons;

internal sealed class EnrollmentFrame
{
    /// <summary>
    /// Copied in the constructor, so later changes to the caller's buffer do not reach the frame.
    /// </summary>
    private readonly byte[] _nonce;

    internal EnrollmentFrame(EnrollmentMessageKind kind, ReadOnlySpan<byte> nonce, ulong requiredCapabilities,
        ulong offeredCapabilities, EnrollmentRejection rejection)
    {
        Kind = kind;
        _nonce = nonce.ToArray();
        RequiredCapabilities = requiredCapabilities;
        OfferedCapabilities = offeredCapabilities;
        Rejection = rejection;
    }

    internal EnrollmentMessageKind Kind { get; }

    internal ReadOnlySpan<byte> Nonce
    {
        get
        {
            return _nonce;
        }
    }

    internal ulong RequiredCapabilities { get; }

    internal ulong OfferedCapabilities { get; }

    internal EnrollmentRejection Rejection { get; }
}

internal static class EnrollmentWire
{
    internal const ushort ProtocolVersion = 1;
    internal const int NonceBytes = 32;
    internal const int FrameBytes = 56;
    private const uint Magic = 0x4E45534D;

    /// <summary>
    /// Returns false, with frame null, on a wrong length, magic or version, or on any field that
    /// IsValid rejects. The required mask is not checked.
    /// </summary>
    internal static bool TryRead(ReadOnlySpan<byte> payload, out EnrollmentFrame frame)
    {
        frame = null;
        if (payload.Length != FrameBytes
            || BinaryPrimitives.ReadUInt32LittleEndian(payload) != Magic
            || BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(4, 2)) != ProtocolVersion)
        {
            return false;
        }
        // Layout offsets: 0 magic, 4 version, 6 kind, 7 rejection, 8 nonce, 40 required, 48
        // offered, ending at 56.
        EnrollmentMessageKind kind = (EnrollmentMessageKind)payload[6];
        EnrollmentRejection rejection = (EnrollmentRejection)payload[7];
        ReadOnlySpan<byte> nonce = payload.Slice(8, NonceBytes);
        ulong required = BinaryPrimitives.ReadUInt64LittleEndian(payload.Slice(40, 8));
        ulong offered = BinaryPrimitives.ReadUInt64LittleEndian(payload.Slice(48, 8));
        if (!IsValid(kind, nonce, offered, rejection))
        {
            return false;
        }
        frame = new EnrollmentFrame(kind, nonce, required, offered, rejection);
        return true;
    }

    /// <summary>
    /// Throws ArgumentException, where TryRead would return false, when the fields fail IsValid;
    /// the capability masks are written as given.
    /// </summary>
    internal static byte[] Write(EnrollmentMessageKind kind, ReadOnlySpan<byte> nonce, ulong requiredCapabilities,
        ulong offeredCapabilities, EnrollmentRejection rejection = EnrollmentRejection.None)
    {
        if (!IsValid(kind, nonce, offeredCapabilities, rejection))
        {
            throw new ArgumentException("Invalid enrollment frame fields.");
        }
        byte[] payload = new byte[FrameBytes];
        BinaryPrimitives.WriteUInt32LittleEndian(payload, Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(4, 2), ProtocolVersion);
        payload[6] = (byte)kind;
        payload[7] = (byte)rejection;
        nonce.CopyTo(payload.AsSpan(8, NonceBytes));
        BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(40, 8), requiredCapabilities);
        BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(48, 8), offeredCapabilities);
        return payload;
    }

    /// <summary>
    /// The nonce must be exactly 32 bytes and contain a nonzero byte. Challenge frames carry no
    /// offer and no rejection. Response and Accepted may offer but not reject. Rejected carries no
    /// offer and one of three named reasons. Any other kind is invalid.
    /// </summary>
    private static bool IsValid(EnrollmentMessageKind kind, ReadOnlySpan<byte> nonce,
        ulong offeredCapabilities, EnrollmentRejection rejection)
    {
        if (nonce.Length != NonceBytes)
        {
            return false;
        }
        switch (kind)
        {
            case EnrollmentMessageKind.Challenge:
                if (offeredCapabilities != 0 || rejection != EnrollmentRejection.None)
                {
                    return false;
                }
                break;
            case EnrollmentMessageKind.Response:
            case EnrollmentMessageKind.Accepted:
                if (rejection != EnrollmentRejection.None)
                {
                    return false;
                }
                break;
            case EnrollmentMessageKind.Rejected:
                if (offeredCapabilities != 0
                    || (rejection != EnrollmentRejection.IncompatibleCapabilities
                        && rejection != EnrollmentRejection.InvalidMessage
                        && rejection != EnrollmentRejection.Expired))
                {
                    return false;
                }
                break;
            default:
                return false;
        }
        foreach (byte value in nonce)
        {
            if (value != 0)
            {
                return true;
            }
        }
        return false;
    }
}
