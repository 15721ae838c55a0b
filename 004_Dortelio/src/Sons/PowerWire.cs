/*
 * Encodes a flashlight power frame into a fixed 184-byte little-endian record and decodes it back.
 * Write zeroes the buffer before filling it, so the reserved bytes (6–7 and 114–119) stay zero.
 * TryRead checks the header, flag and padding bytes first, then rebuilds the frame and accepts it
 * only if its identifiers are nonzero and its charges fit the capacity. The fingerprint and both
 * module sets are hex strings stored as 32 raw bytes each.
 */
using System;
using System.Buffers.Binary;
namespace Dortelio.Sons {
    internal readonly record struct PowerFrame(Guid MigrationId,ulong Generation,ulong NetworkId,string Fingerprint,ulong Transaction,FlashlightPowerState State,float BeforeCharge,string BeforeModules,string AfterModules,PowerMessage Kind);
    internal static class PowerWire {
        /// <summary>
        /// Length equals the end of the last field, AfterModules at 152..184; the magic sits at
        /// offset 0 and format version 1 at byte 4.
        /// </summary>
        internal const int Length=184;private const uint Magic=0x5049504Du;
        internal static void Write(in PowerFrame frame,Span<byte> bytes) {
            // Clearing matters because TryRead rejects any frame whose padding bytes are nonzero.
            bytes.Clear();
            BinaryPrimitives.WriteUInt32LittleEndian(bytes,Magic);
            bytes[4]=1;bytes[5]=(byte)frame.Kind;
            frame.MigrationId.TryWriteBytes(bytes[8..24]);
            BinaryPrimitives.WriteUInt64LittleEndian(bytes[24..],frame.Generation);
            BinaryPrimitives.WriteUInt64LittleEndian(bytes[32..],frame.NetworkId);
            // The fingerprint should decode to 32 bytes (64 hex characters): a longer result makes
            // CopyTo throw, and a shorter one leaves zeros that TryRead returns as extra "00"
            // pairs.
            Convert.FromHexString(frame.Fingerprint).CopyTo(bytes[40..72]);
            BinaryPrimitives.WriteUInt64LittleEndian(bytes[72..],frame.Transaction);
            BinaryPrimitives.WriteUInt64LittleEndian(bytes[80..],frame.State.InstanceKey);
            BinaryPrimitives.WriteUInt64LittleEndian(bytes[88..],frame.State.Revision);
            BinaryPrimitives.WriteInt32LittleEndian(bytes[96..],frame.State.ItemId);
            BinaryPrimitives.WriteSingleLittleEndian(bytes[100..],frame.State.Capacity);
            BinaryPrimitives.WriteSingleLittleEndian(bytes[104..],frame.BeforeCharge);
            BinaryPrimitives.WriteSingleLittleEndian(bytes[108..],frame.State.Charge);
            bytes[112]=frame.State.Active?(byte)1:(byte)0;
            bytes[113]=frame.State.NeedsBattery?(byte)1:(byte)0;
            Convert.FromHexString(frame.BeforeModules).CopyTo(bytes[120..152]);
            Convert.FromHexString(frame.AfterModules).CopyTo(bytes[152..184]);
        }
        internal static bool TryRead(ReadOnlySpan<byte> bytes,out PowerFrame frame) {
            frame=default(PowerFrame);
            // Rejects a wrong size, magic or version, a kind outside 1–3, nonzero reserved bytes,
            // and flag bytes other than 0 or 1.
            if(bytes.Length!=Length||
                BinaryPrimitives.ReadUInt32LittleEndian(bytes)!=Magic||bytes[4]!=1||
                bytes[5]<1||bytes[5]>3||bytes[6]!=0||bytes[7]!=0||
                bytes[112]>1||bytes[113]>1||
                BinaryPrimitives.ReadUInt16LittleEndian(bytes[114..])!=0||
                BinaryPrimitives.ReadUInt32LittleEndian(bytes[116..])!=0)
            {
                return false;
            }
            // Charge is read from 108, skipping BeforeCharge at 104, which belongs to the frame
            // rather than the state.
            var state=new FlashlightPowerState(
                BinaryPrimitives.ReadUInt64LittleEndian(bytes[80..]),
                BinaryPrimitives.ReadUInt64LittleEndian(bytes[88..]),
                BinaryPrimitives.ReadInt32LittleEndian(bytes[96..]),
                BinaryPrimitives.ReadSingleLittleEndian(bytes[100..]),
                BinaryPrimitives.ReadSingleLittleEndian(bytes[108..]),
                bytes[112]!=0,
                bytes[113]!=0);
            float before=BinaryPrimitives.ReadSingleLittleEndian(bytes[104..]);
            frame=new PowerFrame(
                new Guid(bytes[8..24]),
                BinaryPrimitives.ReadUInt64LittleEndian(bytes[24..]),
                BinaryPrimitives.ReadUInt64LittleEndian(bytes[32..]),
                Convert.ToHexString(bytes[40..72]),
                BinaryPrimitives.ReadUInt64LittleEndian(bytes[72..]),
                state,before,
                Convert.ToHexString(bytes[120..152]),Convert.ToHexString(bytes[152..184]),(PowerMessage)bytes[5]);
            // For example, with Capacity 100, Charge 40 and BeforeCharge 120 the frame fails,
            // because BeforeCharge exceeds Capacity. A state that needs a battery must also be
            // active. When this returns false, frame still holds the decoded values.
            return frame.MigrationId!=Guid.Empty&&frame.Generation!=0&&frame.NetworkId!=0&&
                frame.Transaction!=0&&state.InstanceKey!=0&&state.Revision!=0&&state.ItemId>0&&
                float.IsFinite(state.Capacity)&&state.Capacity>0&&float.IsFinite(state.Charge)&&
                state.Charge>=0&&state.Charge<=state.Capacity&&float.IsFinite(before)&&
                before>=0&&before<=state.Capacity&&(!state.NeedsBattery||state.Active);
        }
    }
}
