/*
 * Packs player inventory actions into fixed 184-byte little-endian frames and checks them on the
 * way back. Write clears the buffer and puts each field at a fixed offset; for grant prepare and
 * poll frames it reuses the before-module slot at 140 for optional module values. TryRead checks
 * the header and padding, rebuilds the frame, then applies per-kind rules, returning false instead
 * of throwing.
 */
using System; using System.Buffers.Binary; using System.Security.Cryptography; using System.Text;
namespace Dortelio.Sons;
/// <summary>
/// The optional fields default to null or zero, and Write leaves those as zero bytes.
/// </summary>
internal record struct PlayerInventoryFrame(Guid MigrationId,ulong Generation,ulong NetworkId,string Fingerprint,ulong Transaction,ulong Key,int ItemId,int Quantity,int BeforeQuantity,PlayerInventoryMessage Kind,string? ModuleFingerprint=null,string? BeforeModuleFingerprint=null,int PerishableState=0,float PerishableRemaining=0f,bool PauseDecay=false,byte EquipmentOptions=0);
internal static class PlayerInventoryWire {
 /// <summary>
 /// The module bound counts UTF-8 bytes, so 8,192 four-byte characters already reach it.
 /// </summary>
 internal const int Length=184,MaximumGrantModuleBytes=32*1024; const uint Magic=0x5649504D;
 /// <summary>
 /// The span needs at least 184 bytes or the slices throw. Hex fingerprints decode straight into
 /// 32-byte slots, so 64 characters fill one exactly and a longer string throws.
 /// </summary>
 internal static void Write(in PlayerInventoryFrame frame,Span<byte> bytes,PlayerInventoryModuleState? grantState=null) {bytes.Clear();BinaryPrimitives.WriteUInt32LittleEndian(bytes,Magic);bytes[4]=6;bytes[5]=(byte)frame.Kind;frame.MigrationId.TryWriteBytes(bytes.Slice(8,16));BinaryPrimitives.WriteUInt64LittleEndian(bytes.Slice(24),frame.Generation);BinaryPrimitives.WriteUInt64LittleEndian(bytes.Slice(32),frame.NetworkId);Convert.FromHexString(frame.Fingerprint).CopyTo(bytes.Slice(40,32));BinaryPrimitives.WriteUInt64LittleEndian(bytes.Slice(72),frame.Transaction);BinaryPrimitives.WriteUInt64LittleEndian(bytes.Slice(80),frame.Key);BinaryPrimitives.WriteInt32LittleEndian(bytes.Slice(88),frame.ItemId);BinaryPrimitives.WriteInt32LittleEndian(bytes.Slice(92),frame.Quantity);BinaryPrimitives.WriteInt32LittleEndian(bytes.Slice(96),frame.BeforeQuantity);bytes[100]=frame.EquipmentOptions;if(frame.ModuleFingerprint!=null)Convert.FromHexString(frame.ModuleFingerprint).CopyTo(bytes.Slice(108,32));if(frame.BeforeModuleFingerprint!=null)Convert.FromHexString(frame.BeforeModuleFingerprint).CopyTo(bytes.Slice(140,32));BinaryPrimitives.WriteInt32LittleEndian(bytes.Slice(172),frame.PerishableState);BinaryPrimitives.WriteSingleLittleEndian(bytes.Slice(176),frame.PerishableRemaining);bytes[180]=(byte)(frame.PauseDecay?1:0);
  if(frame.Kind is PlayerInventoryMessage.GrantPrepare or PlayerInventoryMessage.GrantPoll)
  {
   if(grantState==null)throw new InvalidOperationException("Grant preparation needs exact supplemental module state.");
   // Bit 1 is always set and bits 2, 4 and 8 mark each value present, so volume plus a fresh limb
   // gives 7; absent values stay zero, which TryRead requires.
   byte b=1;if(grantState.ContainerVolume.HasValue)b|=2;if(grantState.LimbIsFresh.HasValue)b|=4;if(grantState.LimbBloodReveal.HasValue)b|=8;bytes[140]=b;bytes[141]=(byte)(grantState.LimbIsFresh.GetValueOrDefault()?1:0);BinaryPrimitives.WriteSingleLittleEndian(bytes.Slice(144),grantState.ContainerVolume.GetValueOrDefault());BinaryPrimitives.WriteUInt32LittleEndian(bytes.Slice(148),grantState.LimbBloodReveal.GetValueOrDefault());
  }
 }
 /// <summary>
 /// Hex comes back uppercase, so a lowercase fingerprint does not round-trip unchanged; module
 /// hashes are read only for kinds 6 to 31 and before-module hashes only for 17 to 19.
 /// </summary>
 internal static bool TryRead(ReadOnlySpan<byte> bytes,out PlayerInventoryFrame frame,out PlayerInventoryModuleState? grantState) {frame=default;grantState=null;if(bytes.Length!=Length||BinaryPrimitives.ReadUInt32LittleEndian(bytes)!=Magic||bytes[4]!=6||bytes[5]<1||bytes[5]>31||bytes[6]!=0||bytes[7]!=0||bytes[100]>3||bytes[101]!=0||BinaryPrimitives.ReadUInt16LittleEndian(bytes[102..])!=0||BinaryPrimitives.ReadUInt32LittleEndian(bytes[104..])!=0||bytes[180]>1||bytes[181]!=0||bytes[182]!=0||bytes[183]!=0)return false;frame=new PlayerInventoryFrame(new Guid(bytes.Slice(8,16)),BinaryPrimitives.ReadUInt64LittleEndian(bytes[24..]),BinaryPrimitives.ReadUInt64LittleEndian(bytes[32..]),Convert.ToHexString(bytes.Slice(40,32)),BinaryPrimitives.ReadUInt64LittleEndian(bytes[72..]),BinaryPrimitives.ReadUInt64LittleEndian(bytes[80..]),BinaryPrimitives.ReadInt32LittleEndian(bytes[88..]),BinaryPrimitives.ReadInt32LittleEndian(bytes[92..]),BinaryPrimitives.ReadInt32LittleEndian(bytes[96..]),(PlayerInventoryMessage)bytes[5],bytes[5] is >=6 and <=31?Convert.ToHexString(bytes.Slice(108,32)):null,bytes[5] is >=17 and <=19?Convert.ToHexString(bytes.Slice(140,32)):null,BinaryPrimitives.ReadInt32LittleEndian(bytes[172..]),BinaryPrimitives.ReadSingleLittleEndian(bytes[176..]),bytes[180]!=0,bytes[100]);
  // Equipment options are allowed only on harvest-pickup through grant-seal kinds.
  if(frame.MigrationId==Guid.Empty||frame.Generation==0||frame.NetworkId==0||frame.Kind is < PlayerInventoryMessage.HarvestPickup or > PlayerInventoryMessage.GrantSeal&&frame.EquipmentOptions!=0)return false;
  // These single-unit kinds return before any check of the bytes from 140 onward.
  if(frame.Kind is >=PlayerInventoryMessage.LoggingDebit and <=PlayerInventoryMessage.HarvestOrphan)return frame.Transaction>0&&frame.Key>0&&frame.ItemId>0&&frame.Quantity==1&&frame.BeforeQuantity==1&&frame.PerishableState>=0&&float.IsFinite(frame.PerishableRemaining);
  if(frame.Kind is PlayerInventoryMessage.GrantPrepare or PlayerInventoryMessage.GrantPoll)
  {
   byte present=bytes[140];float volume=BinaryPrimitives.ReadSingleLittleEndian(bytes[144..]);uint reveal=BinaryPrimitives.ReadUInt32LittleEndian(bytes[148..]);
   // A value byte must be zero unless its presence bit is set, and bit 1 must be set with no bit
   // above 8.
   if((present&1)==0||present>15||bytes[141]>1||bytes[142]!=0||bytes[143]!=0||((present&4)==0&&bytes[141]!=0)||!float.IsFinite(volume)||volume<0||((present&2)==0&&volume!=0)||((present&8)==0&&reveal!=0))return false;
   // Everything after the reveal value, perishable fields and pause flag included, must be zero
   // for a grant frame to read back.
   for(int i=152;i<Length;i++)if(bytes[i]!=0)return false;
   grantState=new PlayerInventoryModuleState((present&2)==0?null:volume,(present&4)==0?null:bytes[141]!=0,(present&8)==0?null:reveal);
   return frame.Transaction>0&&frame.Key==frame.Transaction&&frame.ItemId>0&&frame.Quantity==1&&frame.BeforeQuantity>=0&&frame.BeforeQuantity<int.MaxValue;
  }
  // Kinds reaching here carry zeros from 140 on, so their before-module hash reads as zeros.
  for(int offset=140;offset<Length;offset++)if(bytes[offset]!=0)return false;
  if(frame.Kind is >=PlayerInventoryMessage.ManualForbearance and <=PlayerInventoryMessage.Unequip or >=PlayerInventoryMessage.ModuleUpdate and <=PlayerInventoryMessage.ModuleDiscard or >=PlayerInventoryMessage.HarvestPickup and <=PlayerInventoryMessage.GrantSeal)return frame.Transaction>0&&frame.Key>0&&frame.ItemId>0&&frame.Quantity==1&&frame.BeforeQuantity is >=0 and <6;
  // Other kinds with a module hash follow the grant rule of key equal to transaction.
  if(frame.ModuleFingerprint!=null)return frame.Transaction>0&&frame.Key==frame.Transaction&&frame.ItemId>0&&frame.Quantity==1&&frame.BeforeQuantity>=0&&frame.BeforeQuantity<int.MaxValue;
  for(int offset=108;offset<140;offset++)if(bytes[offset]!=0)return false;
  // Ready and Armed leave key, item and quantities zero and do not constrain the transaction;
  // other kinds need the before quantity to cover the moved one, so quantity 3 with before 5
  // passes and before 2 fails.
  return frame.Kind is PlayerInventoryMessage.Ready or PlayerInventoryMessage.Armed?frame.Key==0&&frame.ItemId==0&&frame.Quantity==0&&frame.BeforeQuantity==0:frame.Transaction>0&&frame.Key>0&&frame.ItemId>0&&frame.Quantity>0&&frame.BeforeQuantity>=frame.Quantity;}
 /// <summary>
 /// Null takes the same throwing branch as oversized input.
 /// </summary>
 internal static string HashModules(string? modules)=>modules is not null&&Encoding.UTF8.GetByteCount(modules)<=MaximumGrantModuleBytes?Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(modules))):throw new InvalidOperationException("Grant module data exceeds its bound; nothing was truncated.");
}
/// <summary>
/// SameReservation sets the other action's kind to this one's before comparing, so frames that
/// differ only in kind or After still match.
/// </summary>
internal readonly record struct PlayerConsumptionFrame(PlayerInventoryFrame Action,ulong Request,ConsumptionNumbers Before,ConsumptionNumbers After,ConsumptionDebit Debit=default)
{internal PlayerConsumptionFrame WithKind(PlayerInventoryMessage kind)=>this with{Action=Action with{Kind=kind}};internal bool SameReservation(in PlayerConsumptionFrame other)=>Action with{Kind=Action.Kind}==other.Action with{Kind=Action.Kind}&&Request==other.Request&&Before==other.Before&&Debit==other.Debit;}
