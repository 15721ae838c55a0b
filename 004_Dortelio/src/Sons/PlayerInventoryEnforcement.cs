using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using TheForest.Items.Inventory;
using Sons.Inventory;
using Sons.Crafting;
using UnityEngine;
using TheForest.Utils;

namespace Dortelio.Sons;
public sealed partial class PlayerInventoryEnforcement:IDisposable
{
/// <summary>
/// The guard whose bound craft source is this exact native crafting system, or null.
/// </summary>
static PlayerInventoryEnforcement CraftOwner(CraftingSystem crafting)=>crafting!=null&&_guard is {IsDisposed:false} guard&&guard._craftSource?.Pointer==crafting.Pointer?guard:null;
/// <summary>
/// Counts an owned native craft entry in _craftNativeEntries; the owner's finalizer takes it back
/// on every path, as AfterAuthoritativeCraftComplete does.
/// </summary>
static bool EnterCraft(CraftingSystem crafting,bool runOriginal,out PlayerInventoryEnforcement owner,out bool owned){owner=CraftOwner(crafting);owned=owner!=null;if(owned)owner._craftNativeEntries++;return runOriginal;}
bool CraftMatCurrent()=>_craftMat.TrueForAll(item=>item.Current())&&_craftResults.TrueForAll(item=>item.Current());
int MatCount(ulong key)=>_craftMat.FindAll(item=>item.Source.Entry.Key==key).Count;
// The native mat stage this guard opened, the unit it admitted and that unit's stored slot.
InventoryLayoutItemGroup _matStage;CraftMatItem _matStaged;int _matStagedSlot=-1;
/// <summary>
/// The mat is idle when the bound source is current, no craft, completion or native entry is
/// running, and every staged item and result still reads back exactly.
/// </summary>
bool CraftMatIdle()=>OnThread&&!IsDisposed&&!IsFaulted&&!_busy&&_matStage==null&&!_craftUiPending&&!_craftCompleting&&_craftNativeEntries==0&&_craftProxyEntries==0&&CraftSourceCurrent()&&CraftMatCurrent();
/// <summary>
/// Native close stashes the mat; it may run only while no craft exchange, effect reply or queued
/// continuation depends on the mat. A guard with no bound craft source never holds it.
/// </summary>
bool CanCloseNativeCraftInventory=>_craftSource==null||CraftMatIdle()&&!CraftVariantPending&&!_craftEffectsReplyPending&&_craftContinuations.Count==0;
/// <summary>
/// A route binds only over an empty mat: no staged item, result, open stage or armed removal may
/// be left from an earlier source, and the live crafting system must have both layout lists.
/// </summary>
void BindCraftMatDispatcher()
{var crafting=CraftingSystem._Instance_k__BackingField;if(HasNativeCraftMatCustody||_matStage!=null||_craftMatRemoveCount!=0||crafting?._ingredientLayoutItemGroups==null||crafting._craftingResultLayoutItemGroups==null)
throw new InvalidOperationException("Craft mat dispatch needs an empty mat and live native layout groups.");_matStaged=null;_matStagedSlot=-1;_craftMatRemoveId=0;}
/// <summary>
/// Opens one native mat stage for a group of the guarded inventory, only while the mat is idle.
/// The stage holds _busy until FinishNativeMatStage closes it.
/// </summary>
bool BeginNativeMatStage(InventoryLayoutItemGroup group)
{if(!CraftMatIdle()||CraftVariantPending||_craftEffectsReplyPending||group==null||group.WasCollected||!group||!Unchanged())return false;_matStage=group;_matStaged=null;_matStagedSlot=-1;_busy=true;return true;}
/// <summary>
/// Credits the one native unit the open stage adds to the mat. It must be a stowed unit of the
/// stage's item not already on the mat (the exact instance for unique items). The stored slot is
/// recorded and a removal permit armed for exactly that unit.
/// </summary>
bool AdmitNativeMatIngredient(ItemInstance item)
{if(_matStage==null||!_busy||_matStaged!=null||item==null||item.WasCollected||item._itemID!=_matStage._itemId)return false;
var source=_sourceItems.Find(entry=>entry.Entry.ItemId==item._itemID&&Stowed(entry.Entry)&&entry.Quantity>MatCount(entry.Entry.Key)&&(entry.Instance==null||entry.Instance.Pointer==item.Pointer));
if(source==null)return false;int slot=FindStoredEntry(_currentSnapshot,source.Entry.ItemId,source.Instance);if(slot<0)return false;
var staged=new CraftMatItem(source,item,false);staged.Capture();_craftMat.Add(staged);_matStaged=staged;_matStagedSlot=slot;
_permitId=source.Entry.ItemId;_permitQuantity=1;_permitInstance=source.Instance?.Pointer??(nint)0;_permit=true;return true;}
/// <summary>
/// Closes the stage. An admitted unit must have consumed its removal permit and left exactly its
/// recorded slot; a stage that admitted nothing must leave storage unchanged. Anything else faults.
/// </summary>
void FinishNativeMatStage(bool runOriginal,Exception exception)
{var staged=_matStaged;int slot=_matStagedSlot;bool unobserved=_permit;_matStage=null;_matStaged=null;_matStagedSlot=-1;_permit=false;_busy=false;
try{if(exception!=null)throw new InvalidOperationException("Native mat staging threw: "+exception.Message);
if(staged==null){if(!Unchanged())throw new InvalidOperationException("Unadmitted mat staging changed native storage.");return;}
var confirmed=PlayerInventoryBaseline.CaptureRetained(_baseline.Plan);
if(!runOriginal||unobserved||!staged.Current()||!_currentSnapshot.ConfirmsRemoval(confirmed,slot,1,staged.Source.Instance,0))throw new InvalidOperationException("Native mat staging did not confirm its exact unit.");
_currentSnapshot=confirmed;}
catch(Exception ex){Fail("Craft mat custody is uncertain: "+ex.Message);}}
/// <summary>
/// Takes quantity visuals of an id off the native mat through the armed removal permit, which
/// BeforeMatRemove consumes; a permit left armed means the removal went unobserved.
/// </summary>
void RemoveCraftMatVisual(int id,int quantity)
{if(quantity<=0)return;_craftMatRemoveId=id;_craftMatRemoveCount=quantity;
try{_craftSource.RemoveIngredient(id,quantity);if(_craftMatRemoveCount!=0)throw new InvalidOperationException("Native mat removal permit was not observed.");}
finally{_craftMatRemoveCount=0;}}
/// <summary>
/// Moves one undebited mat item or result back into native storage: its visual leaves the mat,
/// the native add runs under the add permit, and the stored view becomes the new snapshot. The
/// caller holds _busy and checks the readback.
/// </summary>
void ReturnCraftMatItem(CraftMatItem item,bool result)
{if(item==null||item.Debited||!item.Current())throw new InvalidOperationException("Mat item custody is not exact.");int id=item.Source.Entry.ItemId;
if(result){if(item.Layout==null||item.Layout.WasCollected)throw new InvalidOperationException("Result layout is unavailable.");item.Layout.gameObject.SetActive(false);}
else RemoveCraftMatVisual(id,1);
bool added;_managerAddPermit=true;try{added=item.Source.Instance!=null?_manager.TryAddItem(item.Native,false):_manager.TryAddItems(id,1,false);}finally{_managerAddPermit=false;}
if(!added)throw new InvalidOperationException("Native storage declined the returned mat item.");
(result?_craftResults:_craftMat).Remove(item);_currentSnapshot=PlayerInventoryBaseline.CaptureRetained(_baseline.Plan);}
/// <summary>
/// Returns every undebited mat ingredient (all), or the last staged one of itemId, while the mat
/// is idle. Any step that cannot be confirmed faults the guard.
/// </summary>
void ReturnCraftIngredients(int itemId,bool all)
{if(!CraftMatIdle())return;_busy=true;
try{for(int i=_craftMat.Count-1;i>=0;i--){var item=_craftMat[i];if(item.Debited||!all&&item.Source.Entry.ItemId!=itemId)continue;ReturnCraftMatItem(item,false);if(!all)break;}
if(!Unchanged()||!CraftMatCurrent())throw new InvalidOperationException("Ingredient return readback differs.");}
catch(Exception ex){Fail("Craft ingredient custody is uncertain: "+ex.Message);}finally{_busy=false;}}
/// <summary>
/// A server Remove whose key names an undebited staged ingredient debits it in place: the unit left
/// native storage when it was staged, so only the ledger moves. It must be the next reserved row,
/// at that row's transaction. Returns false when the key is not on the mat.
/// </summary>
bool TryApplyCraftMatRemoval(in PlayerInventoryFrame frame,out bool applied)
{applied=false;ulong key=frame.Key;var items=_craftMat.FindAll(item=>!item.Debited&&item.Source.Entry.Key==key);if(items.Count==0)return false;var source=items[0].Source;
if(!_craftUiPending||_craftSourceRows==null||_craftDebitIndex>=_craftSourceRows.Length||!CraftMatCurrent())return true;var row=_craftSourceRows[_craftDebitIndex];
if(row.InstanceKey!=key||row.Quantity!=frame.Quantity||frame.Transaction!=_craftSourceReceipt.FirstNativeTransaction+(ulong)_craftDebitIndex||!Stowed(source.Entry)||source.Entry.ItemId!=frame.ItemId||source.Quantity!=frame.BeforeQuantity||frame.Quantity>items.Count)return true;
source.Quantity-=frame.Quantity;for(int i=0;i<frame.Quantity;i++)items[i].Debited=true;_craftDebitIndex++;applied=true;return true;}
internal bool TryApplyCraftMatPerishable(in PlayerInventoryFrame frame,out bool applied)
{applied=false;ulong key=frame.Key;var source=_craftMat.Find(item=>item.Source.Entry.Key==key)??_craftResults.Find(item=>item.Source.Entry.Key==key);if(source==null)return false;
// Returns true whenever the key names a staged mat or result, even when nothing is applied. Only
// an undebited, single-quantity item whose modules still hash to the frame's "before" fingerprint
// is eligible. Returning false means the key is not staged here.
if(!OnThread||InventoryFrozen||!Current()||!Unchanged()||!CraftMatCurrent()||source.Debited||source.Source.Quantity!=1||source.Source.Instance==null||source.Source.Entry.ItemId!=frame.ItemId||PlayerInventoryWire.HashModules(source.Modules)!=frame.BeforeModuleFingerprint)return true;
// Records the module list pointer and each module pointer so that, after projection, a replaced or
// reordered module list is detected rather than accepted.
var native=source.Native;var perishable=FindPerishable(native);if(perishable==null)return true;var listPointer=native._modules.Pointer;var pointers=new nint[native._modules.Count];for(int i=0;i<pointers.Length;i++)pointers[i]=native._modules[i].Pointer;
// `before` is the index of the last retained save entry with the perishable's module id, or -1
// when there is none. It tells `OnlyModuleChanged` which single position may differ.
int moduleId=perishable.GetSaveData().ModuleId;int before=-1;var retained=native.GetModuleSaveData();for(int i=0;i<retained.Count;i++)if(retained[i].ModuleId==moduleId)before=i;
ProjectPerishable(perishable,frame);string states=PlayerInventoryBaseline.CaptureModules(native);
// After projection, the module states must hash to the frame's target fingerprint and differ only
// at `before`. Otherwise `applied` stays false and the craft is left for the later checks to
// reject.
if(!Current()||!Unchanged()||native._modules.Pointer!=listPointer||native._modules.Count!=pointers.Length||PlayerInventoryWire.HashModules(states)!=frame.ModuleFingerprint||!PlayerInventoryBaseline.OnlyModuleChanged(source.Modules,states,before)||PlayerInventoryBaseline.CaptureModuleState(native)!=source.ModuleState)return true;
for(int i=0;i<pointers.Length;i++){var module=native._modules[i];if(module?.Pointer!=pointers[i])return true;}
// The rebuilt entry replaces both the `_sourceItems` slot and `source.Source`, so both views hold
// the same module states. Quantity stays 1 because only single items get here.
int sourceIndex=_sourceItems.IndexOf(source.Source);if(sourceIndex<0)return true;var oldEntry=source.Source.Entry;var updated=new SourceItem(new PlayerInventoryBaseline.Entry{Key=oldEntry.Key,ItemId=oldEntry.ItemId,Quantity=1,Modules=states,ModuleState=oldEntry.ModuleState,
 EquipmentSlot=oldEntry.EquipmentSlot,ClothingSlots=oldEntry.ClothingSlots,ArmourSlot=oldEntry.ArmourSlot,ArmourPoints=oldEntry.ArmourPoints,DefinitionOnly=oldEntry.DefinitionOnly},native);_sourceItems[sourceIndex]=source.Source=updated;source.Modules=states;applied=CraftMatCurrent();return true;}
static bool BeforeMatStage(InventoryLayoutItemGroup __instance,bool __runOriginal,out PlayerInventoryEnforcement __state)
{__state=null;var state=CraftOwner(_guard?._craftSource);if(state==null||__instance?._inventory?.Pointer!=state._inventory.Pointer)return __runOriginal;
// `__state` is set only when staging began, so the finalizer finishes only the stages this prefix
// started.
if(!__runOriginal)return false;try{if(!state.BeginNativeMatStage(__instance))return false;__state=state;return true;}catch(Exception ex){state.Fail("Mat staging failed: "+ex.Message);return false;}}
static Exception AfterMatStage(bool __runOriginal,Exception __exception,PlayerInventoryEnforcement __state)
{__state?.FinishNativeMatStage(__runOriginal,__exception);return __exception;}
static bool BeforeMatAdd(CraftingSystem __instance,ItemInstance __0,bool __runOriginal,out PlayerInventoryEnforcement __state)
{bool original=EnterCraft(__instance,__runOriginal,out __state,out bool owned);if(!owned)return original;if(!original)return false;try{if(__state.AdmitNativeMatIngredient(__0))return true;__state.Fail("Unreserved native mat addition refused; no ingredient credit created.");}catch(Exception ex){__state.Fail(ex.Message);}return false;}
/// <summary>
/// Allows a native removal only while busy, and only for the exact id and count that were armed.
/// Zeroing the count consumes that permit, so a repeat call is refused.
/// </summary>
static bool BeforeMatRemove(CraftingSystem __instance,int __0,int __1,bool __runOriginal,out PlayerInventoryEnforcement __state)
{bool original=EnterCraft(__instance,__runOriginal,out __state,out bool owned);if(!owned)return original;if(!original||!__state._busy||__1<=0||__state._craftMatRemoveId!=__0||__state._craftMatRemoveCount!=__1)return false;__state._craftMatRemoveCount=0;return true;}
/// <summary>
/// The native stash never runs for an owned craft. Ingredients go back through the owner's return
/// path instead.
/// </summary>
static bool BeforeMatStash(CraftingSystem __instance,bool __runOriginal)
{var state=CraftOwner(__instance);if(state==null)return __runOriginal;if(__runOriginal)state.ReturnCraftIngredients(0,true);return false;}
static bool BeforeMatReturnAction(IngredientLayoutItemGroup __instance,bool __runOriginal)
{var state=CraftOwner(_guard?._craftSource);if(state==null||!state.OwnsIngredientGroup(__instance))return __runOriginal;if(__runOriginal&&state.OnThread&&!LocalPlayer.IsInMidAction&&__instance._layoutItems!=null)foreach(var layout in __instance._layoutItems)if(layout!=null&&!layout.WasCollected&&(bool)layout&&layout.IsHighlighted){state.ReturnCraftIngredients(__instance._itemId,false);break;}return false;}
bool OwnsIngredientGroup(IngredientLayoutItemGroup group){var groups=_craftSource?._ingredientLayoutItemGroups;if(group==null||groups==null)return false;foreach(var candidate in groups)if(candidate?.Pointer==group.Pointer)return true;return false;}
static bool BlockMatReturn(IngredientLayoutItemGroup __instance,bool __runOriginal){var state=CraftOwner(_guard?._craftSource);return __runOriginal&&(state==null||!state.OwnsIngredientGroup(__instance));}
bool OwnsResultLayout(CraftingResultLayoutItem layout)
{var groups=_craftSource?._craftingResultLayoutItemGroups;if(layout==null||groups==null)return false;foreach(var group in groups)if(group?._layoutItems!=null)foreach(var item in group._layoutItems)if(item?.Pointer==layout.Pointer)return true;return false;}
static bool BeforeResultAction(CraftingResultLayoutItem __instance,bool __runOriginal){var state=CraftOwner(_guard?._craftSource);return __runOriginal&&(state==null||!state.OwnsResultLayout(__instance)||state.CraftMatIdle());}
static bool BeforeResultStash(CraftingResultLayoutItem __instance,bool __runOriginal){var state=CraftOwner(_guard?._craftSource);if(state==null||!state.OwnsResultLayout(__instance))return __runOriginal;
if(!__runOriginal||!state.CraftMatIdle()||!__instance.gameObject.activeSelf)return false;var result=state._craftResults.Find(item=>item.Layout!=null&&item.Layout.Pointer==__instance.Pointer);
if(result==null){state.Fail("Native result layout has no exact authoritative custody.");return false;}
state._busy=true;try{state.ReturnCraftMatItem(result,true);if(!state.Unchanged()||!state.CraftMatCurrent())throw new InvalidOperationException("Result stash readback differs.");}catch(Exception ex){state.Fail("Craft result custody is uncertain: "+ex.Message);}finally{state._busy=false;}return false;}
/// <summary>
/// Returns null both when no live group has the id and when more than one does, so an ambiguous
/// match counts as absent.
/// </summary>
CraftingResultLayoutItemGroup FindCraftResultGroup(int id)
{CraftingResultLayoutItemGroup found=null;var groups=_craftSource._craftingResultLayoutItemGroups;if(groups==null)return null;foreach(var group in groups)if(group!=null&&!group.WasCollected&&group&&group._itemId==id){if(found!=null)return null;found=group;}return found;}
/// <summary>
/// The ingredient counterpart of FindCraftResultGroup: an ambiguous id counts as absent.
/// </summary>
IngredientLayoutItemGroup FindCraftIngredientGroup(int id)
{IngredientLayoutItemGroup found=null;var groups=_craftSource._ingredientLayoutItemGroups;if(groups==null)return null;foreach(var group in groups)if(group!=null&&!group.WasCollected&&group&&group._itemId==id){if(found!=null)return null;found=group;}return found;}
bool CanPresentCraft(InventoryCraftRecipe recipe)
{
if(_craftResults.Count!=0||!CraftMatCurrent())return false;var groups=_craftSource._craftingResultLayoutItemGroups;if(groups==null||groups.WasCollected)return false;
// The `else` pairs with the `if`: every live group's layout items must all be hidden before
// results are presented.
foreach(var group in groups)if(group==null||group.WasCollected||!group||group._layoutItems==null||group._layoutItems.WasCollected)return false;
else foreach(var item in group._layoutItems)if(item==null||item.WasCollected||!item||item.gameObject.activeSelf)return false;
if(recipe.IsVariant)return true;
// Counts duplicate result ids. For example, results [5,5,7] become {5:2, 7:1}, so group 5 needs at
// least two layout items.
Dictionary<int,int> counts=new();foreach(var result in recipe.Results){counts.TryGetValue(result,out int n);counts[result]=n+1;}
foreach(var count in counts){var group=FindCraftResultGroup(count.Key);if(group?._layoutItems==null||group._layoutItems.WasCollected||group._layoutItems.Count<count.Value)return false;
foreach(var item in group._layoutItems)if(item==null||item.WasCollected||!item||item.gameObject.activeSelf)return false;
}return true;}
bool CraftEffectsMatchBefore(CraftEffectsSnapshot effects)
{
if(CraftVariantPending){
if(!_craftVariant.Prepared||!VariantNativeResultsCurrent()||!VariantCountersMatch(_craftVariant.Plan,false))return false;
return true;}
Dictionary<int,int> expected=new();foreach(int result in _craftSourceRecipe.Results){expected.TryGetValue(result,out int n);expected[result]=n+1;}
if(effects.Counters.Count!=expected.Count)return false;
// Each counter must rise by exactly its listed count and start from the current crafted value.
// `Remove` rejects a repeated id, and the long subtraction cannot overflow.
foreach(var counter in effects.Counters){if(!expected.Remove(counter.ItemId,out int count)||counter.Before<0||(long)counter.After-(long)counter.Before!=count||_craftSource._playerState.GetCrafted(counter.ItemId)!=counter.Before)return false;}
// The recipe's "new" flag must still be what it was when the effects were captured.
return _craftSource._playerState.Get("isNewCraftingRecipe_"+_craftSourceRecipe.Name,false)==effects.RecipeWasNew;}
void StartAuthoritativeCraftPresentation()
{
if(_craftAnimationStarted||_craftPresentationAttempted||!CanPresentCraft(_craftSourceRecipe)||_craftDebitIndex!=_craftSourceRows.Length||!_craftMat.TrueForAll(item=>item.Debited))
throw new InvalidOperationException("Craft presentation lacks exact consumed mat custody or result layouts.");
string bodyFailure;if(!PlayerLifecycle.TryYieldSourceInputHoldForAcceptedWork(_bridge,out bodyFailure))throw new InvalidOperationException("Accepted crafting could not yield the source body hold: "+bodyFailure);
// Result grant keys follow the ingredient rows in one transaction range. For example, with a first
// transaction of 100 and 3 rows, result 1 has key 104.
for(int i=0;i<_craftSourceRecipe.Results.Length;i++){ulong key=_craftSourceReceipt.FirstNativeTransaction+(ulong)_craftSourceRows.Length+(ulong)i;var source=_sourceItems.Find(item=>item.Entry.Key==key);if(source==null||source.Quantity!=1||!Stowed(source.Entry)||source.Entry.ItemId!=_craftSourceRecipe.Results[i])throw new InvalidOperationException("Craft result grant key is absent or differs.");
var instance=source.Instance??new ItemInstance(source.Entry.ItemId);var item=new CraftMatItem(source,instance,true);item.Capture();_craftResults.Add(item);int slot=FindStoredEntry(_currentSnapshot,source.Entry.ItemId,source.Instance);if(slot<0)throw new InvalidOperationException("Craft result is not in exact native storage.");
// Arms a permit for exactly one removal. The removal hook is expected to clear `_permit`, so if it
// is still set, the removal went unobserved.
_permitId=source.Entry.ItemId;_permitQuantity=1;_permitInstance=source.Instance?.Pointer??(nint)0;_permit=true;
bool removed;
try{removed=source.Instance!=null?_manager.TryRemoveItem(source.Instance):_manager.RemoveItems(source.Entry.ItemId,1,false)==1;if(_permit)throw new InvalidOperationException("Craft result removal permit was not observed.");}
finally{_permit=false;}
// The readback must show exactly one item gone from the recorded slot before it becomes the
// current snapshot.
var confirmed=PlayerInventoryBaseline.CaptureRetained(_baseline.Plan);if(!removed||!_currentSnapshot.ConfirmsRemoval(confirmed,slot,1,source.Instance,0)||!item.Current())throw new InvalidOperationException("Craft result mat transfer is uncertain.");
_currentSnapshot=confirmed;}
if(!_craftSource.HasSatisfiedRecipeWithCurrentIngredients(out var selectedRecipe)||selectedRecipe?.Pointer!=_craftSourceRecipe.Recipe.Pointer||!_craftSourceRecipe.Current())
throw new InvalidOperationException("Native recipe selection changed after authoritative custody.");
// `_craftBeginPermit` must be consumed by the native animation path. Clearing it in `finally`
// keeps a throw from leaving the permit armed.
_craftAnimationStarted=_craftStartingNative=_craftBeginPermit=true;try{if(!_craftSource.TryCombineIngredients()||_craftBeginPermit)throw new InvalidOperationException("Native combine did not enter its approved animation path.");}finally{_craftStartingNative=_craftBeginPermit=false;}}
void PlaceAuthoritativeCraftResults()
{if(!_craftCompleting||_craftResultsPlaced)throw new InvalidOperationException("Craft result placement was repeated.");_craftResultsPlaced=true;
foreach(var item in _craftResults){var group=FindCraftResultGroup(item.Source.Entry.ItemId);if(group==null||!item.Current()||!group.TryAddItem(item.Native,item.Source.Entry.ItemId,1))throw new InvalidOperationException("Native result layout rejected its exact granted instance.");
// Exactly one active layout may hold the granted instance's pointer.
foreach(var layout in group._layoutItems)if(layout!=null&&!layout.WasCollected&&(bool)layout&&layout.gameObject.activeSelf&&layout.ItemInstance?.Pointer==item.Native.Pointer){if(item.Layout!=null)throw new InvalidOperationException("Result instance appeared in multiple layouts.");item.Layout=layout;}
if(item.Layout==null)throw new InvalidOperationException("Native result layout lost its exact instance.");item.Placed=true;}}
void ClearConsumedCraftIngredients()
{if(!_craftCompleting||!_craftResultsPlaced||_craftIngredientsCleared)throw new InvalidOperationException("Craft ingredient visual consumption is out of order.");_craftIngredientsCleared=true;
foreach(var row in _craftSourceRecipe.Ingredients)RemoveCraftMatVisual(row.Id,row.Quantity);_craftMat.Clear();}
static bool BeforeAuthoritativeCraftComplete(CraftingSystem __instance,CraftingRecipe __0,bool __runOriginal,out CraftCompletionState __state)
{bool original=EnterCraft(__instance,__runOriginal,out var owner,out bool owned);__state=new(owner,false,owner?._busy==true);if(!owned)return original;
if(!original||!owner._craftUiPending||!owner._craftAnimationStarted||owner._craftPresentationAttempted||__0?.Pointer!=owner._craftSourceRecipe?.Recipe.Pointer||(owner._craftProxyEntries!=1&&(!owner._craftStartingNative||__0.HasCraftAnimation)))return false;
try{if(!owner.CraftSourceCurrent()||!owner._craftSourceRecipe.Current()||!owner.CraftMatCurrent()||!owner.Unchanged()||!owner.CraftEffectsMatchBefore(owner._craftSourceEffects))throw new InvalidOperationException("Native completion no longer matches authoritative effects and custody.");
var results=__0.GenerateResultingItems();
var expectedCounters=owner.CraftVariantPending?owner._craftVariant.Plan.CounterResults:owner._craftSourceRecipe.Results;
// Result ids must match the expected ids in the same order, not just as a set.
if(results==null||results.Count!=expectedCounters.Length)throw new InvalidOperationException("Native completion result count differs from the reserved recipe.");for(int i=0;i<results.Count;i++){var actual=results[i]?.Id;var expected=expectedCounters[i];if(actual!=expected)throw new InvalidOperationException("Native completion result order differs.");}
// Flags are set only after every check has passed.
owner._busy=owner._craftCompleting=owner._craftPresentationAttempted=__state.Ran=true;
return true;}catch(Exception ex){owner.Fail(ex.Message);return false;}}
}
