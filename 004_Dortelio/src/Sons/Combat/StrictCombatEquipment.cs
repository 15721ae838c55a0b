/*
 * Guards equipment changes for item 355 so that each step runs only while the captured native
 * state is unchanged. StrictCombatEquipmentTransfer caches the item's inventory bookkeeping. Its
 * Take removes the item from storage one step at a time, and its Return adds it back, with a full
 * revalidation of the owner snapshot, the Unity frame and the native object identities around
 * every step. StrictCombatEquipmentPrefab builds an inactive root under a given parent, plus an
 * inactive clone of the item's held prefab, and checks its sources after each step.
 * StrictCombatEquipmentEvents subscribes nine handlers and forwards them to a ranged weapon
 * controller only while registered, on its owning thread, and while a caller predicate allows it.
 * Once a mutation has begun, a failure marks the object uncertain and retires the life instead of
 * retrying.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TheForest.Items.Inventory;

namespace Dortelio.Sons.Combat;
/// <summary>
/// Moves the captured item out of inventory storage and can later put it back. It runs each
/// mutation only while the server-accepted snapshot, the frame and every cached native reference
/// still match what was captured.
/// </summary>
internal sealed class StrictCombatEquipmentTransfer
{
    /// <summary>
    /// The one item id every check and mutation in this class refers to; the instance must have it
    /// and the stored entry is looked up by it.
    /// </summary>
    const int ItemId = 355;
    readonly StrictCombatLocalWeapon _source; readonly Action _requireOperation;
    readonly StrictCombatBinding _binding; readonly ulong _life;
    readonly PlayerInventory _inventory; readonly global::Sons.Player.InventoryProps _props;
    readonly global::Sons.Inventory.ItemInstance _item; readonly global::Sons.Items.Core.ItemData _data;
    readonly global::Sons.Inventory.ItemInstanceManager _manager;
    readonly Il2CppSystem.Collections.Generic.Dictionary<int, global::Sons.Inventory.ItemInstanceManager.Items> _items;
    readonly Il2CppSystem.Collections.Generic.Dictionary<int, UnityEngine.GameObject> _objects;
    readonly global::Sons.Inventory.ItemInstanceManager.Items _entry;
    readonly Il2CppSystem.Collections.Generic.List<global::Sons.Inventory.ItemInstance> _instances;
    readonly Il2CppReferenceArray<global::Sons.Inventory.ItemInstance> _slots;
    readonly Il2CppReferenceArray<global::Sons.Inventory.ItemInstance> _next;
    readonly Il2CppSystem.Action<int, int> _removed;
    /// <summary>
    /// _effects is a managed copy of _ownedEffects. RequireCurrent compares the two element by
    /// element by pointer, so replacing any native entry is detected.
    /// </summary>
    readonly Il2CppReferenceArray<global::Sons.Items.Core.StatEffect> _ownedEffects; readonly global::Sons.Items.Core.StatEffect[] _effects;
    /// <summary>
    /// _inventoryRemovedEvent keeps only the delegate's native pointer, because later code compares
    /// identity and never invokes this stored copy. _accepted and _frame are re-stamped by
    /// BeginFrame.
    /// </summary>
    readonly nint _inventoryRemovedEvent; StrictCombatSnapshot _accepted; int _frame;
    /// <summary>
    /// These flags only ever go from false to true. As a result, one instance takes at most once
    /// and returns at most once, and later calls just report the recorded outcome.
    /// </summary>
    bool _executing; bool _takeAttempted; bool _listRemoved; bool _countRemoved;
    bool _taken; bool _returnAttempted; bool _returned; bool _uncertain;
    bool _requireEquipped; bool _returnForCancellation;
    /// <summary>
    /// Caches every native object the transfer touches so RequireCurrent can compare pointers
    /// later. It throws if the item map has no entry for ItemId or the ownership effects are
    /// missing or collected.
    /// </summary>
    StrictCombatEquipmentTransfer(StrictCombatLocalWeapon source, Action requireOperation, in StrictCombatBinding binding, in StrictCombatSnapshot accepted)
    {
        _source = source; _requireOperation = requireOperation; _binding = binding; _life = accepted.LifeGeneration;
        _inventory = source.Inventory; _props = source.Props;
        _objects = _props._gameObjectInstances;
        _item = source.Item; _data = _item._data; _manager = _inventory._itemInstanceManager;
        _items = _manager._itemsMap;
        if (!_items.TryGetValue(ItemId, out _entry)) throw new InvalidOperationException("The captured pistol is not stored.");
        _instances = _entry.UniqueInstances; _slots = _inventory._equipmentSlots;
        _next = _inventory._equipmentSlotsNext; _removed = _manager.ItemsRemovedEvent;
        _inventoryRemovedEvent = Pointer(_inventory.OnItemRemovedEvent);
        _ownedEffects = _data._ownedStatEffect;
        if (_ownedEffects == null || _ownedEffects.WasCollected) throw new InvalidOperationException("The pistol's ownership effects are unavailable.");
        _effects = new global::Sons.Items.Core.StatEffect[_ownedEffects.Length];
        for (var index = 0; index < _effects.Length; index++) _effects[index] = _ownedEffects[index];
        // Runs last so that a constructed instance already holds a validated snapshot and the
        // current frame. An exception thrown here reaches TryCapture's catch.
        BeginFrame();
    }
    internal global::Sons.Inventory.ItemInstance Item => _item;
    internal bool IsTaken => _taken && !_returnAttempted && !_uncertain;
    internal bool IsUncertain => _uncertain;
    /// <summary>
    /// Sets the cancellation flag permanently before returning. With _requireEquipped false, this
    /// lets Downed or Dead life stages pass AllowsLifeStage, and it skips the player-stats
    /// condition group in RequireCurrent.
    /// </summary>
    internal StrictCombatEquipmentTransferResult ReturnForCancellation()
    {
        _returnForCancellation = true;
        return Return();
    }
    /// <summary>
    /// Returns false instead of throwing on any failure, including exceptions from the callback or
    /// the constructor; transfer stays null in that case.
    /// </summary>
    internal static bool TryCapture(StrictCombatLocalWeapon source, Action requireOperation,
        in StrictCombatBinding binding, in StrictCombatSnapshot accepted,
        out StrictCombatEquipmentTransfer? transfer)
    {
        transfer = null;
        try
        {
            // A life generation of 0 is rejected outright, and the snapshot must belong to the
            // source's current life.
            if (source == null || requireOperation == null ||
                !source.MatchesEquipmentBinding(in binding) ||
                accepted.LifeGeneration == 0 || accepted.LifeGeneration != source.Life.LifeGeneration ||
                !source.Owner.IsCurrentNativeHealthOwner(source.Life)) return false;
            requireOperation();
            var candidate = new StrictCombatEquipmentTransfer(
                source, requireOperation, in binding, in accepted);
            // candidate._accepted was re-read by BeginFrame. A revision that differs from the
            // caller's snapshot means the caller acted on stale state, so capture is refused.
            if (candidate._accepted.Revision != accepted.Revision) return false;
            candidate.RequireCurrent(); transfer = candidate; return true;
        }
        catch (Exception) { return false; }
    }
    /// <summary>
    /// Guard order matters: uncertainty wins, then reentry, then any recorded return, then any
    /// recorded take. A second Take therefore reports Taken or MutationUncertain and never mutates
    /// again.
    /// </summary>
    internal StrictCombatEquipmentTransferResult Take()
    {
        if (_uncertain) return StrictCombatEquipmentTransferResult.MutationUncertain;
        if (_executing) return StrictCombatEquipmentTransferResult.Busy;
        if (_returnAttempted) return _returned ? StrictCombatEquipmentTransferResult.Returned
            : StrictCombatEquipmentTransferResult.MutationUncertain;
        if (_takeAttempted) return _taken ? StrictCombatEquipmentTransferResult.Taken
            : StrictCombatEquipmentTransferResult.MutationUncertain;
        // The invoked events below may call back into this object. _executing makes such nested
        // Take or Return calls return Busy.
        _executing = true;
        try
        {
            // BeginFrame runs before _takeAttempted is set, so a refusal here has mutated nothing
            // and the catch reports ContextChanged instead of Fail.
            BeginFrame(); _takeAttempted = true;
            // Each mutation sits between RequireCurrent calls, and the storage flags change what
            // RequireCurrent expects. Example: the Count/instances pair goes from 1/1 to 1/0 after
            // this line and to 0/0 after the next.
            Change(() => { _instances.RemoveAt(0); _listRemoved = true; });
            Change(() => { _entry.Count = 0; _countRemoved = true; });
            // _removed is invoked with 1 before the inventory removal event and with 0 after it,
            // and each call is revalidated.
            if (_removed != null) Change(() => _removed.Invoke(ItemId, 1));
            var inventoryEvent = _inventory.OnItemRemovedEvent;
            if (inventoryEvent != null) Change(() => inventoryEvent.Invoke(_item, ItemId));
            if (_removed != null) Change(() => _removed.Invoke(ItemId, 0));
            // Applies each copied ownership effect with false as the second argument, one Change
            // per effect.
            foreach (var effect in _effects)
                Change(() => TheForest.Items.Utils.ItemUtils.ApplyEffectsToPlayerStats(effect, false));
            // _taken is set only after a final successful check. Any exception once _takeAttempted
            // is true goes to Fail, which marks the transfer uncertain and retires the life.
            RequireCurrent(); _taken = true;
            return StrictCombatEquipmentTransferResult.Taken;
        }
        catch (Exception) { return _takeAttempted ? Fail() : StrictCombatEquipmentTransferResult.ContextChanged; }
        finally { _executing = false; }
    }
    /// <summary>
    /// Needs a completed Take. A return runs at most once, whether it succeeds or fails.
    /// </summary>
    internal StrictCombatEquipmentTransferResult Return()
    {
        if (_uncertain) return StrictCombatEquipmentTransferResult.MutationUncertain;
        if (_executing) return StrictCombatEquipmentTransferResult.Busy;
        if (_returnAttempted) return _returned ? StrictCombatEquipmentTransferResult.Returned
            : StrictCombatEquipmentTransferResult.MutationUncertain;
        if (!_taken) return StrictCombatEquipmentTransferResult.ContextChanged;
        _executing = true;
        try
        {
            // Passes false so the equipped state is not required while returning.
            BeginFrame(false);
            _returnAttempted = true;
            // AddItem receives the same _item instance. If it returns false, the inventory may be
            // partly changed, so the outcome is treated as uncertain.
            if (!_inventory.AddItem(ItemId, 1, true, true, _item)) return Fail();
            // _returned must be set before RequireCurrent, because it switches the expected
            // storage back to Count 1 and one instance equal to _item.
            _returned = true; RequireCurrent();
            return StrictCombatEquipmentTransferResult.Returned;
        }
        catch (Exception) { return _returnAttempted ? Fail() : StrictCombatEquipmentTransferResult.ContextChanged; }
        finally { _executing = false; }
    }
    /// <summary>
    /// Besides checking, a successful call re-stamps _accepted, _frame and _requireEquipped, so
    /// later steps are validated against the current frame.
    /// </summary>
    internal bool IsCurrentTaken()
    {
        if (!IsTaken || _executing) return false;
        try { BeginFrame(); return true; }
        catch (Exception) { return false; }
    }
    /// <summary>
    /// Reads the owner's accepted snapshot once and stores it. RequireCurrent then requires the
    /// revision to stay equal to this stored value for the rest of the frame.
    /// </summary>
    void BeginFrame(bool requireEquipped = true)
    {
        if (!_source.Owner.IsCurrentNativeHealthOwner(_source.Life))
            throw new InvalidOperationException("The captured life is not current on this thread.");
        _requireOperation();
        if (!_source.Owner.TryRead(out var binding, out var accepted) ||
            !binding.SameBinding(in _binding) || accepted.LifeGeneration != _life ||
            !AllowsLifeStage(accepted.LifeStage, requireEquipped) ||
            !accepted.OwnsPistol || (requireEquipped && !accepted.Equipped))
            throw new InvalidOperationException("The server no longer authorizes this equipment operation.");
        _accepted = accepted; _requireEquipped = requireEquipped;
        _frame = UnityEngine.Time.frameCount;
        RequireCurrent();
    }
    /// <summary>
    /// A change made by action stays in place even if the check after it throws. Callers must
    /// therefore treat that exception as a possibly completed mutation.
    /// </summary>
    void Change(Action action)
    {
        RequireCurrent(); action(); RequireCurrent();
    }
    /// <summary>
    /// Throws unless every cached object is still the live, identical native object and the
    /// inventory is idle: inventory view, hand equipped, no equip sequence, not throwing or in
    /// quick select. It also requires the first two equipment slots to be empty and the frame to be
    /// the stamped one.
    /// </summary>
    void RequireCurrent()
    {
        if (!_source.Owner.IsCurrentNativeHealthOwner(_source.Life))
            throw new InvalidOperationException("The captured life is not current on this thread.");
        _requireOperation();
        // && binds tighter than ||, so the downed, dying, healing and respawning checks apply only
        // when equipped is required or no cancellation return is in progress.
        if (_uncertain || !_source.Owner.IsCurrentNativeHealthOwner(_source.Life) ||
            !_source.Owner.TryRead(out var binding, out var accepted) ||
            !binding.SameBinding(in _binding) ||
            accepted.Revision != _accepted.Revision || accepted.LifeGeneration != _life ||
            !AllowsLifeStage(accepted.LifeStage, _requireEquipped) || !accepted.OwnsPistol ||
            (_requireEquipped && !accepted.Equipped) ||
            UnityEngine.Time.frameCount != _frame ||
            !Same(_inventory, TheForest.Utils.LocalPlayer._Inventory_k__BackingField) ||
            !Same(_inventory, _source.Life.Stats._inventory) || !Same(_props, _inventory._InventoryProps_k__BackingField) ||
            !Same(_inventory, _props._playerInventory) ||
            !_inventory.isActiveAndEnabled ||
            _inventory._currentView != PlayerInventory.PlayerViews.Inventory ||
            _inventory._currentEquipState != PlayerInventory.HandEquipState.Equipped ||
            _inventory._equipSequenceRight != null ||
            _inventory._IsThrowing_k__BackingField || _inventory._IsInQuickSelect_k__BackingField ||
            (_requireEquipped || !_returnForCancellation) &&
            (_source.Life.Stats._playerIsDowned || _source.Life.Stats._dyingState != PlayerStats.DyingState.Alive ||
            _source.Life.Stats._healing || _source.Life.Stats._isHealing ||
            _source.Life.Stats._respawning || _source.Life.Vitals._hasDied) ||
            !Same(_slots, _inventory._equipmentSlots) || !Same(_next, _inventory._equipmentSlotsNext) ||
            _slots.Length <= 1 || _next.Length <= 1 ||
            _slots[0] is not null || _slots[1] is not null ||
            !Same(_data, _item._data) ||
            _item._itemID != ItemId || _data._id != ItemId ||
            _data._equipmentSlot != global::Sons.Items.Core.EquipmentSlot.RightHand ||
            !_data._eachInstanceIsUnique || _data._alwaysDropOnUnequip || _data._canNotBeStored ||
            _data._maxAmount < 1 || !_inventory.Owns(402, null) ||
            !Same(_manager, _inventory._itemInstanceManager) || !Same(_items, _manager._itemsMap) ||
            !_items.TryGetValue(ItemId, out var entry) || !Same(_entry, entry) ||
            !Same(_instances, _entry.UniqueInstances) || Pointer(_removed) != Pointer(_manager.ItemsRemovedEvent) ||
            _inventoryRemovedEvent != Pointer(_inventory.OnItemRemovedEvent) ||
            !Same(_ownedEffects, _data._ownedStatEffect) || _ownedEffects.Length != _effects.Length)
            throw new InvalidOperationException("The captured pistol transfer context changed.");
        // Any pending entry in the next-slot array means another equip is underway, so the
        // transfer stops.
        for (var index = 0; index < _next.Length; index++)
            if (_next[index] != null) throw new InvalidOperationException("Another equip operation started.");
        // When neither removal flag is set, or after a return, the pair must be Count 1 with one
        // instance equal to _item. After both removals it must be 0/0.
        var removeInstance = !_listRemoved || _returned;
        var removeCount = !_countRemoved || _returned;
        if (_entry.Count != (removeCount ? 1 : 0) || _instances.Count != (removeInstance ? 1 : 0) ||
            (removeInstance && !Same(_item, _instances[0])))
            throw new InvalidOperationException("The exact pistol's storage state changed.");
        // A held object already registered under ItemId means the item is in hand elsewhere, so
        // both directions stop.
        if (!Same(_objects, _props._gameObjectInstances) || _objects.ContainsKey(ItemId))
            throw new InvalidOperationException("A held pistol is already registered.");
        for (var index = 0; index < _effects.Length; index++)
            if (Pointer(_effects[index]) != Pointer(_ownedEffects[index]))
                throw new InvalidOperationException("Pistol ownership effects changed.");
        // The snapshot is re-read after this last callback so that a revision change made during
        // the checks is still caught.
        _requireOperation();
        if (UnityEngine.Time.frameCount != _frame ||
            !_source.Owner.TryRead(out binding, out accepted) ||
            !binding.SameBinding(in _binding) ||
            accepted.Revision != _accepted.Revision)
            throw new InvalidOperationException("The accepted equipment state changed.");
    }
    /// <summary>
    /// The first failure after a mutation began sets _uncertain and retires the captured life. From
    /// then on every Take and Return returns MutationUncertain.
    /// </summary>
    StrictCombatEquipmentTransferResult Fail()
    {
        _uncertain = true; _source.Life.Retire();
        return StrictCombatEquipmentTransferResult.MutationUncertain;
    }
    /// <summary>
    /// Alive always passes. Downed or Dead pass only for a cancellation return that does not
    /// require the item to be equipped.
    /// </summary>
    bool AllowsLifeStage(StrictCombatLifeStage stage, bool requireEquipped)
        => stage == StrictCombatLifeStage.Alive || _returnForCancellation &&
           !requireEquipped && (stage is StrictCombatLifeStage.Downed or StrictCombatLifeStage.Dead);
    /// <summary>
    /// Returns 0 for null so that two absent delegates compare equal.
    /// </summary>
    static nint Pointer(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase? value)
        => value?.Pointer ?? 0;
    /// <summary>
    /// Two nulls, or any collected wrapper, count as not the same. A cached reference that became
    /// null therefore fails every check that uses Same.
    /// </summary>
    static bool Same(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase? first,
        Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase? second)
        => first != null && second != null && !first.WasCollected && !second.WasCollected &&
           first.Pointer == second.Pointer;
}
/// <summary>
/// Builds an inactive root object under the given parent and places an inactive clone of the item's
/// held prefab beneath it, then exposes both for the caller to use or clean up.
/// </summary>
internal sealed class StrictCombatEquipmentPrefab
{
    const int ItemId = 355;
    readonly global::Sons.Items.Core.ItemData _data;
    readonly global::Sons.Player.InventoryProps.PropDefinition _definition;
    readonly UnityEngine.Transform _parent; readonly UnityEngine.Transform _locator;
    readonly UnityEngine.Object _prefab; readonly UnityEngine.GameObject _prefabObject;
    readonly Action _requireOperation;
    /// <summary>
    /// Set only after every construction step has passed. IsCurrent reports false until then.
    /// </summary>
    bool _ready;
    StrictCombatEquipmentPrefab(global::Sons.Items.Core.ItemData data,
        global::Sons.Player.InventoryProps.PropDefinition definition, UnityEngine.Transform parent,
        Action requireOperation)
    {
        _data = data; _definition = definition; _parent = parent; _requireOperation = requireOperation;
        _prefab = data._heldPrefab; _prefabObject = data._heldPrefab.gameObject;
        _locator = definition._heldLocator;
    }
    internal UnityEngine.GameObject? Root { get; private set; }
    internal UnityEngine.GameObject? Clone { get; private set; }
    internal bool RootCreationAttempted { get; private set; }
    internal bool CloneCreationAttempted { get; private set; }
    internal bool IsUncertain { get; private set; }
    /// <summary>
    /// stage is assigned before the first object is created. On a false return the caller can still
    /// read Root, Clone and the attempt flags, and clean up whatever exists.
    /// </summary>
    internal static bool TryCreate(global::Sons.Items.Core.ItemData data,
        global::Sons.Player.InventoryProps.PropDefinition definition, UnityEngine.Transform parent,
        Action requireOperation, out StrictCombatEquipmentPrefab? stage)
    {
        stage = null;
        try
        {
            if (requireOperation == null) return false;
            requireOperation();
            if (!Live(data) || data._id != ItemId || !Live(data._heldPrefab) ||
                definition == null || definition.WasCollected || definition._itemId != ItemId ||
                !Live(definition._heldLocator) || !Live(parent))
                return false;
            stage = new StrictCombatEquipmentPrefab(
                data, definition, parent, requireOperation);
            // The flag is set before creation, so a throw at any later point marks the stage
            // uncertain because a root may already exist.
            stage.RequireSources(); stage.RootCreationAttempted = true;
            stage.Root = new UnityEngine.GameObject("Dortelio weapon preparation");
            stage.RequireSources(); if (!Live(stage.Root))
                throw new InvalidOperationException("The preparation root is unavailable.");
            // Deactivated before parenting so the root is never active under the parent, even
            // briefly.
            stage.RequireSources(); stage.Root.SetActive(false);
            stage.RequireSources(); stage.RequireInactiveRoot(false);
            stage.RequireSources(); stage.Root.transform.SetParent(parent, false);
            stage.RequireSources(); stage.RequireInactiveRoot(true);
            stage.RequireSources(); stage.RequireInactiveRoot(true);
            stage.CloneCreationAttempted = true;
            // The clone is instantiated under the inactive root. Its activeSelf may still be true
            // while activeInHierarchy is false, which is why the next checks pass false until
            // SetActive(false) runs.
            stage.Clone = UnityEngine.Object.Instantiate(stage._prefabObject, stage.Root.transform, false);
            stage.RequireSources(); stage.RequireInactiveClone(false);
            stage.RequireSources(); stage.RequireInactiveClone(false);
            stage.Clone.SetActive(false); stage.RequireSources(); stage.RequireInactiveClone(true);
            stage.RequireSources(); stage.RequireInactiveClone(true);
            global::Sons.Player.InventoryProps.MatchLocalTransforms(stage.Clone.transform, stage._locator);
            stage.RequireSources(); stage.RequireInactiveClone(true);
            stage._ready = true; return true;
        }
        catch (Exception)
        {
            // A failure before root creation leaves nothing behind and is not marked uncertain.
            if (stage?.RootCreationAttempted == true) stage.IsUncertain = true;
            return false;
        }
    }
    /// <summary>
    /// Returns false if construction never finished or any check or the callback throws; it does
    /// not throw.
    /// </summary>
    internal bool IsCurrent()
    {
        if (!_ready || IsUncertain) return false;
        try { RequireSources(); RequireInactiveClone(true); _requireOperation(); return true; }
        catch (Exception) { return false; }
    }
    /// <summary>
    /// Each cached source must still be live and be the object the data and definition currently
    /// reference; otherwise it throws.
    /// </summary>
    void RequireSources()
    {
        _requireOperation();
        if (!Live(_data) || _data._id != ItemId || _definition == null || _definition.WasCollected ||
            _definition._itemId != ItemId || !Live(_parent) || !Live(_locator) ||
            !Same(_definition._heldLocator, _locator) || !Live(_prefab) || !Same(_data._heldPrefab, _prefab) ||
            !Live(_prefabObject) || !Same(_data._heldPrefab.gameObject, _prefabObject))
            throw new InvalidOperationException("The equipment preparation sources changed.");
    }
    /// <summary>
    /// parented is false only before SetParent, when the root's parent is not checked yet.
    /// </summary>
    void RequireInactiveRoot(bool parented)
    {
        if (!Live(Root) || !Live(Root!.transform) || Root.activeSelf || Root.activeInHierarchy ||
            (parented && !Same(Root.transform.parent, _parent)))
            throw new InvalidOperationException("The equipment preparation root changed.");
    }
    /// <summary>
    /// Same(Clone, _prefabObject) rejects the prefab asset itself standing in as the clone. The
    /// clone must stay parented to the root and inactive in the hierarchy.
    /// </summary>
    void RequireInactiveClone(bool inactiveSelf)
    {
        RequireInactiveRoot(true);
        if (!Live(Clone) || Same(Clone, _prefabObject) ||
            !Live(Clone!.transform) || !Same(Clone.transform.parent, Root!.transform) ||
            Clone.activeInHierarchy || (inactiveSelf && Clone.activeSelf))
            throw new InvalidOperationException("The equipment preparation clone changed.");
    }
    /// <summary>
    /// WasCollected covers the interop wrapper, and Unity's bool conversion covers a destroyed
    /// native object.
    /// </summary>
    static bool Live(UnityEngine.Object? value) => value is not null && !value.WasCollected && value;
    static bool Same(UnityEngine.Object? first, UnityEngine.Object? second)
        => first is not null && second is not null && first.Pointer == second.Pointer;
}
/// <summary>
/// Owns nine subscriptions that forward receiver and input callbacks to the controller.
/// Registration and detach each happen once, and a failure retires through the supplied callback.
/// </summary>
internal sealed class StrictCombatEquipmentEvents
{
    readonly global::Sons.Weapon.RangedWeaponController _controller;
    readonly global::Sons.Animation.AnimationEventReceiver _receiver;
    readonly UnityEngine.InputSystem.InputAction _reload;
    readonly UnityEngine.InputSystem.InputAction _secondary;
    /// <summary>
    /// _canDispatch is checked before and after each forwarded call, and _retire is invoked at most
    /// once.
    /// </summary>
    readonly Action _requireOperation; readonly Action _retire; readonly Func<bool> _canDispatch;
    readonly int _ownerThread;
    readonly Il2CppSystem.Action _rangeReload, _rangeShoot, _attackStart, _attackEnd;
    readonly Il2CppSystem.Action _leavesHand, _showRenderable, _hideRenderable;
    readonly Il2CppSystem.Action<UnityEngine.InputSystem.InputAction.CallbackContext> _reloadAction, _secondaryAction;
    /// <summary>
    /// _attempted has bit i set before subscription i is added. Example: if Add(3) throws,
    /// _attempted is 15, so TryDetach removes indices 0 to 3.
    /// </summary>
    int _attempted; bool _registered, _dispatching, _retired;
    /// <summary>
    /// Records the constructing thread. Registration, detach and dispatch from any other thread are
    /// ignored, so construction must happen on the game thread. The three callbacks must be
    /// non-null; the other arguments are not checked here.
    /// </summary>
    internal StrictCombatEquipmentEvents(global::Sons.Weapon.RangedWeaponController controller,
        global::Sons.Animation.AnimationEventReceiver receiver, UnityEngine.InputSystem.InputAction reload,
        UnityEngine.InputSystem.InputAction secondary, Action requireOperation,
        Func<bool> canDispatch, Action retire)
    {
        _controller = controller; _receiver = receiver; _reload = reload; _secondary = secondary;
        _requireOperation = requireOperation ?? throw new ArgumentNullException(nameof(requireOperation));
        _canDispatch = canDispatch ?? throw new ArgumentNullException(nameof(canDispatch));
        _retire = retire ?? throw new ArgumentNullException(nameof(retire));
        _ownerThread = Environment.CurrentManagedThreadId;
        _rangeReload = CreateCallback(() => _controller.RangeReloadCallback());
        _rangeShoot = CreateCallback(() => _controller.RangeShootCallback());
        _attackStart = CreateCallback(() => _controller.AttackStartCallback());
        _attackEnd = CreateCallback(() => _controller.AttackEndCallback());
        _leavesHand = CreateCallback(() => _controller.OnItemLeavesHandCallback());
        _showRenderable = CreateCallback(() => _controller.OnItemShowRenderable());
        _hideRenderable = CreateCallback(() => _controller.OnItemHideRenderable());
        _reloadAction = new Action<UnityEngine.InputSystem.InputAction.CallbackContext>(context =>
            Dispatch(() => _controller.OnReloadAction(context)));
        _secondaryAction = new Action<UnityEngine.InputSystem.InputAction.CallbackContext>(context =>
            Dispatch(() => _controller.OnSecondaryAction(context)));
    }
    internal bool RegistrationAttempted { get; private set; }
    internal bool DetachAttempted { get; private set; }
    internal bool IsUncertain { get; private set; }
    internal bool IsRegistered => _registered && !DetachAttempted && !IsUncertain;
    internal bool IsDispatching => _dispatching;
    /// <summary>
    /// Single use, even after a failure. A failure leaves the earlier subscriptions in place and
    /// retires, so the caller still needs TryDetach.
    /// </summary>
    internal bool TryRegister()
    {
        if (Environment.CurrentManagedThreadId != _ownerThread) return false;
        if (RegistrationAttempted || DetachAttempted || IsUncertain) return false;
        RegistrationAttempted = true;
        try
        {
            // Indices 0 to 6 are receiver events, 7 is the reload action and 8 is the secondary
            // action.
            for (var index = 0; index < 9; index++)
            {
                RequireRegistrationSources();
                _attempted |= 1 << index;
                Add(index);
                RequireRegistrationSources();
            }
            _registered = true; return true;
        }
        catch (Exception) { Retire(); return false; }
    }
    /// <summary>
    /// Allowed even when uncertain. It keeps removing the remaining attempted subscriptions after a
    /// failure and returns false if any removal threw.
    /// </summary>
    internal bool TryDetach()
    {
        if (Environment.CurrentManagedThreadId != _ownerThread) return false;
        if (DetachAttempted) return false;
        DetachAttempted = true; _registered = false; var complete = true;
        for (var index = 0; index < 9; index++)
        {
            if ((_attempted & (1 << index)) == 0) continue;
            try { RequireDetachSource(index); Remove(index); RequireDetachSource(index); }
            catch (Exception) { complete = false; Retire(); }
        }
        return complete;
    }
    void RequireRegistrationSources()
    {
        _requireOperation();
        if (DetachAttempted || IsUncertain || !SourcesCurrent() ||
            !Live(_reload) || !Live(_secondary))
            throw new InvalidOperationException("The equipment event sources changed.");
    }
    /// <summary>
    /// Checks only the source that owns this index, so detach still works after the controller or
    /// other sources are gone.
    /// </summary>
    void RequireDetachSource(int index)
    {
        if (index < 7 ? !Live(_receiver) : !Live(index == 7 ? _reload : _secondary))
            throw new InvalidOperationException("The equipment event source is unavailable.");
    }
    /// <summary>
    /// The controller must still point at the same receiver, which confirms the subscriptions
    /// target the active one.
    /// </summary>
    bool SourcesCurrent()
    {
        if (!Live(_controller) || !Live(_receiver)) return false;
        var active = _controller._receiver;
        return Live(active) && active.Pointer == _receiver.Pointer;
    }
    /// <summary>
    /// The managed lambda is converted to an Il2CppSystem.Action so it can be subscribed to the
    /// native events.
    /// </summary>
    Il2CppSystem.Action CreateCallback(Action handler)
        => new Action(() => Dispatch(handler));
    /// <summary>
    /// Drops calls that arrive off-thread, while unregistered, or reentrantly during another
    /// dispatch. If the state stops allowing dispatch after the handler runs, or the handler
    /// throws, the subscriptions are retired.
    /// </summary>
    void Dispatch(Action handler)
    {
        if (Environment.CurrentManagedThreadId != _ownerThread) return;
        if (!IsRegistered || _dispatching) return;
        _dispatching = true;
        try
        {
            if (!_canDispatch() || !IsRegistered || !SourcesCurrent()) return;
            handler();
            if (!_canDispatch() || !SourcesCurrent()) Retire();
        }
        catch (Exception) { Retire(); }
        finally { _dispatching = false; }
    }
    /// <summary>
    /// Stops dispatch immediately on every call, but runs the retire callback only once. Exceptions
    /// from that callback are swallowed.
    /// </summary>
    void Retire()
    {
        _registered = false; IsUncertain = true;
        if (_retired) return; _retired = true;
        try { _retire(); }
        catch (Exception) { }
    }
    void Add(int index)
    {
        switch (index)
        {
            case 0: _receiver.OnRangeReload += _rangeReload; break;
            case 1: _receiver.OnRangeShoot += _rangeShoot; break;
            case 2: _receiver.OnAttackStart += _attackStart; break;
            case 3: _receiver.OnAttackEnd += _attackEnd; break;
            case 4: _receiver.OnItemLeavesHand += _leavesHand; break;
            case 5: _receiver.OnItemShowRenderable += _showRenderable; break;
            case 6: _receiver.OnItemHideRenderable += _hideRenderable; break;
            case 7: _reload.performed += _reloadAction; break;
            case 8: _secondary.performed += _secondaryAction; break;
        }
    }
    void Remove(int index)
    {
        switch (index)
        {
            case 0: _receiver.OnRangeReload -= _rangeReload; break;
            case 1: _receiver.OnRangeShoot -= _rangeShoot; break;
            case 2: _receiver.OnAttackStart -= _attackStart; break;
            case 3: _receiver.OnAttackEnd -= _attackEnd; break;
            case 4: _receiver.OnItemLeavesHand -= _leavesHand; break;
            case 5: _receiver.OnItemShowRenderable -= _showRenderable; break;
            case 6: _receiver.OnItemHideRenderable -= _hideRenderable; break;
            case 7: _reload.performed -= _reloadAction; break;
            case 8: _secondary.performed -= _secondaryAction; break;
        }
    }
    static bool Live(UnityEngine.Object? value) => value is not null && !value.WasCollected && value;
    /// <summary>
    /// InputAction is not a UnityEngine.Object, so liveness is judged by the interop wrapper and a
    /// non-zero native pointer.
    /// </summary>
    static bool Live(UnityEngine.InputSystem.InputAction? value)
        => value != null && !value.WasCollected && value.Pointer != IntPtr.Zero;
}
