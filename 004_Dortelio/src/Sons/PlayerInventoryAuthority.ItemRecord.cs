/*
 * These are helper types for a server inventory authority. ItemRecord ties an inventory key to a
 * native item, or to a bare item id, and can recheck that the item's data and module list are
 * still the same native objects. EquipmentState snapshots a player state's held, clothing and
 * armour ids, lit flag, race and slot transfer, and can tell whether a later snapshot differs by
 * exactly one expected change. MigrationHandoff and InventoryLifecycleHold freeze the account's
 * records and equipment. They then either resume the original authority or build a replacement on
 * a new bridge, but only while everything still matches the frozen snapshot. Both must be used on
 * the source's game thread, and a busy flag blocks re-entry.
 */
using System;
using System.Collections.Generic;
using Bolt;
using UnityEngine;
using UnityEngine.Events;
using Sons.Inventory;
using Sons.Items.Core;
using Dortelio.Sons.Combat;
using Exception=System.Exception;
using ItemData=Sons.Items.Core.ItemData;
using ItemModule=Sons.Inventory.ItemInstanceModule;
using VolumeItem=Sons.Items.Core.VolumeContainerItemData;
using VolumeModule=Sons.Inventory.VolumeContainerItemInstanceModule;

namespace Dortelio.Sons;

public sealed partial class PlayerInventoryAuthority:IDisposable{
 /// <summary>
 /// One inventory entry under a ulong key. The first constructor wraps a live ItemInstance; the
 /// second keeps only an id and quantity, with Item left null.
 /// </summary>
 private sealed class ItemRecord{
  internal readonly ulong Key;
  internal readonly ItemInstance Item;
  internal readonly int Id;
  /// <summary>
  /// HeldSlot and ArmourSlot start at -1; FrozenRecord copies and compares them exactly as stored.
  /// </summary>
  internal int HeldSlot=-1;
  internal bool Clothing;
  internal int ClothingSlots;
  internal int ArmourSlot=-1;
  internal float ArmourPoints;
  internal bool Consumed;
  internal int Quantity=1;
  internal bool FromAcceptedBaseline;
  internal bool DefinitionOnly;
  /// <summary>
  /// These are filled by CaptureIdentity and are the reference values IdentityCurrent compares
  /// against; they stay unset until a capture succeeds.
  /// </summary>
  private ItemModule[] _modules;
  private IntPtr _moduleList,_data;
  internal ItemRecord(ulong key,ItemInstance item){Key=key;Item=item;Id=item._itemID;}
  internal ItemRecord(ulong key,int id,int quantity){Key=key;Id=id;Quantity=quantity;}
  /// <summary>
  /// Resolves item data from the instance, or from the database when there is no instance. It
  /// rejects an id of zero or less, collected or destroyed data, or a data id that differs. A
  /// record without an instance stops once the data pointer is stored. A live item then caches its
  /// module list, and the method ends with IdentityCurrent so a new capture is checked at once.
  /// </summary>
  internal bool CaptureIdentity(){
   ItemData data=Item==null?ItemDatabaseManager.ItemById(Id):Item.Data;if(Id<=0||data==null||data.WasCollected||!data||data.Id!=Id)return false;_data=data.Pointer;
   if(Item==null)return true;
   var list=Item._modules;if(list==null||list.WasCollected)return false;
   // A count outside 0..32 fails before anything is cached; 33 modules returns false and leaves
   // _modules null.
   int count=list.Count;if(count<0||count>32)return false;_moduleList=list.Pointer;_modules=new ItemModule[count];
   // The set makes the same native module appearing twice in the list a failure.
   var pointers=new HashSet<IntPtr>();
   for(int i=0;i<count;i++){var module=list[i];if(module==null||module.WasCollected||!pointers.Add(module.Pointer))return false;_modules[i]=module;}
   return IdentityCurrent();
  }
  internal bool IdentityCurrent(){
   // A live item whose _modules is still null was never captured successfully, so it can never be
   // current.
   if(Item!=null&&(Item.WasCollected||Item._itemID!=Id||_modules==null))return false;
   ItemData data=Item==null?ItemDatabaseManager.ItemById(Id):Item.Data;if(data==null||data.WasCollected||!data||data.Pointer!=_data||data.Id!=Id)return false;
   if(Item==null)return true;
   var list=Item._modules;if(list==null||list.WasCollected||list.Pointer!=_moduleList||list.Count!=_modules.Length)return false;
   // Modules are compared by index, so the same modules in a different order also fail.
   for(int i=0;i<_modules.Length;i++)if(_modules[i].WasCollected||list[i]==null||list[i].WasCollected||list[i].Pointer!=_modules[i].Pointer)return false;
   return true;
  }
 }
 /// <summary>
 /// Charge state for one item's volume module. The native pointers of the module data and its
 /// OnVolumeChanged event are taken once, at construction, with IntPtr.Zero when either is null.
 /// </summary>
 private sealed class FlashlightPower{
  internal readonly ItemRecord Item;
  internal readonly VolumeModule Module;
  internal readonly FlashlightPowerCapture Capture;
  internal float Charge;
  internal double Time;
  internal bool Active;
  internal ulong Revision;
  internal ulong AcknowledgedRevision;
  internal float AcknowledgedCharge;
  internal string AcknowledgedModules;
  internal PlayerInventoryModuleState AcknowledgedModuleState;
  internal readonly IntPtr Data,Callback;
  public FlashlightPower(ItemRecord item,VolumeModule module,FlashlightPowerCapture capture,float charge,double time){
   Item=item;Module=module;Capture=capture;
   VolumeItem data=module._data;Data=data==null?IntPtr.Zero:data.Pointer;
   UnityEvent<float> callback=module.OnVolumeChanged;Callback=callback==null?IntPtr.Zero:callback.Pointer;
   // Revision starts at 1 while AcknowledgedRevision defaults to 0, so they differ from the start.
   // AcknowledgedCharge is seeded from the capture, not from the charge argument.
   Charge=charge;Time=time;Revision=1;AcknowledgedCharge=capture.Charge;
  }
 }
 private sealed class PendingPowerSupply{
  internal readonly ulong Transaction;
  internal readonly ItemRecord Powered,Supply;
  internal readonly VolumeModule Module;
  internal readonly IntPtr Data;
  internal readonly float Capacity;
  internal readonly int BeforeQuantity;
  internal readonly StrictCombatOwnedRebreatherState Air;
  /// <summary>
  /// Capacity reads the module's maximum volume when the pending supply is created, so later
  /// changes to the module don't alter it.
  /// </summary>
  public PendingPowerSupply(ulong transaction,ItemRecord powered,ItemRecord supply,VolumeModule module,int beforeQuantity,StrictCombatOwnedRebreatherState air){Transaction=transaction;Powered=powered;Supply=supply;Module=module;VolumeItem data=module._data;Data=data==null?IntPtr.Zero:data.Pointer;Capacity=module._MaxVolume_k__BackingField;BeforeQuantity=beforeQuantity;Air=air;}
 }
 private sealed partial class NativeCraftReservation{
  public NativeCraftReservation(ulong transaction,ulong lastTransaction,InventoryCraftRecipe recipe,NativeCraftInput[] inputs,EquipmentState equipment){Transaction=transaction;LastTransaction=lastTransaction;Recipe=recipe;Inputs=inputs;Equipment=equipment;}
 }
 /// <summary>
 /// Temporary and Outputs start as empty lists for each reservation; Attempted and Committed start
 /// false.
 /// </summary>
 private sealed class NativeVariantReservation{
  internal readonly InventoryCraftRecipe Recipe;
  internal readonly NativeCraftInput[] Inputs;
  internal readonly EquipmentState Equipment;
  internal readonly List<ItemInstance> Temporary=new(),Outputs=new();
  internal CraftVariantPlan Plan;
  internal bool Attempted,Committed;
  public NativeVariantReservation(InventoryCraftRecipe recipe,NativeCraftInput[] inputs,EquipmentState equipment){Recipe=recipe;Inputs=inputs;Equipment=equipment;}
 }
 /// <summary>
 /// Keeps an armour calculation together with its records, equipment snapshot, target entity and
 /// published array; all four progress flags start false.
 /// </summary>
 private sealed class ArmourReservation{
  internal readonly PlayerArmourAuthority.Calculation Calculation;
  internal readonly ItemRecord[] Records;
  internal readonly EquipmentState Equipment;
  internal readonly BoltEntity Target;
  internal readonly IPlayerState NativeState;
  internal readonly NetworkArray_Integer Published;
  internal readonly string Fingerprint;
  internal bool SourceDispatched,SourceAcknowledged,PublicationAttempted,Unconfirmed;
  public ArmourReservation(PlayerArmourAuthority.Calculation calculation,ItemRecord[] records,EquipmentState equipment,BoltEntity target,IPlayerState nativeState,NetworkArray_Integer published,string fingerprint){
   Calculation=calculation;Records=records;Equipment=equipment;Target=target;NativeState=nativeState;Published=published;Fingerprint=fingerprint;
  }
 }
 /// <summary>
 /// Before is the snapshot taken ahead of Change, the kind of value EquipmentState.Confirms checks
 /// a later capture against.
 /// </summary>
 private sealed class PendingEquipment{
  internal readonly ItemRecord Item;
  internal readonly PlayerEquipmentChange Change;
  internal readonly int HeldSlot;
  internal readonly EquipmentState Before;
  internal bool Attempted;
  internal PendingEquipment(ItemRecord item,PlayerEquipmentChange change,int heldSlot,EquipmentState before){Item=item;Change=change;HeldSlot=heldSlot;Before=before;}
 }
 private sealed class EquipmentState{
  internal int[] Held,Clothing,Armour;internal bool Lit;private int _race,_transferId,_fromSlot,_toSlot;private IntPtr _pointer;
  /// <summary>
  /// Returns null if the state is missing or collected, if any id array cannot be read, or if the
  /// transfer object is missing. The native state pointer is kept so Matches can require the same
  /// object.
  /// </summary>
  internal static EquipmentState Capture(IPlayerState state){
   if(state==null||state.WasCollected||!PlayerInventoryAuthority.TryReadIds(state.HeldItems,out int[] held)||!PlayerInventoryAuthority.TryReadIds(state.PlayerClothingIds,out int[] clothing)||!PlayerInventoryAuthority.TryReadIds(state.PlayerArmourIds,out int[] armour))return null;
   var transfer=state.HeldItemEquipSlotTransfer;if(transfer==null||transfer.WasCollected)return null;return new EquipmentState{Held=held,Clothing=clothing,Armour=armour,Lit=state.RightHandItemIsLit,_race=state.PlayerRace,_pointer=state.Pointer,_transferId=transfer.ItemId,_fromSlot=transfer.FromSlot,_toSlot=transfer.ToSlot};
  }
  /// <summary>
  /// Matches also needs the same native state, while SameValues compares only values. That is why
  /// the replacement-bridge paths use SameValues, since their player state is a different object.
  /// </summary>
  internal bool Matches(EquipmentState other)=>other!=null&&_pointer==other._pointer&&SameValues(other);
  internal bool SameValues(EquipmentState other)=>other!=null&&Equal(Held,other.Held)&&Equal(Clothing,other.Clothing)&&Equal(Armour,other.Armour)&&Lit==other.Lit&&_race==other._race&&_transferId==other._transferId&&_fromSlot==other._fromSlot&&_toSlot==other._toSlot;
  /// <summary>
  /// Accepts the after snapshot only if it comes from the same native state and differs from this
  /// one solely as change implies. Fields not named by the change kind must be equal. For
  /// HeldInitialized with Value 42, Held [0,7] to [42,7] passes, but [42,42] fails.
  /// </summary>
  internal bool Confirms(EquipmentState after,in PlayerEquipmentChange change){
   if(after==null||_pointer!=after._pointer)return false;
   bool held=change.Kind==PlayerEquipmentKind.HeldInitialized,removed=change.Kind==PlayerEquipmentKind.HeldRemoved,cloth=change.Kind==PlayerEquipmentKind.ClothingEquipped,unequip=change.Kind==PlayerEquipmentKind.ClothingUnequipped,armour=change.Kind==PlayerEquipmentKind.ArmourEquipped,armourZero=change.Kind is PlayerEquipmentKind.ArmourUnequipped or PlayerEquipmentKind.ArmourBroken;
   if(!(held||removed?SingleEdit(Held,after.Held,change.Value,held):Equal(Held,after.Held))||!(cloth||unequip?SingleEdit(Clothing,after.Clothing,change.Value,cloth):Equal(Clothing,after.Clothing)))return false;
   if(armour||armourZero){
    // ToSlot must lie inside the armour array; a length change or an out-of-range slot rejects.
    // With Armour [5,0,3], ArmourEquipped at ToSlot 1 with Value 9 needs [5,9,3], and ArmourBroken
    // at ToSlot 0 needs [0,0,3].
    if(Armour.Length!=after.Armour.Length||change.ToSlot>=Armour.Length)return false;
    for(int i=0;i<Armour.Length;i++)if(after.Armour[i]!=(i==change.ToSlot?(armour?change.Value:0):Armour[i]))return false;
   }else if(!Equal(Armour,after.Armour))return false;
   if(after._race!=(change.Kind==PlayerEquipmentKind.RaceChanged?change.Value:_race))return false;
   if(after.Lit!=(change.Kind==PlayerEquipmentKind.RightHandLit?change.Flag:Lit))return false;
   // Transfer id and slots are only checked for SlotTransferred; for every other kind they are not
   // compared here.
   return change.Kind!=PlayerEquipmentKind.SlotTransferred||(after._transferId==change.Value&&after._fromSlot==change.FromSlot&&after._toSlot==change.ToSlot);
  }
  private static bool Equal(int[] left,int[] right){return left.AsSpan().SequenceEqual(right);}
  /// <summary>
  /// Exactly one index may differ. When adding it must go from 0 to id, and when removing from id
  /// to 0. So [0,7] to [9,7] adds 9, while [4,7] to [9,7] fails.
  /// </summary>
  private static bool SingleEdit(int[] before,int[] after,int id,bool add){if(before.Length!=after.Length)return false;int changes=0;for(int i=0;i<before.Length;i++)if(before[i]!=after[i]){if(before[i]!=(add?0:id)||after[i]!=(add?id:0))return false;changes++;}return changes==1;}
 }
 /// <summary>Frozen replay proof held by one server inventory.</summary>
 public sealed class MigrationHandoff:IDisposable{
  private readonly PlayerInventoryAuthority _source;
  private readonly BoltMigrationPlan _plan;
  private readonly Dictionary<ulong,ItemRecord> _records;
  private readonly Dictionary<ulong,string> _modules=new();
  private readonly Dictionary<ulong,PlayerInventoryModuleState> _moduleStates=new();
  private readonly EquipmentState _equipment;
  private bool _busy;
  public bool IsDisposed{get;private set;}
  internal MigrationHandoff(PlayerInventoryAuthority source,BoltMigrationPlan plan){
   // Copying the dictionary shares the same ItemRecord objects, so the handoff sees their later
   // mutations and the replacement receives them unchanged.
   _source=source;_plan=plan;_records=new Dictionary<ulong,ItemRecord>(source._items);
   // Module JSON and module state are captured only for unconsumed live items; RecordsCurrent
   // looks them up with that same rule.
   foreach(var pair in _records)if(!pair.Value.Consumed&&pair.Value.Item!=null){_modules.Add(pair.Key,PlayerInventoryBaseline.CaptureModules(pair.Value.Item));_moduleStates.Add(pair.Key,PlayerInventoryBaseline.CaptureModuleState(pair.Value.Item));}
   PlayerInventoryBaseline.Require(source._bridge.TryReadCurrentTarget(out BoltEntity target),"The inventory source bridge retired during handoff preparation.");
   _equipment=EquipmentState.Capture(target.GetState<IPlayerState>());PlayerInventoryBaseline.Require(_equipment!=null,"Equipment became unavailable while preparing handoff.");
   // Both handlers are removed in Dispose. A closed source peer, or a load that leaves the source
   // world, ends the handoff.
   ControlTransport.Closed+=OnClosed;SaveLifecycle.Lifecycle+=OnLoad;
  }
  public bool TryResumeServer(PlayerBridge bridge,out PlayerInventoryAuthority authority,out string detail){
   authority=null;detail="A live single-use handoff and completed replacement bridge for the same peer are required.";
   // This needs the game thread, an idle and undisposed handoff, the same world, a source whose
   // old bridge is already disposed and not faulted, and a server bridge with the same plan and
   // the same peer object.
   if(Environment.CurrentManagedThreadId!=_source._thread||_busy||IsDisposed||!_source.SameWorld||!_source._bridge.IsDisposed||_source.IsFaulted||bridge==null||!bridge.IsServer||bridge.Plan!=_plan||!ReferenceEquals(bridge.Peer,_source._bridge.Peer)||!bridge.TryReadCurrentTarget(out BoltEntity target))return false;
   _busy=true;PlayerInventoryAuthority replacement=null;
   try{
    // SameValues is used here because the new target's player state is a different native object
    // from the one captured.
    bool stable=_equipment.SameValues(EquipmentState.Capture(target.GetState<IPlayerState>()));if(!stable||!RecordsCurrent()||IsDisposed||!_source.SameWorld){
     return false;
    }
    if(!TryCreateServer(bridge,out replacement,out detail))return false;
    // The original records move across as they are, so identities captured earlier keep being
    // verified against the same native items.
    foreach(var pair in _records)replacement._items.Add(pair.Key,pair.Value);
    replacement._lastTransaction=_source._lastTransaction;replacement.HasAcceptedBaseline=_source.HasAcceptedBaseline;replacement.AcceptedBaselineFingerprint=_source.AcceptedBaselineFingerprint;replacement.AcceptanceReason=_source.AcceptanceReason;
    authority=replacement;replacement.Detail=detail="Accepted inventory and transaction history continued on the exact replacement bridge.";
    // Disposing on success makes the proof single-use.
    Dispose();return true;
   }catch(Exception exception){replacement?.Dispose();if(replacement!=null)Dispose();authority=null;detail="Inventory handoff failed: "+exception.Message;return false;}
   finally{_busy=false;}
  }
  /// <summary>Aborts preparation on the same live bridge, releasing the single-use resume proof without disconnecting the client.</summary>
  public bool TryCancel(out string detail){
   detail="Cancellation requires the original current bridge and unchanged inventory.";
   if(Environment.CurrentManagedThreadId!=_source._thread||_busy||IsDisposed||!_source.Current(out BoltEntity target))return false;
   _busy=true;try{
    // Matches, not SameValues, because cancelling stays on the original bridge and its state
    // object must be unchanged.
    if(!_equipment.Matches(EquipmentState.Capture(target.GetState<IPlayerState>()))||!RecordsCurrent()||IsDisposed||!_source.Current(out BoltEntity stableTarget))return false;
    _source._suspended=false;Dispose();_source.Detail=detail="Original inventory authority resumed; no client item was changed.";return true;
   }catch(Exception exception){detail="Inventory cancellation failed: "+exception.Message;return false;}
   finally{_busy=false;}
  }
  /// <summary>
  /// Skips consumed records. Every other record must keep its native identity, and a live item must
  /// also keep its module state and module JSON as captured.
  /// </summary>
  private bool RecordsCurrent(){
   foreach(var pair in _records){var record=pair.Value;
    if(record.Consumed)continue;if(!record.IdentityCurrent()||(record.Item!=null&&(_moduleStates[pair.Key]!=PlayerInventoryBaseline.CaptureModuleState(record.Item)||!PlayerInventoryBaseline.JsonEqual(_modules[pair.Key],PlayerInventoryBaseline.CaptureModules(record.Item)))))
     return false;
   }
   return true;
  }
  private void OnClosed(ControlPeer peer){if(ReferenceEquals(peer,_source._bridge.Peer))Dispose();}
  private void OnLoad(SaveLifecycleEvent change){if(!_source.SameWorld)Dispose();}
  public void Dispose(){
   // The thread check runs before the disposed check, so even a repeated Dispose from another
   // thread throws.
   if(Environment.CurrentManagedThreadId!=_source._thread)throw new InvalidOperationException("Dispose inventory handoff on its game thread.");
   if(IsDisposed)return;IsDisposed=true;ControlTransport.Closed-=OnClosed;SaveLifecycle.Lifecycle-=OnLoad;_records.Clear();_modules.Clear();}
 }
 private sealed class PendingRemoval{
  internal readonly PlayerInventoryFrame Frame;
  internal readonly ItemRecord Item;
  internal readonly string Modules;
  internal readonly PlayerInventoryModuleState ModuleState;
  internal readonly EquipmentState Equipment;
  internal bool DispatchPrepared;
  /// <summary>
  /// ModuleState is captured at construction and is null for records without a live item.
  /// </summary>
  public PendingRemoval(PlayerInventoryFrame frame,ItemRecord item,string modules,EquipmentState equipment){Frame=frame;Item=item;Modules=modules;ModuleState=item.Item==null?null:PlayerInventoryBaseline.CaptureModuleState(item.Item);Equipment=equipment;}
 }
 /// <summary>Freezes one server inventory account and its native equipment at a lifecycle boundary.</summary>
 public sealed class InventoryLifecycleHold{
  /// <summary>
  /// A value copy of one record's fields and module JSON at freeze time. It keeps the original
  /// reference so drift can be detected later.
  /// </summary>
  private sealed class FrozenRecord{
   private readonly ItemRecord _original;
   private readonly int _id,_quantity,_held,_clothing,_armour;
   private readonly float _points;
   private readonly bool _definitionOnly;
   private readonly string _modules;
   internal FrozenRecord(ItemRecord item){
    if(!item.IdentityCurrent())throw new InvalidOperationException("Frozen server instance identity is unavailable.");
    _original=item;_id=item.Id;_quantity=item.Quantity;_held=item.HeldSlot;_clothing=item.ClothingSlots;_armour=item.ArmourSlot;
    _points=item.ArmourPoints;_definitionOnly=item.DefinitionOnly;_modules=item.Item==null?null:PlayerInventoryBaseline.CaptureModules(item.Item);
   }
   /// <summary>
   /// False once the original is consumed, loses its identity, or any frozen field or module JSON
   /// differs. A frozen null module string requires the original to still have no instance.
   /// </summary>
   internal bool MatchesOriginal(){
    return !_original.Consumed&&_original.IdentityCurrent()&&_original.Id==_id&&_original.Quantity==_quantity&&_original.HeldSlot==_held&&_original.ClothingSlots==_clothing&&_original.ArmourSlot==_armour&&_original.ArmourPoints==_points&&_original.DefinitionOnly==_definitionOnly&&(_modules==null?_original.Item==null:(_original.Item!=null&&PlayerInventoryBaseline.JsonEqual(_modules,PlayerInventoryBaseline.CaptureModules(_original.Item))));
   }
   /// <summary>
   /// Compares against a baseline entry field by field; _held is checked against EquipmentSlot.
   /// </summary>
   internal bool Matches(PlayerInventoryBaseline.Entry entry){
    return entry.ItemId==_id&&entry.Quantity==_quantity&&entry.EquipmentSlot==_held&&entry.ClothingSlots==_clothing&&entry.ArmourSlot==_armour&&entry.ArmourPoints==_points&&entry.DefinitionOnly==_definitionOnly&&(_modules==null?entry.Modules==null:(entry.Modules!=null&&PlayerInventoryBaseline.JsonEqual(_modules,entry.Modules)));
   }
   /// <summary>
   /// Builds a new record under the given key rather than moving the original. It copies the frozen
   /// values, treats any nonzero ClothingSlots as clothing, and marks the record as from the
   /// accepted baseline. It then re-captures identity against current native objects.
   /// </summary>
   internal ItemRecord Reconstruct(ulong key){
    if(!MatchesOriginal())throw new InvalidOperationException("Frozen native custody changed before reconstruction.");
    ItemRecord item=_original.Item==null?new ItemRecord(key,_id,_quantity):new ItemRecord(key,_original.Item);
    item.Quantity=_quantity;item.HeldSlot=_held;item.ClothingSlots=_clothing;item.Clothing=_clothing!=0;item.ArmourSlot=_armour;item.ArmourPoints=_points;item.DefinitionOnly=_definitionOnly;item.FromAcceptedBaseline=true;
    if(!item.CaptureIdentity())throw new InvalidOperationException("Retained instance cannot bind to replacement custody.");return item;
   }
  }
  private readonly PlayerInventoryAuthority _source;
  private readonly List<FrozenRecord> _records=new();
  private EquipmentState _equipment;
  private ulong _floor;
  private bool _working;
  public InventoryDeathBoundary Boundary{get;}
  public bool IsCompleted{get;private set;}
  public ulong TransactionFloor=>_floor;
  internal InventoryLifecycleHold(PlayerInventoryAuthority source,InventoryDeathBoundary boundary){_source=source;Boundary=boundary;}
  internal bool Capture(BoltEntity target){
   // The equipment must agree with the source's owned view before anything is frozen. The floor
   // fixes the last transaction id, and unconsumed records are frozen. Records and equipment are
   // then rechecked so no change slips in during capture.
   _equipment=EquipmentState.Capture(target.GetState<IPlayerState>());if(_equipment==null||!_source.OwnedEquipmentMatches(_equipment))return false;
   _floor=_source._lastTransaction;foreach(var item in _source._items.Values)if(!item.Consumed)_records.Add(new FrozenRecord(item));
   return RecordsCurrent()&&_equipment.Matches(EquipmentState.Capture(target.GetState<IPlayerState>()));
  }
  /// <summary>
  /// Held holds only for this hold while it is the source's active, suspended hold, on the game
  /// thread, in the same world, unfaulted, and not mid-operation or finished.
  /// </summary>
  private bool Held=>Environment.CurrentManagedThreadId==_source._thread&&!_working&&!IsCompleted&&ReferenceEquals(_source._inventoryLifecycleHold,this)&&_source._suspended&&_source.SameWorld&&!_source.IsFaulted;
  private bool RecordsCurrent(){
   // Any transaction committed after the freeze raises _lastTransaction above the floor and
   // invalidates the hold.
   if(_source._lastTransaction!=_floor)return false;
   foreach(FrozenRecord record in _records)if(!record.MatchesOriginal())return false;return true;
  }
  public bool TryCancel(out string detail){
   detail="Cancellation requires the unchanged original server account and bridge.";
   // Cancelling needs the original source and its mutation enforcement both still alive; this is
   // the opposite of TryReconstruct.
   if(!Held||_source.IsDisposed||!_source.Current(out BoltEntity target)||_source.MutationEnforcement.IsDisposed||_source.MutationEnforcement.IsFaulted)return false;
   _working=true;try{
    if(!RecordsCurrent()||!_equipment.Matches(EquipmentState.Capture(target.GetState<IPlayerState>())))return false;
    // Releases the lifecycle queue, clears suspension and the hold reference, then completes. The
    // assigned string is never null, so this returns true.
    _source.MutationEnforcement.ReleaseLifecycleQueue();_source._suspended=false;_source._inventoryLifecycleHold=null;IsCompleted=true;return (detail=_source.Detail="Original server custody resumed without mutation, replay or refund.")!=null;
   }catch(Exception exception){detail="Server inventory cancellation refused: "+exception.Message;return false;}
   finally{_working=false;}
  }
  /// <summary>Operator-approved continuation after fail-closed unlatch. Committed replay, refunds and client truth remain outside this server handshake.</summary>
  public bool TryReconstruct(PlayerBridge replacement,PlayerInventoryBaseline observation,string approvedFingerprint,string reason,out PlayerInventoryAuthority authority,out string detail){
   authority=null;detail="Reconstruction requires explicit approval and an exact match to frozen server custody.";
   // This needs a disposed source and enforcement, a valid next bridge, an observation on the
   // replacement's plan whose fingerprint equals the approved one, and a reason that is non-blank
   // and at most 512 characters.
   if(!Held||!_source.IsDisposed||!_source.MutationEnforcement.IsDisposed||!InventoryDeath.NextBridge(_source._bridge,replacement,true)||observation==null||observation.Plan!=replacement.Plan||observation.Fingerprint!=approvedFingerprint||string.IsNullOrWhiteSpace(reason)||reason.Length>512)return false;
   _working=true;PlayerInventoryAuthority result=null;
   try{
    if(!RecordsCurrent()||!TryMatchObservation(observation,out FrozenRecord[] replay)||!replacement.TryReadCurrentTarget(out BoltEntity target)||!_equipment.SameValues(EquipmentState.Capture(target.GetState<IPlayerState>()))||!TryCreateServer(replacement,out result,out detail))return false;
    for(int i=0;i<replay.Length;i++){
     // Keys come from the observation in entry order, and replay is aligned to it by
     // TryMatchObservation. The transaction counter rises to the largest key, so keys 3, 9 and 5
     // leave it at least 9.
     ulong key=observation.Entries[i].Key;result._items.Add(key,replay[i].Reconstruct(key));
     result._lastTransaction=Math.Max(result._lastTransaction,key);
    }
    result.HasAcceptedBaseline=true;result.AcceptedBaselineFingerprint=approvedFingerprint;result.AcceptanceReason=reason;result._acceptedObservation=observation;
    if(!result.TryEnableMutationEnforcement(out detail)){result.Dispose();return false;}
    // The counter is also raised to the frozen floor so new transactions cannot reuse ids. The
    // frozen records are checked once more after enforcement starts.
    result._lastTransaction=Math.Max(result._lastTransaction,_floor);if(!RecordsCurrent()||!result.Current(out _)){result.Dispose();return false;}
    IsCompleted=true;authority=result;return (detail=result.Detail="Frozen server custody reconstructed; exact replacement client handshake pending. Client save ownership unchanged.")!=null;
   }catch(Exception exception){result?.Dispose();detail="Server inventory reconstruction failed; frozen original records retained: "+exception.Message;return false;}
   finally{_working=false;}
  }
  /// <summary>
  /// Pairs each observation entry with the first unused frozen record it matches. Counts must be
  /// equal, and the result follows the observation's order. Two identical entries therefore bind
  /// two distinct frozen records, and any entry left unmatched rejects the whole observation.
  /// </summary>
  private bool TryMatchObservation(PlayerInventoryBaseline observation,out FrozenRecord[] records){
   records=null;if(observation.EntryCount!=_records.Count)return false;
   var ordered=new FrozenRecord[_records.Count];var used=new bool[_records.Count];int cursor=0;
   foreach(PlayerInventoryBaseline.Entry entry in observation.Entries){
    int match=-1;for(int i=0;i<_records.Count;i++)if(!used[i]&&_records[i].Matches(entry)){match=i;break;}
    if(match<0)return false;used[match]=true;ordered[cursor++]=_records[match];
   }
   records=ordered;return true;
  }
 }
}
