/*
 * Guards the local player's native inventory so that only admitted writes can change it.
 * InstallHarmonyPatches runs once and patches native inventory, item-manager, equipment, drop,
 * perishable, volume and consumption methods. Each prefix raises a shared writer depth through
 * EnterWriter, and its finalizer lowers it through AfterWriter or a wrapper. A prefix lets the
 * native method run when its target is not protected, or when a single-use permit matches the
 * exact arguments and depth; otherwise it skips the original and reports failure. ApplyRemoval
 * arms such a permit, calls the native remover and accepts the outcome only after a fresh snapshot
 * confirms it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Dortelio.Loader;
using TheForest.Utils;

namespace Dortelio.Sons {

// Sole live owner of inventory lifecycle and equipment boundary decisions.
public sealed partial class PlayerInventoryEnforcement : IDisposable {
    /// <summary>
    /// Applies one removal frame to the native inventory. It returns false before arming anything
    /// unless gameplay is active, inventory ingress is not frozen and the live inventory still
    /// matches _currentSnapshot. Craft-material frames are settled entirely by
    /// TryApplyCraftMatRemoval, whose own result is returned.
    /// </summary>
    bool ApplyRemoval(in PlayerInventoryFrame frame) {
        if (_bridge?.IsGameplayActive != true || InventoryFrozen || !Unchanged()) return false;
        bool craftMatResult;
        if (TryApplyCraftMatRemoval(frame, out craftMatResult)) return craftMatResult;
        SourceItem source = null;
        // Takes the first source item whose entry key equals the frame key; depleted items
        // (Quantity 0) are skipped.
        foreach (SourceItem item in _sourceItems) {
            if (item.Quantity != 0 && item.Entry.Key == frame.Key) { source = item; break; }
        }
        // The source must be stowed, carry the frame's item id, have exactly the quantity the
        // frame expects beforehand, and hold at least the amount to remove. For example, a frame
        // removing 3 with BeforeQuantity 5 needs source.Quantity == 5.
        if (source == null || !Stowed(source.Entry) ||
            source.Entry.ItemId != frame.ItemId ||
            source.Quantity != frame.BeforeQuantity ||
            source.Quantity < frame.Quantity) return false;
        // A unique instance can be removed only one unit at a time, and only while its native
        // object has not been collected.
        if (source.Instance != null &&
            (frame.Quantity != 1 || source.Instance.WasCollected)) return false;

        // The snapshot index of the stored entry is kept so that ConfirmsRemoval later checks this
        // exact entry.
        int storedIndex = FindStoredEntry(_currentSnapshot, frame.ItemId, source.Instance);
        if (storedIndex < 0) return false;
        // Arms the single-use permit that BeforeRemoveStack or BeforeRemoveInstance consumes. A
        // zero _permitInstance marks a stack removal, which is how the two prefixes tell the two
        // kinds apart.
        _permitId = frame.ItemId;
        _permitQuantity = frame.Quantity;
        _permitInstance = source.Instance?.Pointer ?? IntPtr.Zero;
        _permit = true;
        bool removed;
        try {
            // An instance removal goes through TryRemoveItem. A stack removal counts only when
            // RemoveItems reports exactly frame.Quantity removed; a blocked prefix reports 0, so
            // it fails here.
            removed = source.Instance != null
                ? _manager.TryRemoveItem(source.Instance)
                : _manager.RemoveItems(frame.ItemId, frame.Quantity, false)
                    == frame.Quantity;
            // An admitting prefix clears _permit, so a permit still set means no patched prefix
            // let the call through and the outcome is rejected. The finally clears the permit on
            // every path, including exceptions, so it cannot admit a later native write.
            if (_permit) return false;
        } finally { _permit = false; }
        // The bridge target, role and load count are checked again after the native call, because
        // that call may have run game code.
        if (!removed || !Current()) return false;
        var afterSnapshot = PlayerInventoryBaseline.CaptureRetained(_baseline.Plan);
        // The fresh snapshot must differ from the stored one only by frame.Quantity at
        // storedIndex, for this instance and no other change. Only then are the source quantity
        // and snapshot advanced.
        if (!_currentSnapshot.ConfirmsRemoval(afterSnapshot, storedIndex, frame.Quantity,
            source.Instance, 0)) return false;
        // Continuing the example, 5 - 3 leaves source.Quantity at 2, which agrees with the
        // snapshot adopted on the next line.
        source.Quantity -= frame.Quantity;
        _currentSnapshot = afterSnapshot;
        Detail = "Exact server removal applied; all remaining stacks, instances and " +
            "native module data preserved.";
        return true;
    }
    /// <summary>
    /// True only while the bridge reads a current target and no load has happened since the
    /// baseline. With no authority, this is the client side: the target must be a non-owned entity
    /// that is the local player's own entity, and the source objects must still be alive. With an
    /// authority, the bridge and Bolt must both report server, and the target must be owned.
    /// </summary>
    bool Current() {
        BoltEntity current;
        return _bridge != null && _bridge.TryReadCurrentTarget(out current) &&
            _load == SaveLifecycle.State.BeforeLoadCount && (_authority == null
            ? !_bridge.IsServer && !current.isOwner && (LocalPlayer.Entity?.Pointer ==
                current.Pointer) && SourceLifetime()
            : _bridge.IsServer && BoltNetwork.isServer && current.isOwner);
    }
    /// <summary>
    /// Checks by pointer that the captured inventory and manager are non-null, not collected and
    /// pass their implicit boolean checks. They must still be the objects the local player exposes,
    /// under the same root GameObject, with an unchanged load count.
    /// </summary>
    bool SourceLifetime() {
        return _inventory != null && !_inventory.WasCollected && _inventory &&
            _manager != null && !_manager.WasCollected && _manager &&
            LocalPlayer.Inventory?.Pointer == _inventory.Pointer &&
            LocalPlayer.GameObject?.Pointer == _root &&
            _inventory._itemInstanceManager?.Pointer == _manager.Pointer &&
            _load == SaveLifecycle.State.BeforeLoadCount;
    }
    /// <summary>
    /// A changed source lifetime fails at once. Otherwise a newly captured retained snapshot must
    /// match _currentSnapshot locally, so any native change made outside this guard makes removal
    /// and cancellation refuse.
    /// </summary>
    bool Unchanged() {
        if (!SourceLifetime()) return false;
        return _currentSnapshot.LocalMatches(
            PlayerInventoryBaseline.CaptureRetained(_baseline.Plan));
    }
    /// <summary>
    /// Compares the caller with the thread recorded in _thread; cancellation, Dispose and every
    /// NativeEquip or GuardManager lookup require it.
    /// </summary>
    bool OnThread => Environment.CurrentManagedThreadId == _thread;
    /// <summary>
    /// True only when the ingress fence reports the inventory as fenced and also reports the result
    /// as inconclusive.
    /// </summary>
    bool InventoryFrozen { get {
        bool inconclusive; return PlayerLifecycle.IsInventoryIngressFenced(_inventory,
            out inconclusive) && inconclusive;
    } }
    /// <summary>
    /// An entry is stowed only when it has no equipment slot, no clothing slot bits and no armour
    /// slot, and is not definition-only.
    /// </summary>
    static bool Stowed(PlayerInventoryBaseline.Entry entry) {
        return entry.EquipmentSlot < 0 && entry.ClothingSlots == 0 &&
            entry.ArmourSlot < 0 && !entry.DefinitionOnly;
    }
    /// <summary>
    /// Latches the fault state. Only the first failure's detail is kept, and the consumption
    /// presentation is retired only on that first call. Native world intent is retired on every
    /// call.
    /// </summary>
    void Fail(string detail) {
        bool terminalFirst = !IsFaulted;
        // Inventory invariants are coupled: a diverged/absent native consumer makes
        // blocking the transaction alone insufficient. Hide the projection instead of
        // leaving diagnostic text beside stale native consumables.
        if (!IsFaulted) Detail = detail;
        IsFaulted = true; IsArmed = false;
        RefreshEquipmentIntent();
        if (terminalFirst) RetireConsumptionPresentation();
        RetireNativeWorldIntent();
        // A grant still waiting for confirmation becomes an unconfirmed reply in _lastReply, so
        // the pending grant is answered rather than dropped.
        if (_hasIncomingGrant) {
            var grant = _incomingGrant; grant.Kind = PlayerInventoryMessage.GrantUnconfirmed;
            _lastReply = grant; _hasIncomingGrant = false;
        }
        // The authority receives Detail, which holds the first failure's text and not necessarily
        // this call's.
        _authority?.FaultEnforcement(Detail);
    }
    /// <summary>
    /// Delegates to TryCancelBeforeRetirement unchanged.
    /// </summary>
    public bool TryCancelSource(out string detail) {
        return TryCancelBeforeRetirement(out detail);
    }
    /// <summary>
    /// Cancellation is allowed only on the owning thread, with no busy or nested writer work,
    /// before any bridge is bound, and while this instance is the registered guard. On every
    /// refusal, detail keeps the preset message assigned below.
    /// </summary>
    public bool TryCancelBeforeRetirement(out string detail) {
        detail = "Cancellation requires the unchanged original native owner before " +
            "bridge binding.";
        if (!OnThread || _busy || _writerDepth != 0 || _bridge != null || _guard != this) return false;
        try {
            BoltEntity current = LocalPlayer.Entity;
            // The local entity must be the same attached, owned object captured originally, with
            // the network id recorded in the baseline plan. The inventory must also be unchanged.
            if (current == null || current.WasCollected || _originalEntity == null ||
                _originalEntity.WasCollected ||
                current.Pointer != _originalEntity.Pointer || !current.isAttached ||
                !current.isOwner ||
                current.networkId.PackedValue != _baseline.Plan.OldNetworkId ||
                !Unchanged()) return false;
            // _guard is cleared before Dispose so that ProtectsManager and
            // IsSpecializedInventoryHeld stop treating this inventory as guarded.
            _guard = null; Dispose();
            detail = "Original inventory guard released after exact unchanged-source cancellation.";
            return true;
        } catch (Exception ex) { detail = "Inventory cancellation failed: " + ex.Message; return false; }
    }
    /// <summary>
    /// Must run on the game thread; a second call returns early once IsDisposed is set.
    /// Presentations, world intent and craft transport are retired before the disposed flag is
    /// raised.
    /// </summary>
    public void Dispose() {
        if (!OnThread) throw new InvalidOperationException(
            "Dispose inventory enforcement on its game thread.");
        if (IsDisposed) return;
        _statProjection?.Dispose();
        RetireConsumptionPresentation();
        RetireNativeWorldIntent();
        RetireCraftEffectTransport();
        IsDisposed = true; IsArmed = false;
        RefreshEquipmentIntent();
        // Bridge retirement and datagram handlers are detached only if they were attached, which
        // keeps unsubscribe from touching a null bridge.
        if (_registered) {
            _bridge.Retired -= Dispose; Datagrams.Received -= Receive;
            _registered = false;
        }
        ReleaseAllDetachedModules();
        ReleaseEquipListener();
        RetireNativeEquipment();
        // Revalidation/Fault may be entered by a bridge callback after the game-thread
        // tick has released _ticking. Package finalizers must not silently delete the
        // active runner in that window; requeue and let the authoritative tick retire it.
        if (HoldsDetachedModules || _nativeEquip != null) {
            if (!Active.Contains(this)) Active.Add(this);
        }
        // The instance leaves Active only when it is not mid-tick and holds no detached modules
        // and no native equipment transfer.
        if (!_ticking && !HoldsDetachedModules && _nativeEquip == null)
            Active.Remove(this);
    }
    /// <summary>
    /// Runs at most once per process, because _hookAttempted is set before any check, so a refusal
    /// or failure is never retried. The calling thread becomes _hookThread, the only thread whose
    /// writers EnterWriter counts. Each target pairs a native method with the name of its prefix.
    /// </summary>
    internal static void InstallHarmonyPatches(HarmonySupportSnapshot support,
        Action<string> warning) {
        if (_hookAttempted) return;
        _hookAttempted = true;
        // A refusal is a safe capability denial; it must not create a second live
        // transaction patch set.
        if (support?.SafeForHarmonyPatches != true || !GameBuild.IsRecognized) return;
        _hookThread = Environment.CurrentManagedThreadId;
        Harmony harmony = null;
        try {
            Type manager = typeof(global::Sons.Inventory.ItemInstanceManager);
            Type inventory = typeof(TheForest.Items.Inventory.PlayerInventory);
            (MethodInfo Method, string Name)[] targets = {
                (AccessTools.Method(manager, "TryAddItems", new[]
                    { typeof(int), typeof(int), typeof(bool) }), "BeforeAddStack"),
                (AccessTools.Method(manager, "TryAddItem", new[] { typeof(int) }),
                    "BlockManagerBoolean"),
                (AccessTools.Method(manager, "TryAddItem",
                    new[] { typeof(global::Sons.Inventory.ItemInstance), typeof(bool) }),
                    "BeforeAddInstance"),
                (AccessTools.Method(manager, "RemoveItems", new[]
                    { typeof(int), typeof(int), typeof(bool) }), "BeforeRemoveStack"),
                (AccessTools.Method(manager, "TryRemoveItem",
                    new[] { typeof(global::Sons.Inventory.ItemInstance) }),
                    "BeforeRemoveInstance"),
                (AccessTools.Method(manager, "RemoveAll", Type.EmptyTypes),
                    "BlockManager"),
                (AccessTools.Method(manager, "RemoveAll", new[]
                    { typeof(int), typeof(bool) }), "BlockManager"),
                (AccessTools.Method(manager, "SetItemMaxCount", new[]
                    { typeof(int), typeof(int) }), "BlockManager"),
                (AccessTools.Method(manager, "DeserializeItemsFromExternalData",
                    new[] { typeof(global::Sons.Inventory.ItemInstanceManager
                        .ItemInstanceManagerSaveData) }), "BlockManager"),
                (AccessTools.Method(inventory, "AddItem", new[] { typeof(int),
                    typeof(int), typeof(bool), typeof(bool),
                    typeof(global::Sons.Inventory.ItemInstance) }), "BeforeAddInventory"),
                (AccessTools.Method(inventory, "RemoveItem", new[] { typeof(int),
                    typeof(int), typeof(bool), typeof(bool), typeof(bool),
                    typeof(global::Sons.Inventory.ItemInstance), typeof(bool) }),
                    "BeforeRemoveInventory"),
                (AccessTools.Method(inventory, "TryEquip", new[]
                    { typeof(int), typeof(bool), typeof(bool), typeof(bool) }),
                    "BeforeEquipById"),
                (AccessTools.Method(inventory, "TryEquip", new[] {
                    typeof(global::Sons.Inventory.ItemInstance), typeof(bool),
                    typeof(bool), typeof(Il2CppSystem.Nullable<global::Sons
                        .Items.Core.EquipmentSlot>), typeof(bool), typeof(bool) }),
                    "BeforeEquipExact"),
                (AccessTools.Method(inventory, "TryTransferToSlotEquip",
                    new[] { typeof(global::Sons.Inventory.ItemInstance),
                        typeof(global::Sons.Items.Core.EquipmentSlot), typeof(global::Sons
                        .Items.Core.EquipmentSlot), typeof(bool) }),
                    "BlockInventoryBoolean"),
                (AccessTools.Method(inventory, "UnequipItemAtSlot", new[]
                    { typeof(global::Sons.Items.Core.EquipmentSlot), typeof(bool),
                      typeof(bool), typeof(bool), typeof(bool), typeof(bool),
                      typeof(bool) }), "BeforeUnequip"),
                (AccessTools.Method(inventory, "DropItem", new[] {
                    typeof(global::Sons.Inventory.ItemInstance), typeof(bool),
                    typeof(int) }), "BlockInventory"),
                (AccessTools.Method(inventory, "DropItemFromInventory", new[] {
                    typeof(int), typeof(UnityEngine.GameObject).MakeByRefType() }),
                    "BlockDrop"),
                (AccessTools.Method(inventory, "RemoveAllItemsOnDeath", Type.EmptyTypes),
                    "BlockInventory"),
                (AccessTools.Method(inventory,
                    "Sons_Save_ISaveGameSerializer_TheForest_Items_Inventory_PlayerInventory" +
                    "_PlayerInventorySaveData__OnDeserialize",
                    new[] { typeof(TheForest.Items.Inventory.PlayerInventory.PlayerInventorySaveData) }),
                    "BlockInventory"),
                (AccessTools.Method(typeof(CoopPlayerCallbacks), "OnEvent",
                    new[] { typeof(PlayerAddItem) }), "BeforeNativeGrant"),
                (AccessTools.Method(typeof(global::Sons.Inventory
                        .PerishableItemInstanceModule), "Update", Type.EmptyTypes),
                    "BeforePerishableUpdate"),
                (AccessTools.Method(typeof(global::Sons.Inventory
                        .VolumeContainerItemInstanceModule), "SetContents",
                    new[] { typeof(float), typeof(global::Sons.Items.Core.StatRecipe) }),
                    "BeforeVolumeMutation"),
                (AccessTools.Method(typeof(global::Sons.Inventory
                        .VolumeContainerItemInstanceModule), "Refill",
                    new[] { typeof(float), typeof(global::Sons.Items.Core.StatRecipe) }),
                    "BeforeVolumeMutation"),
                (AccessTools.Method(typeof(global::Sons.Inventory
                        .VolumeContainerItemInstanceModule), "Empty",
                    new[] { typeof(float) }), "BeforeVolumeEmpty"),
                (AccessTools.Method(typeof(global::Sons.Inventory
                        .PerishableItemInstanceModule), "SetState",
                    new[] { typeof(global::Sons.Items.Core.PerishableItemData.State),
                        typeof(float), typeof(bool) }), "BeforePerishableState"),
                (AccessTools.Method(typeof(global::Sons.Inventory
                        .PerishableItemInstanceModule), "Decay", Type.EmptyTypes),
                    "BlockPerishableMutation"),
                (AccessTools.Method(typeof(global::Sons.Inventory
                        .PerishableItemInstanceModule), "LoadFromSave",
                    new[] { typeof(global::Sons.Inventory.ItemInstanceModule
                        .SaveData) }), "BlockPerishableMutation"),
                (AccessTools.Method(typeof(global::Sons.Inventory.InventoryEdibleItem),
                    "TryPerformAction",
                    new[] { typeof(global::Sons.Inventory.ItemInstance), typeof(bool) }),
                    "BeforePlainIntake"),
                (AccessTools.Method(typeof(TheForest.Player.Actions.PlayerConsumeItemAction),
                    "ConsumeItem", new[] { typeof(global::Sons.Inventory.ItemInstance),
                    typeof(bool), typeof(TheForest.Player.Actions.PlayerConsumeItemAction
                        .OnConsumeComplete) }), "BeforeConsumptionEntry"),
                (AccessTools.Method(typeof(TheForest.Player.Actions.PlayerConsumeItemAction),
                    "ApplyStats", new[] { typeof(global::Sons.Inventory.ItemInstance) }),
                    "BeforeConsumptionStats"),
                (AccessTools.Method(typeof(TheForest.Player.Actions.PlayerConsumeItemAction),
                    "ConsumeComplete", Type.EmptyTypes), "BeforeConsumptionComplete"),
                (AccessTools.Method(typeof(global::Sons.Inventory
                        .InventoryEdibleItem), "OnConsumeComplete", Type.EmptyTypes),
                    "BeforeConsumptionEdibleComplete")
            };
            // The table must match NativeBoundaries in length. Entry 16, DropItemFromInventory,
            // must exist and have an out GameObject second parameter, because BlockDrop writes
            // that output. The throw lands in the catch below.
            if (targets.Length != NativeBoundaries.Length || targets[16].Method == null ||
                !targets[16].Method.GetParameters()[1].IsOut)
                throw new MissingMethodException("Inventory boundary set or drop output signature differs.");
            // QualifyBoundary checks each target by its index into NativeBoundaries before
            // anything is patched.
            for (int i = 0; i < targets.Length; i++)
                QualifyBoundary(targets[i].Method, i);
            QualifyModuleUnregister();
            var equip = AccessTools.Method(typeof(
                TheForest.Items.Inventory.PlayerInventory._EquipSequence_d__190),
                "MoveNext", Type.EmptyTypes);
            // The equip coroutine, Close and SwimmingStashItems are qualified against inline
            // expected signature records instead of table entries.
            QualifyBoundary(equip, new ValueTuple<Type, int, int, string>(
                typeof(bool), 51327760, 2752,
                "9278B315A7617E086EC18AC308A3F032EE59A9B42DA72DF686A9E45B35F1722C"), false);
            var close = AccessTools.Method(inventory, "Close", new[] { typeof(bool) });
            QualifyBoundary(close, new ValueTuple<Type, int, int, string>(
                typeof(void), 51269936, 928,
                "C970CF790C57BAA2B2D3E3F0E0B836CED4D2B69591AB04022DC58DD4B9E49D8F"), false);
            var worldDrops = QualifyWorldHooks();
            var swimmingStash = AccessTools.Method(typeof(PlayerAnimatorControl), "SwimmingStashItems", Type.EmptyTypes);
            QualifyBoundary(swimmingStash, new ValueTuple<Type, int, int, string>(typeof(void), 56340976,
                400, "8E8661C75E515307DE7D98B4D93D98A1AC7248618BF1CD08D94BC91ED50D06B5"), false);
            // The Harmony instance is created only after every qualification passes, so a
            // qualification failure leaves nothing to roll back.
            harmony = new Harmony(
                "com.example.sotf.endnightloader.sons-player-inventory-authority");
            // Every prefix runs first and every finalizer runs last among patches, so the writer
            // depth rises before other patches and falls after them. Add, remove, unequip and
            // consumption targets get finalizers that report to whatever admitted them; all others
            // use AfterWriter.
            foreach (var target in targets) {
                harmony.Patch(target.Method, prefix: new HarmonyMethod(
                    typeof(PlayerInventoryEnforcement), target.Name) { priority = Priority.First },
                    finalizer: new HarmonyMethod(typeof(PlayerInventoryEnforcement),
                        target.Name == "BeforeRemoveInventory"
                            ? "AfterRemoveInventory" :
                        target.Name == "BeforeRemoveInstance"
                            ? "AfterRemoveInstance" :
                        target.Name == "BeforeRemoveStack"
                            ? "AfterRemoveStack" :
                        target.Name == "BeforeAddInventory"
                            ? "AfterAddInventory" :
                        target.Name == "BeforeAddInstance"
                            ? "AfterAddInstance" :
                        target.Name == "BeforeUnequip" ? "AfterUnequip" :
                        target.Name is "BeforeConsumptionEntry" or
                            "BeforeConsumptionStats" or "BeforeConsumptionComplete" or
                            "BeforeConsumptionEdibleComplete" ?
                            "AfterConsumptionPresentation" : "AfterWriter")
                        { priority = Priority.Last });
            }
            // The equip coroutine's MoveNext gets its own prefix and finalizer, so each coroutine
            // step is gated separately.
            harmony.Patch(equip, prefix: new HarmonyMethod(typeof(
                 PlayerInventoryEnforcement), "BeforeEquipSequence")
                 { priority = Priority.First },
                 finalizer: new HarmonyMethod(typeof(PlayerInventoryEnforcement),
                 "AfterEquipSequence") { priority = Priority.Last });
            // Close uses AfterWriter as its finalizer, but BeforeCloseInventory sets __state to
            // false, so the writer depth is never changed for it.
            harmony.Patch(close, prefix: new HarmonyMethod(typeof(
                 PlayerInventoryEnforcement), "BeforeCloseInventory")
                 { priority = Priority.First },
                 finalizer: new HarmonyMethod(typeof(PlayerInventoryEnforcement),
                 "AfterWriter") { priority = Priority.Last });
            // The world-drop hooks come from QualifyWorldHooks as method and prefix-name pairs;
            // only BlockWorldDropInternal gets the AfterWorldDrop finalizer.
            foreach (var name in worldDrops) harmony.Patch(name.Item1,
                 prefix: new HarmonyMethod(typeof(PlayerInventoryEnforcement), name.Item2)
                 { priority = Priority.First },
                 finalizer: new HarmonyMethod(typeof(PlayerInventoryEnforcement),
                 name.Item2 == "BlockWorldDropInternal" ? "AfterWorldDrop" :
                 "AfterWriter") { priority = Priority.Last });
            InstallConsumptionPresentationHooks(harmony);
            harmony.Patch(swimmingStash, prefix: new HarmonyMethod(typeof(PlayerInventoryEnforcement),
                 "BeforeSwimmingStash") { priority = Priority.First },
                finalizer: new HarmonyMethod(typeof(PlayerInventoryEnforcement), "AfterSwimmingStash")
                { priority = Priority.Last });
            // Set only after every patch above has succeeded.
            _hooksInstalled = true;
            RuntimeEntryPoint.LogSource?.LogInfo(
                "Inventory enforcement hooks installed for the recognized game build.");
        } catch (Exception ex) {
            // On any failure, both installed flags are cleared and everything this Harmony id
            // patched is unpatched, so no partial patch set stays live. A rollback exception is
            // appended to the warning instead of being thrown.
            _hooksInstalled = false;
            _consumptionPresentationHooksInstalled = false;
            string rollback = "";
            try { RollbackInventoryHooks(harmony); }
            catch (Exception rollbackException) {
                rollback = " Patch rollback is unconfirmed: " +
                    rollbackException.GetType().Name + ".";
            }
            warning?.Invoke("Inventory enforcement hooks unavailable: " +
                ex.Message + rollback);
        }
    }
    /// <summary>
    /// A null harmony means the failure came before patching began. The patched methods are copied
    /// into a list first, so unpatching does not alter the sequence being enumerated.
    /// </summary>
    static void RollbackInventoryHooks(Harmony harmony) {
        if (harmony == null) return;
        var affected = new List<MethodBase>(harmony.GetPatchedMethods());
        foreach (MethodBase method in affected)
            harmony.Unpatch(method, HarmonyPatchType.All, harmony.Id);
    }
    static bool ProtectsInventory(TheForest.Items.Inventory.PlayerInventory instance) {
        // Dropped instances keep their held inventory object alive for reuse. The global
        // enforcement is disposed, but the original native inventory must stay closed until
        // the exact dropped package retires.
        return Inventory.StoredDrop.ForInventory(instance) != null || IsSpecializedInventoryHeld(instance);
    }
    /// <summary>
    /// True when the native lifecycle holds the inventory, or when it is the current guard's
    /// inventory by pointer and no load has happened since the baseline.
    /// </summary>
    internal static bool IsSpecializedInventoryHeld(TheForest.Items.Inventory.PlayerInventory instance) {
        if (IsNativeInventoryLifecycleHeld(instance)) return true;
        var guard = _guard;
        return guard != null && instance != null && guard._inventory != null &&
            instance.Pointer == guard._inventory.Pointer &&
            guard._load == SaveLifecycle.State.BeforeLoadCount;
    }
    /// <summary>
    /// Protects a manager when a stored drop or the native lifecycle holds it, or when it is the
    /// guard's own manager before any load.
    /// </summary>
    static bool ProtectsManager(global::Sons.Inventory.ItemInstanceManager instance) {
        if (Inventory.StoredDrop.ForManager(instance) != null) return true;
        if (IsNativeInventoryLifecycleHeld(instance)) return true;
        var guard = _guard;
        if (guard == null || instance == null || guard._manager == null ||
            guard._load != SaveLifecycle.State.BeforeLoadCount) return false;
        if (instance.Pointer == guard._manager.Pointer) return true;
        // A different manager now attached to the protected local inventory means the native side
        // swapped managers. The guard is failed, and the new manager is still protected.
        if (guard.OnThread && PlayerInventoryEnforcement.ProtectsInventory(LocalPlayer.Inventory) &&
            LocalPlayer.Inventory._itemInstanceManager?.Pointer == instance.Pointer) {
            guard.Fail("Retained player inventory manager was replaced without a " +
                "custody handoff."); return true;
        }
        return false;
    }
    /// <summary>
    /// Counts only calls on the hook thread. The out flag becomes the prefix's __state, so
    /// AfterWriter decrements exactly once per counted entry.
    /// </summary>
    static void EnterWriter(out bool entered) {
        entered = Environment.CurrentManagedThreadId == _hookThread;
        if (entered) _writerDepth++;
    }
    /// <summary>
    /// Returning __exception unchanged keeps the native method's exception behaviour as it was.
    /// </summary>
    static Exception AfterWriter(Exception __exception, bool __state) {
        if (__state) _writerDepth--;
        return __exception;
    }
    /// <summary>
    /// Returning false from a Harmony prefix skips the original, so a manager held by the guard or
    /// by storage never runs these bulk writers.
    /// </summary>
    static bool BlockManager(global::Sons.Inventory.ItemInstanceManager __instance,
        out bool __state) {
        EnterWriter(out __state);
        return !ProtectsManager(__instance) && !InventoryStorage.IsManagerHeld(__instance);
    }
    static bool BlockInventory(TheForest.Items.Inventory.PlayerInventory __instance,
        out bool __state) { EnterWriter(out __state); return !ProtectsInventory(__instance); }
    /// <summary>
    /// Close is allowed when the inventory is unprotected. It is also allowed when the native
    /// lifecycle does not hold the inventory and the guard reports that the craft inventory may be
    /// closed.
    /// </summary>
    static bool BeforeCloseInventory(TheForest.Items.Inventory.PlayerInventory __instance,
        out bool __state) { __state = false; return !ProtectsInventory(__instance) ||
        (!IsNativeInventoryLifecycleHeld(__instance) && (_guard?.CanCloseNativeCraftInventory ?? false)); }
    /// <summary>
    /// A blocked boolean writer reports false, so callers see an ordinary refusal.
    /// </summary>
    static bool BlockManagerBoolean(global::Sons.Inventory.ItemInstanceManager __instance,
        ref bool __result, out bool __state) { EnterWriter(out __state);
        if (!ProtectsManager(__instance) && !InventoryStorage.IsManagerHeld(__instance))
            return true;
        __result = false; return false; }
    static bool BlockInventoryBoolean(TheForest.Items.Inventory.PlayerInventory __instance,
        ref bool __result, out bool __state) { EnterWriter(out __state);
        if (!ProtectsInventory(__instance)) return true; __result = false; return false; }

    // The permit hooks InstallHarmonyPatches names. A protected writer runs only when one armed,
    // single-use permit admits it: this guard's removal or grant permits, a world-storage variant
    // permit, or the reserved native equipment transfer. The finalizers hand the native outcome
    // to the transfer that admitted it and restore the writer depth.
    readonly record struct WriterPermit(bool Entered, bool Admitted);
    /// <summary>
    /// Combines guard or drop protection with storage-held managers.
    /// </summary>
    static bool Protected(global::Sons.Inventory.ItemInstanceManager manager) =>
        ProtectsManager(manager) || InventoryStorage.IsManagerHeld(manager);
    /// <summary>
    /// Null unless the guard exists and the caller is on its thread.
    /// </summary>
    static EquipmentTransfer NativeEquip => _guard is { } guard && guard.OnThread ? guard._nativeEquip : null;
    static bool GuardManager(global::Sons.Inventory.ItemInstanceManager manager, out PlayerInventoryEnforcement guard) {
        // True only for the guard's own manager, on the guard's thread.
        guard = _guard; return guard != null && guard.OnThread && manager != null && manager.Pointer == guard._manager?.Pointer; }
    static bool BeforeAddStack(global::Sons.Inventory.ItemInstanceManager __instance, int __0, int __1,
        ref bool __result, out bool __state) { EnterWriter(out __state);
        if (!Protected(__instance)) return true;
        // A stacked grant credits exactly one unit of the prepared item under the manager permit.
        if (GuardManager(__instance, out var guard) && guard._managerAddPermit && !guard._grantUnique &&
            __0 == guard._incomingGrant.ItemId && __1 == 1 && _writerDepth == guard._grantDepth + 2) {
            guard._managerAddPermit = false; return true; }
        // Any other add to a protected manager is skipped and reports false.
        __result = false; return false; }
    static bool BeforeAddInstance(global::Sons.Inventory.ItemInstanceManager __instance,
        global::Sons.Inventory.ItemInstance __0, bool __1, ref bool __result, out WriterPermit __state) {
        EnterWriter(out bool entered); __state = new(entered, false);
        // A storage world-variant addition is admitted before any guard check.
        if (InventoryStorage.PermitWorldVariantAddition(__instance, __0, __1) || !Protected(__instance)) return true;
        // A unique grant must add the exact prepared native instance, matched by pointer, at the
        // same depth as a stacked grant.
        if (GuardManager(__instance, out var guard) && guard._managerAddPermit && guard._grantUnique &&
            __0 != null && __0.Pointer == guard._grantNative?.Pointer && _writerDepth == guard._grantDepth + 2) {
            guard._managerAddPermit = false; return true; }
        if (NativeEquip?.TryPermitAddInstance(__instance, __0, __1, _writerDepth) == true) {
            // Admitted is set only for equipment transfers, so AfterAddInstance reports only their
            // outcomes to NativeEquip.
            __state = new(entered, true); return true; }
        __result = false; return false; }
    static Exception AfterAddInstance(Exception __exception, bool __runOriginal, bool __result, WriterPermit __state) {
        if (__state.Admitted) NativeEquip?.ObserveAddInstance(true, __runOriginal, __result, __exception);
        return AfterWriter(__exception, __state.Entered); }
    static bool BeforeRemoveStack(global::Sons.Inventory.ItemInstanceManager __instance, int __0, int __1, bool __2,
        ref int __result, out bool __state) { EnterWriter(out __state);
        if (!Protected(__instance)) return true;
        // The armed removal permit names an id and count with no instance; running consumes it.
        if (GuardManager(__instance, out var guard) && guard._permit && guard._permitInstance == IntPtr.Zero &&
            guard._permitId == __0 && guard._permitQuantity == __1) { guard._permit = false; return true; }
        // Next, the equipment transfer may admit removing a remainder.
        if (NativeEquip?.TryPermitRemoveRemainder(__instance, __0, __1, __2, _writerDepth) == true) return true;
        __result = 0; return false; }
    static Exception AfterRemoveStack(Exception __exception, bool __state) => AfterWriter(__exception, __state);
    static bool BeforeRemoveInstance(global::Sons.Inventory.ItemInstanceManager __instance,
        global::Sons.Inventory.ItemInstance __0, ref bool __result, out WriterPermit __state) {
        EnterWriter(out bool entered); __state = new(entered, false);
        if (InventoryStorage.PermitWorldVariantRemoval(__instance, __0) || !Protected(__instance)) return true;
        // An instance permit must match the instance pointer and its item id, and it must carry a
        // quantity of 1, which ApplyRemoval always sets for instances.
        if (GuardManager(__instance, out var guard) && guard._permit && __0 != null &&
            guard._permitInstance != IntPtr.Zero && guard._permitInstance == __0.Pointer &&
            guard._permitId == __0._itemID && guard._permitQuantity == 1) { guard._permit = false; return true; }
        if (NativeEquip?.TryPermitRemoveInstance(__instance, __0, _writerDepth) == true) {
            __state = new(entered, true); return true; }
        __result = false; return false; }
    static Exception AfterRemoveInstance(Exception __exception, bool __runOriginal, bool __result, WriterPermit __state) {
        if (__state.Admitted) NativeEquip?.ObserveRemoveInstance(true, __runOriginal, __result, __exception);
        return AfterWriter(__exception, __state.Entered); }
    static bool BeforeAddInventory(TheForest.Items.Inventory.PlayerInventory __instance, int __0, int __1,
        bool __2, bool __3, global::Sons.Inventory.ItemInstance __4, ref bool __result, out WriterPermit __state) {
        EnterWriter(out bool entered); __state = new(entered, false);
        // An unprotected inventory runs natively; a protected one runs only under the grant permit
        // or an equipment transfer.
        if (!ProtectsInventory(__instance)) return true;
        var guard = _guard;
        // The prepared grant adds its one unit, the exact granted instance, under the inventory
        // permit; the manager step below it takes the manager permit.
        if (guard != null && guard.OnThread && guard._inventoryAddPermit && __instance.Pointer == guard._inventory?.Pointer &&
            __0 == guard._incomingGrant.ItemId && __1 == 1 && __4?.Pointer == guard._grantNative?.Pointer &&
            _writerDepth == guard._grantDepth + 1) { guard._inventoryAddPermit = false; return true; }
        if (NativeEquip?.TryPermitAddItem(__instance, __0, __1, __2, __3, __4, _writerDepth) == true) {
            __state = new(entered, true); return true; }
        __result = false; return false; }
    static Exception AfterAddInventory(Exception __exception, bool __runOriginal, bool __result, WriterPermit __state) {
        if (__state.Admitted) NativeEquip?.ObserveAddItem(true, __runOriginal, __result, __exception);
        return AfterWriter(__exception, __state.Entered); }
    static bool BeforeRemoveInventory(TheForest.Items.Inventory.PlayerInventory __instance, int __0, int __1,
        bool __2, bool __3, bool __4, global::Sons.Inventory.ItemInstance __5, bool __6,
        ref bool __result, out WriterPermit __state) {
        EnterWriter(out bool entered); __state = new(entered, false);
        // A protected inventory's RemoveItem has no guard permit; only the reserved equipment
        // transfer can admit it.
        if (!ProtectsInventory(__instance)) return true;
        if (NativeEquip?.TryPermitRemoveItem(__instance, __0, __1, __2, __3, __4, __5, __6, _writerDepth) == true) {
            __state = new(entered, true); return true; }
        __result = false; return false; }
    static Exception AfterRemoveInventory(Exception __exception, bool __runOriginal, bool __result, WriterPermit __state) {
        if (__state.Admitted) NativeEquip?.ObserveRemoveItem(true, __runOriginal, __result, __exception);
        return AfterWriter(__exception, __state.Entered); }
    // Equipping by id carries no custody, so a protected inventory never runs it.
    static bool BeforeEquipById(TheForest.Items.Inventory.PlayerInventory __instance, ref bool __result,
        out bool __state) => BlockInventoryBoolean(__instance, ref __result, out __state);
    static bool BeforeEquipExact(TheForest.Items.Inventory.PlayerInventory __instance,
        global::Sons.Inventory.ItemInstance __0, bool __1, bool __2,
        Il2CppSystem.Nullable<global::Sons.Items.Core.EquipmentSlot> __3, bool __4, bool __5,
        ref bool __result, out bool __state) { EnterWriter(out __state);
        if (!ProtectsInventory(__instance)) return true;
        // The nullable slot is passed only as whether a slot was supplied. The finalizer is
        // AfterWriter, so this admission is not reported back.
        if (NativeEquip?.TryPermitEquip(__instance, __0, __1, __2, __3 != null && __3.HasValue, __4, __5, _writerDepth) == true)
            return true;
        __result = false; return false; }
    static bool BeforeUnequip(TheForest.Items.Inventory.PlayerInventory __instance,
        global::Sons.Items.Core.EquipmentSlot __0, bool __1, bool __2, bool __3, bool __4, bool __5, bool __6,
        out WriterPermit __state) {
        // UnequipItemAtSlot returns nothing, so a refusal just skips the original.
        EnterWriter(out bool entered); __state = new(entered, false);
        if (!ProtectsInventory(__instance)) return true;
        if (NativeEquip?.TryPermitUnequip(__instance, __0, __1, __2, __3, __4, __5, __6, _writerDepth) == true) {
            __state = new(entered, true); return true; }
        return false; }
    static Exception AfterUnequip(Exception __exception, bool __runOriginal, WriterPermit __state) {
        if (__state.Admitted) NativeEquip?.ObserveUnequip(true, __runOriginal, __exception);
        return AfterWriter(__exception, __state.Entered); }
    // A protected inventory never drops from storage through the native drop; the output stays empty.
    static bool BlockDrop(TheForest.Items.Inventory.PlayerInventory __instance, ref UnityEngine.GameObject __1,
        out bool __state) { EnterWriter(out __state);
        if (!ProtectsInventory(__instance)) return true; __1 = null; return false; }
    // The native add-item event for the guarded player is taken over by the prepared grant; the
    // native handler never adds to a protected inventory on its own.
    static bool BeforeNativeGrant(PlayerAddItem __0, out bool __state) { EnterWriter(out __state);
        // Without a guard, or when the local inventory is not protected, the native handler runs.
        var guard = _guard;
        if (guard == null || !ProtectsInventory(LocalPlayer.Inventory)) return true;
        // A failed grant faults the guard, and the native handler is still skipped.
        try { guard.AcceptNativeGrant(__0); }
        catch (Exception error) { guard.Fail("Native grant handling failed: " + error.Message); }
        return false; }
    // Eating or drinking a protected item becomes an intake request to the server; the native
    // action does not run.
    static bool BeforePlainIntake(global::Sons.Inventory.InventoryEdibleItem __instance,
        global::Sons.Inventory.ItemInstance __0, out bool __state) { EnterWriter(out __state);
        var guard = _guard;
        if (guard == null || !ProtectsInventory(LocalPlayer.Inventory)) return true;
        // The third argument tells the request whether the item's data marks each instance as
        // unique.
        try { guard.RequestPlainIntake(__instance, __0, __0?.Data?._eachInstanceIsUnique == true); }
        catch (Exception error) { guard.Fail("Plain intake request failed: " + error.Message); }
        return false; }
    // Each step of the reserved equip coroutine runs only when the transfer admits it; a refused
    // step ends the coroutine.
    static bool BeforeEquipSequence(TheForest.Items.Inventory.PlayerInventory._EquipSequence_d__190 __instance,
        ref bool __result, out WriterPermit __state) {
        __state = default;
        var guard = _guard;
        // Coroutines of other inventories run natively.
        if (guard == null || __instance?.__4__this == null || __instance.__4__this.Pointer != guard._inventory?.Pointer)
            return true;
        if (NativeEquip?.TryEnterEquipSequence(__instance, _writerDepth) == true) {
            EnterWriter(out bool entered); __state = new(entered, true); return true; }
        // Returning false from MoveNext ends the coroutine.
        __result = false; return false; }
    static Exception AfterEquipSequence(TheForest.Items.Inventory.PlayerInventory._EquipSequence_d__190 __instance,
        Exception __exception, bool __runOriginal, bool __result, WriterPermit __state) {
        // The transfer is told whether the step ran, what MoveNext returned and any exception.
        if (__state.Admitted) NativeEquip?.ExitEquipSequence(__instance, __runOriginal, __result, __exception);
        return AfterWriter(__exception, __state.Entered); }
}
}
