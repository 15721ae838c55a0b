/*
 * Turns one framed control block in a native Il2Cpp receive buffer into an owned payload array. A
 * block is a 20-byte little-endian header, whose bytes 8, 12 and 16 hold the payload length, a
 * checksum and a reserved zero, followed by the payload. TryReadBlock checks the header and
 * compares ComputeCrc of the payload with the checksum; any failure returns false with an empty
 * payload.
 */
using System;
using System.Buffers.Binary;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Dortelio.Sons
{
    internal static class ControlWire
    {
        internal const int MaxPayloadBytes = 256;
        /// <summary>
        /// 8 + 4 + 4 + 4 = 20 bytes.
        /// </summary>
        internal const int BlockHeaderBytes = sizeof(long) + sizeof(int) + sizeof(uint) + sizeof(int);

        /// <summary>
        /// Validates and copies exactly one framed block out of a native receive
        /// buffer into owned managed storage. The caller owns only the returned
        /// managed array.
        /// </summary>
        internal static bool TryReadBlock(Il2CppStructArray<byte> buffer, int bytes, int offset, out byte[] payload)
        {
            payload = Array.Empty<byte>();
            if (buffer == null || buffer.WasCollected || bytes < 0 || bytes > buffer.Length || offset < 0 || offset > bytes)
            {
                return false;
            }

            var available = bytes - offset;
            if (available < BlockHeaderBytes)
            {
                return false;
            }

            try
            {
                var source = buffer.AsSpan();
                Span<byte> header = stackalloc byte[BlockHeaderBytes];
                source.Slice(offset, BlockHeaderBytes).CopyTo(header);
                // +0: the first eight header bytes are not parsed.
                var payloadLength = BinaryPrimitives.ReadInt32LittleEndian(header.Slice(8, sizeof(int)));
                var checksum = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(12, sizeof(uint)));
                var reserved = BinaryPrimitives.ReadInt32LittleEndian(header.Slice(16, sizeof(int)));
                // The block must end exactly at bytes: with bytes 30 and offset 0, available is 30
                // and only a length of 10 passes, so trailing data is rejected.
                if (payloadLength < 1 || payloadLength > MaxPayloadBytes || reserved != 0 || available - BlockHeaderBytes != payloadLength)
                {
                    return false;
                }

                Span<byte> validated = stackalloc byte[MaxPayloadBytes];
                var payloadSpan = validated.Slice(0, payloadLength);
                source.Slice(offset + BlockHeaderBytes, payloadLength).CopyTo(payloadSpan);
                // The checksum is taken over the copied bytes, which are the same bytes returned.
                if (ComputeCrc(payloadSpan) != checksum)
                {
                    return false;
                }

                payload = payloadSpan.ToArray();
                return true;
            }
            finally
            {
                // Keeps the buffer wrapper reachable until span access over its storage is done.
                GC.KeepAlive(buffer);
            }
        }

        internal static uint ComputeCrc(ReadOnlySpan<byte> data)
        {
            var crc = uint.MaxValue;
            foreach (var value in data)
            {
                crc ^= value;
                for (var bit = 0; bit < 8; bit++)
				{
                    // The shift binds tighter than the XOR. Together with the all-ones start and
                    // the final inversion, this is the common reflected CRC-32 with polynomial
                    // 0xEDB88320.
                    crc = (crc & 1) == 0 ? crc >> 1 : crc >> 1 ^ 0xEDB88320;
				}
            }
            return ~crc;
        }
    }
}
