/*
 * Client-side handle for one module-storage container, identified by a string key, that starts
 * two-phase transfers between native item instances and the container's stack store. Every entry
 * point first passes CanBegin, which requires a local container with no Pending operation that the
 * host has synchronized. Deposits and withdrawals get a native transfer from ModuleStorageNative
 * and pass it to ModuleStorage.Begin, which yields a ModuleStorageOperation tagged with the
 * current epoch. Staging a withdrawn ingredient and collecting a crafted result check native
 * pointer identity before and after each native call. Their results separate Refused, where
 * nothing native was attempted, from Unconfirmed, where a native call was entered without a
 * confirmed outcome.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text.Json;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using Sons.Crafting;
using Sons.Gameplay.GameSetup;
using Sons.Inventory;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dortelio.Sons;

/// <summary>A supported, non-leveled stack stored on one module-storage container.</summary>
public sealed class ModuleStorageContainer
{
    internal ModuleStorageContainer(string key) => this.Key = key;
    /// <summary>Stable container key.</summary>
    public string Key { get; }
    /// <summary>Reads the in-progress local stack snapshot without changing native containers.</summary>
    public ModuleStackSnapshot ReadSnapshot() { ModuleStorage.EnsureLocal(this); return Store.ReadSnapshot(); }
    /// <summary>
    /// Stack store behind this container; TryWithdraw takes its item from the last run of this
    /// store's snapshot.
    /// </summary>
    internal ModuleStackStore Store;
    /// <summary>
    /// While this is non-null CanBegin refuses, so this gate admits only one transfer per container
    /// at a time.
    /// </summary>
    internal ModuleStorageOperation Pending;

    /// <summary>
    /// Shared precondition gate that reports failure through detail instead of throwing: any
    /// exception from these checks is caught and its message becomes detail.
    /// </summary>
    internal bool CanBegin(out string detail)
    {
        try
        {
            ModuleStorage.EnsureLocal(this);
            ModuleStorage.Require(Pending == null, "A transfer is already pending or requires recovery.");
            ModuleStorage.Require(ModuleStorage.IsSynchronized(this), "The host has not synchronized this container yet.");
            detail = "";
            return true;
        }
        catch (Exception ex)
        {
            detail = ex.Message;
            return false;
        }
    }

    /// <summary>Starts a deposit of the given native instance into module storage.</summary>
    public bool TryDeposit(ItemInstance item, out ModuleStorageOperation operation, out string detail)
    {
        operation = null;
        // Native preparation runs only after the gate passes; detail holds the reason from
        // whichever step failed.
        if (!CanBegin(out detail) || !ModuleStorageNative.TryPrepareDeposit(item, out ModuleStorageNative.NativeTransfer transfer, out detail))
            return false;
        // The true argument marks this operation as a deposit.
        return ModuleStorage.Begin(this, true, transfer, out operation, out detail);
    }

    /// <summary>Starts a withdrawal of the last stored item.</summary>
    public bool TryWithdraw(out ModuleStorageOperation operation, out string detail)
    {
        operation = null;
        if (!CanBegin(out detail))
            return false;
        ModuleStackSnapshot snapshot = Store.ReadSnapshot();
        // An empty store is refused before any native preparation is attempted.
        if (snapshot.Runs.Count == 0)
        {
            detail = "Module storage is empty.";
            return false;
        }
        IReadOnlyList<ModuleStackRun> runs = snapshot.Runs;
        // The last run is the one withdrawn: with runs [A, B, C], C's snapshot is prepared.
        if (!ModuleStorageNative.TryPrepareWithdraw(runs[runs.Count - 1].Snapshot, out ModuleStorageNative.NativeTransfer transfer, out detail))
            return false;
        // The false argument marks this operation as a withdrawal.
        return ModuleStorage.Begin(this, false, transfer, out operation, out detail);
    }

    /// <summary>Stages the exact instance of a completed withdrawal as a crafting ingredient.</summary>
    public bool TryStageWithdrawnIngredient(ModuleStorageOperation operation, InventoryLayoutItemGroup group, InventoryLayoutItem source, out CraftingTransferResult result)
    {
        result = null;
        // Separates failures before native staging, reported as refused, from exceptions after it,
        // whose outcome is unknown.
        bool stagingEntered = false;
        try
        {
            if (!CanBegin(out string reason))
                return RefuseStage(0, reason, out result);
            // The operation must be a completed withdrawal owned by this container and started in
            // the current epoch, so an operation from an earlier world is rejected.
            if (operation == null || operation.Container != this || operation.Deposit || operation.Epoch != ModuleStorage.CurrentEpoch || operation.State != ModuleStorageOperationState.Completed)
                return RefuseStage(0, "Staging requires a completed withdrawal belonging to this container and current world.", out result);
            ItemInstance withdrawn = operation.Item;
            bool exactInstance = withdrawn is not null && !withdrawn.WasCollected && Crafting.CraftExecutionLive(source);
            if (exactInstance)
            {
                ItemInstance visible = source.ItemInstance;
                // Identity is decided by native pointer equality, not by item id, so an
                // equal-looking copy in the visible slot is refused.
                exactInstance = visible is not null && !visible.WasCollected && visible.Pointer == withdrawn.Pointer;
            }
            if (!exactInstance)
                return RefuseStage(0, "The visible source must contain the exact withdrawn native instance.", out result);
            stagingEntered = true;
            return Crafting.TryStageIngredient(group, source, out result);
        }
        catch (Exception ex)
        {
            if (stagingEntered)
            {
                // Marked attempted and Unconfirmed so the caller neither retries nor compensates
                // for staging that may already have happened.
                result = new CraftingTransferResult(CraftingTransferKind.StageIngredient, true, true, 0, CraftingExecutionOutcome.Unconfirmed, null, false, "Native staging escaped without a receipt. Do not retry or compensate. " + ex.Message);
                return false;
            }
            return RefuseStage(0, ex.Message, out result);
        }
    }

    /// <summary>Collects a crafted result and deposits it into module storage.</summary>
    public bool TryCollectAndDeposit(CraftingResultLayoutItem source, out ModuleStorageOperation operation, out string detail)
    {
        // Boolean wrapper over the receipt flow; the operation and detail are copied from the
        // receipt.
        ModuleStorageCraftingReceipt receipt = CollectAndDepositWithReceipt(source);
        operation = receipt.Operation;
        detail = receipt.Detail;
        return receipt.DepositSubmitted;
    }

    /// <summary>Collects a crafted result and deposits it into module storage, reporting every step in a receipt.</summary>
    public ModuleStorageCraftingReceipt CollectAndDepositWithReceipt(CraftingResultLayoutItem source)
    {
        CraftingTransferResult collection = null;
        ModuleStorageOperation operation = null;
        // These locals record how far the flow got; Receipt() builds its result from them on every
        // exit, including the catch block.
        int itemId = 0;
        bool collectionCallEntered = false;
        bool exactInstanceConfirmed = false;
        bool depositCallEntered = false;
        bool depositSubmitted = false;
        string detail = "Collection could not be prepared.";

        ModuleStorageCraftingReceipt Receipt()
        {
            // When no collection receipt exists, one is synthesized: Unconfirmed if the native
            // collect call was entered, otherwise Refused.
            CraftingTransferResult collectionResult = collection ?? new CraftingTransferResult(CraftingTransferKind.CollectResult, collectionCallEntered, false, itemId, collectionCallEntered ? CraftingExecutionOutcome.Unconfirmed : CraftingExecutionOutcome.Refused, null, false, detail);
            return new ModuleStorageCraftingReceipt(collectionResult, collection != null, exactInstanceConfirmed, depositCallEntered, depositSubmitted, operation, detail);
        }

        try
        {
            if (!CanBegin(out detail))
                return Receipt();
            if (!Crafting.CraftExecutionLive(source) || !source.isActiveAndEnabled)
            {
                detail = "A live visible native crafted result is required.";
                return Receipt();
            }
            ItemInstance crafted = source.ItemInstance;
            // Only live, uncollected instances whose data has _eachInstanceIsUnique set are
            // accepted, so that identity can be tracked by pointer.
            if (crafted is null || crafted.WasCollected || !Crafting.CraftExecutionLive(crafted.Data) || !crafted.Data._eachInstanceIsUnique)
            {
                detail = "Collection into module storage requires an actual unique native result instance.";
                return Receipt();
            }
            itemId = crafted._itemID;
            // The captured snapshot is discarded; capture serves only as a check that the result
            // can be represented in module storage.
            if (!ItemModuleSnapshot.TryCapture(crafted, out _, out detail))
                return Receipt();
            // The gate is checked again just before the native call, because the container's state
            // may have changed during capture.
            if (!CanBegin(out detail))
                return Receipt();
            ItemInstance current = source.ItemInstance;
            // Guards against the result slot holding a different native instance than the one
            // validated above.
            if (current is null || current.Pointer != crafted.Pointer)
            {
                detail = "The native result changed while preparing collection; nothing was collected.";
                return Receipt();
            }
            // Set before the call so that an exception thrown inside it is reported as
            // unconfirmed, not refused.
            collectionCallEntered = true;
            bool collected = Crafting.TryCollectCraftedResult(source, out collection);
            if (collection == null)
            {
                detail = "Native collection returned without a receipt and is unconfirmed. No module deposit was submitted; do not retry or grant a replacement.";
                return Receipt();
            }
            if (!collected || !collection.Completed)
            {
                // The suffix depends on whether collection was attempted: attempted but not
                // completed warns against retry, otherwise it notes that no deposit was made.
                detail = collection.Detail + (collection.Attempted && !collection.Completed ? " Collection is unconfirmed; do not retry or grant a replacement." : " No module deposit was submitted.");
                return Receipt();
            }
            ItemInstance transferred = collection.TransferredInstance;
            // The transferred instance must be the same native object that was validated, or the
            // deposit is skipped.
            if (!collection.ExactInstancePreserved || transferred is null || transferred.WasCollected || transferred.Pointer != crafted.Pointer)
            {
                detail = "Native collection did not retain the exact result identity. No deposit or replacement was submitted.";
                return Receipt();
            }
            exactInstanceConfirmed = true;
            // Set before TryDeposit so that an exception during deposit is reported as unconfirmed
            // custody.
            depositCallEntered = true;
            bool deposited = TryDeposit(transferred, out operation, out detail);
            // A success without an operation cannot be tracked, so submission is left unconfirmed
            // and depositSubmitted stays false.
            if (deposited && operation == null)
            {
                detail = "Native collection completed; deposit returned without an operation and its submission is unconfirmed. Do not retry, refund or grant a replacement.";
                return Receipt();
            }
            depositSubmitted = deposited;
            // The refusal prefix is added only when no operation exists or it ended Refused; other
            // failed operations keep TryDeposit's own detail.
            if (!deposited && (operation == null || operation.State == ModuleStorageOperationState.Refused))
                detail = "Native collection completed; deposit was refused and no return to the mat was attempted. " + detail;
            return Receipt();
        }
        catch (Exception ex)
        {
            // Picks the collection wording: completed receipt gives "completed"; an attempted
            // receipt, or no receipt after the call was entered, gives "unconfirmed"; otherwise
            // "refused before native transfer".
            string collectionState = (collection?.Completed ?? false)
                ? "Native collection completed. "
                : (collection?.Attempted ?? false) || (collection == null && collectionCallEntered)
                    ? "Native collection is unconfirmed. "
                    : "Collection was refused before native transfer. ";
            detail = collectionState + (depositCallEntered ? "Deposit submission or later storage custody is unconfirmed. " : "No module deposit was submitted. ") + ex.Message + " No automatic retry, refund or replacement was performed.";
            return Receipt();
        }
    }

    /// <summary>
    /// Builds a refusal with attempted and completed both false, and always returns false so
    /// callers can return it directly.
    /// </summary>
    private static bool RefuseStage(int itemId, string detail, out CraftingTransferResult result)
    {
        result = new CraftingTransferResult(CraftingTransferKind.StageIngredient, false, false, itemId, CraftingExecutionOutcome.Refused, null, false, detail);
        return false;
    }
}

/// <summary>Current progress of a module storage transfer.</summary>
public enum ModuleStorageOperationState { Pending, Preparing, Awaiting, Completed, Refused, Expired, Cancelled, Failed, NeedsDisconnectRecovery, Unconfirmed }
/// <summary>Receipt for depositing a crafted result into module storage. Retry must inspect this before attempting execution again.</summary>
public sealed class ModuleStorageCraftingReceipt
{
    internal ModuleStorageCraftingReceipt(CraftingTransferResult collection, bool collectionSubmitted, bool exactInstancePreserved, bool depositCallEntered, bool depositSubmitted, ModuleStorageOperation operation, string detail)
    { this.Collection = collection; this.CollectionSubmitted = collectionSubmitted; this.ExactInstancePreserved = exactInstancePreserved; this.DepositCallEntered = depositCallEntered; this.DepositSubmitted = depositSubmitted; this.Operation = operation; this.Detail = detail; }
    /// <summary>Native or prior-command collection result. Completed means native collection succeeded.</summary>
    public CraftingTransferResult Collection { get; }
    /// <summary>True when native collection returned a receipt.</summary>
    public bool CollectionSubmitted { get; }
    /// <summary>
    /// Alias of CollectionSubmitted.
    /// </summary>
    public bool CollectionReceiptAvailable => CollectionSubmitted;
    /// <summary>
    /// Reads Collection.Completed; Collection is never null because Receipt() synthesizes one when
    /// no receipt exists.
    /// </summary>
    public bool CollectionConfirmed => Collection.Completed;
    /// <summary>Whether the collected instance was confirmed to be the exact native result.</summary>
    public bool ExactInstancePreserved { get; }
    /// <summary>
    /// Alias of ExactInstancePreserved.
    /// </summary>
    public bool ExactInstanceConfirmed => ExactInstancePreserved;
    /// <summary>Whether the deposit command was entered. True with failure means its outcome is unconfirmed.</summary>
    public bool DepositCallEntered { get; }
    /// <summary>True when the collected instance was submitted to module storage.</summary>
    public bool DepositSubmitted { get; }
    /// <summary>Optional two-phase host command.</summary>
    public ModuleStorageOperation Operation { get; }
    /// <summary>Specific, non-secret success or refusal reason.</summary>
    public string Detail { get; }
}
/// <summary>Two-phase native module storage transfer.</summary>
public sealed class ModuleStorageOperation
{
    /// <summary>
    /// Id is generated and Started is read from ModuleStorage.Now when the operation is
    /// constructed.
    /// </summary>
    internal ModuleStorageOperation(ModuleStorageContainer container, bool deposit, ModuleStorageNative.NativeTransfer transfer, ModuleStackStore.PreparedChange change, Guid epoch)
    { this.Container = container; this.Deposit = deposit; this.Transfer = transfer; this.Change = change; this.Epoch = epoch; }
    /// <summary>Opaque client-local operation id.</summary>
    public Guid Id { get; } = Guid.NewGuid();
    /// <summary>Current state.</summary>
    public ModuleStorageOperationState State { get; internal set; }
    /// <summary>Secret-safe current status or terminal reason.</summary>
    public string Detail { get; internal set; } = "Waiting for host approval.";
    /// <summary>The retained instance for deposit, or the uniquely validated withdrawn instance after Completed.</summary>
    public ItemInstance Item { get; internal set; }

    internal readonly bool Deposit;
    /// <summary>
    /// Compared with ModuleStorage.CurrentEpoch when staging a withdrawal, so an operation from an
    /// earlier world cannot be used.
    /// </summary>
    internal readonly Guid Epoch;
    internal readonly ModuleStorageNative.NativeTransfer Transfer;
    internal readonly ModuleStackStore.PreparedChange Change;
    internal readonly double Started = ModuleStorage.Now;
    internal ModuleStorageContainer Container { get; }
    internal bool LocalCommitted;
    internal ControlPeer Peer;
}
