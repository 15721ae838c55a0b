/*
 * Captures the local player's equipped rebreather and the game objects around it, then checks
 * whether that capture still matches the live game. TryCapture gathers the inventory, item, item
 * object, its single RebreatherController and volume module. It keeps the result only if IsCurrent
 * passes within the same frame. IsCurrent rechecks owner, binding, snapshot revision and life
 * generation. It then compares every stored reference with the live object graph by native pointer
 * and checks the inventory, controller and player-state flags. The stored pointer tuple lets
 * MatchesNativeObjects and CanRetainNativeForNextLife compare two captures without reading the
 * game.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.Gameplay;
using Sons.Inventory;
using Sons.Player;
using TheForest.Items.Inventory;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Sons.Combat;

internal sealed partial class StrictCombatLocalRebreather
{
    /// <summary>
    /// Used both to find the equipped item and to look up the registered item object in the
    /// inventory props.
    /// </summary>
    private const int RebreatherItemId = 444;

    internal PlayerInventory Inventory { get; }

    internal InventoryProps Props { get; }

    internal ItemInstance Item { get; }

    internal GameObject ItemObject { get; }

    internal RebreatherController Controller { get; }

    internal VolumeContainerItemInstanceModule Module { get; }

    internal BreathingData Breathing { get; }

    internal StrictCombatClient Owner { get; }

    internal StrictCombatLifeBarrier Life { get; }

    internal ulong LifeGeneration { get; }

    private readonly StrictCombatBinding _binding;
    private readonly LocalPlayer? _local;
    private readonly Il2CppReferenceArray<ItemInstance> _slots;
    private readonly Il2CppReferenceArray<ItemInstance> _nextSlots;
    /// <summary>
    /// Native pointers of every captured object, compared as one tuple by MatchesNativeObjects and
    /// CanRetainNativeForNextLife.
    /// </summary>
    private readonly (nint Local, nint Inventory, nint Props, nint Slots, nint NextSlots,
        nint Item, nint ItemObject, (nint Controller, nint Module, nint Breathing) Native) _identity;

    /// <summary>
    /// Expects live arguments and a non-null LocalPlayer._instance; the null-forgiving dereference
    /// throws otherwise, and TryCapture's catch turns that into false.
    /// </summary>
    private StrictCombatLocalRebreather(StrictCombatClient owner, StrictCombatLifeBarrier life,
        in StrictCombatBinding binding, PlayerInventory inventory, ItemInstance item,
        GameObject itemObject, RebreatherController controller,
        VolumeContainerItemInstanceModule module)
    {
        Owner = owner;
        Life = life;
        LifeGeneration = life.LifeGeneration;
        _binding = binding;
        _local = LocalPlayer._instance;
        Inventory = inventory;
        Props = inventory._InventoryProps_k__BackingField;
        _slots = inventory._equipmentSlots;
        _nextSlots = inventory._equipmentSlotsNext;
        Item = item;
        ItemObject = itemObject;
        Controller = controller;
        Module = module;
        Breathing = life.Vitals.LungBreathing;
        _identity = (_local!.Pointer, inventory.Pointer, Props.Pointer, _slots.Pointer,
            _nextSlots.Pointer, item.Pointer, itemObject.Pointer,
            (controller.Pointer, module.Pointer, Breathing.Pointer));
    }

    internal static bool TryCapture(StrictCombatClient owner, StrictCombatLifeBarrier life,
        in StrictCombatBinding binding, in StrictCombatSnapshot state,
        out StrictCombatLocalRebreather? capture)
    {
        capture = null;
        try
        {
            if (owner == null || life == null || !owner.IsCurrentNativeHealthOwner(life))
                return false;
            // Frame number taken before capture; if the frame advances while capturing, the
            // capture is discarded.
            var frame = Time.frameCount;
            var inventory = LocalPlayer._Inventory_k__BackingField;
            if (!Live(inventory)
                || !inventory!.TryGetEquipped(
                    RebreatherItemId, out var item)
                || !Live(item) || item._itemID != RebreatherItemId)
            {
                return false;
            }
            // The item object, its controller and the volume module must all be live, and exactly
            // one controller must exist, before the capture is built.
            var itemObject = item._ItemObject_k__BackingField;
            if (!Live(itemObject) || !TryFindController(itemObject, out var controller)
                || !item.TryGetModule<VolumeContainerItemInstanceModule>(out var module)
                || !Live(module))
            {
                return false;
            }
            var rebreather = new StrictCombatLocalRebreather(owner, life, in binding,
                inventory, item, itemObject, controller!, module);
            // A freshly built capture must still pass the full currency check before it is handed
            // out.
            if (!rebreather.IsCurrent(in binding, in state) || frame != Time.frameCount)
                return false;
            capture = rebreather;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal bool IsCurrent(in StrictCombatBinding binding, in StrictCombatSnapshot state)
    {
        try
        {
            // CurrentOwner runs both before and after the long reference walk, so an owner or
            // revision change during the walk is still caught.
            if (!CurrentOwner(in binding, in state))
                return false;
            var frame = Time.frameCount;
            var local = LocalPlayer._instance;
            var localInventory = LocalPlayer._Inventory_k__BackingField;
            // Each Same needs both sides live with equal pointers, so any replaced, collected or
            // destroyed object fails the check. The props' registered object and the controller's
            // back-references must all point to the same captured instances.
            if (!Same(_local!, local) || !Same(Inventory, localInventory)
                || !Same(Inventory, Life.Stats._inventory)
                || !Same(Props, Inventory._InventoryProps_k__BackingField)
                || !Same(Inventory, Props._playerInventory)
                || !Same(Props._playerAnimator, Life.Stats._animator)
                || Props._gameObjectInstances == null
                || !Props._gameObjectInstances.TryGetValue(
                    RebreatherItemId, out var registered)
                || !Same(ItemObject, registered)
                || !Same(_slots, Inventory._equipmentSlots)
                || !Same(_nextSlots, Inventory._equipmentSlotsNext)
                || !Inventory.TryGetEquipped(
                    RebreatherItemId, out var equipped)
                || !Same(Item, equipped) || Item._itemID != RebreatherItemId
                || !Same(ItemObject, Item._ItemObject_k__BackingField)
                || !ItemObject.activeInHierarchy || !TryFindController(ItemObject, out var currentController)
                || !Same(Controller, currentController) || !Same(Item, Controller._itemInstance)
                || !Item.TryGetModule<VolumeContainerItemInstanceModule>(out var item)
                || !Same(Module, item) || !Same(Module, Controller._airCapacity)
                || !Same(Life.Vitals, Controller._vitals)
                || !Same(Breathing, Life.Vitals.LungBreathing)
                || !Same(Life.Stats._animator, Controller._playerAnimator)
                || !NativeContextCurrent())
            {
                return false;
            }
            // Fails if a frame boundary passed during the check, so every comparison describes a
            // single frame.
            return CurrentOwner(in binding, in state) && frame == Time.frameCount;
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal bool MatchesNativeObjects(StrictCombatLocalRebreather? other)
    {
        return other != null && ReferenceEquals(Owner, other.Owner)
            && ReferenceEquals(Life, other.Life) && LifeGeneration == other.LifeGeneration
            && _binding.SameBinding(in other._binding) && _identity == other._identity;
    }

    /// <summary>
    /// Accepts only a capture from the very next life generation with identical objects and
    /// binding. Generations 0 and ulong.MaxValue are excluded, so an unset generation never matches
    /// and the +1 cannot wrap.
    /// </summary>
    internal bool CanRetainNativeForNextLife(StrictCombatLocalRebreather? other)
        => other != null && LifeGeneration != 0UL && LifeGeneration != ulong.MaxValue
            && other.LifeGeneration == LifeGeneration + 1U
            && ReferenceEquals(Owner, other.Owner)
            && ReferenceEquals(Life, other.Life)
            && _binding.SameBinding(in other._binding)
            && _identity == other._identity;

    /// <summary>
    /// The snapshot, this capture and the life barrier must share one nonzero generation at the
    /// Alive stage. The owner's current read must also have the same binding, revision and
    /// generation as the snapshot.
    /// </summary>
    private bool CurrentOwner(in StrictCombatBinding binding,
        in StrictCombatSnapshot state)
        => Owner.IsCurrentNativeHealthOwner(Life) && LifeGeneration != 0UL
            && state.LifeGeneration == LifeGeneration
            && LifeGeneration == Life.LifeGeneration
            && state.LifeStage == StrictCombatLifeStage.Alive
            && _binding.SameBinding(in binding)
            && Owner.TryRead(out var current, out var revision)
            && binding.SameBinding(in current) && revision.Revision == state.Revision
            && revision.LifeGeneration == state.LifeGeneration
            && revision.LifeStage == StrictCombatLifeStage.Alive;

    /// <summary>
    /// Fails unless the inventory shows the equipment view with a completed equip, with no throw,
    /// quick select or right-hand equip sequence running. It also fails while the controller is
    /// uninitialised or transitioning, or while the player is dying, downed, respawning, healing or
    /// dead.
    /// </summary>
    private bool NativeContextCurrent()
    {
        if (!Inventory.isActiveAndEnabled
            || Inventory._currentView != PlayerInventory.PlayerViews.Equipment
            || Inventory._currentEquipState
                != PlayerInventory.HandEquipState.EquipStateComplete
            || Inventory._equipSequenceRight != null || Inventory._IsThrowing_k__BackingField
            || Inventory._IsInQuickSelect_k__BackingField
            || !Controller.isActiveAndEnabled
            || !Controller._isInitialised || Controller._isUnequipping
            || Controller._isStashing || Controller._isDropping
            || Controller._isEquippingPrevious || Controller._firstLookIsRunning
            || Controller._isRefilling
            || Life.Stats._dyingState != PlayerStats.DyingState.Alive
            || Life.Stats._playerIsDowned || Life.Stats._respawning
            || Life.Stats._healing || Life.Stats._isHealing || Life.Vitals._hasDied)
        {
            return false;
        }
        // The item must fill exactly one equipment slot, and every next-slot must be empty, so a
        // pending equip change fails.
        var selected = 0;
        for (var i = 0; i < _slots.Length; i++)
        {
            if (Same(Item, _slots[i]))
                selected++;
        }
        if (selected != 1)
            return false;
        for (var i = 0; i < _nextSlots.Length; i++)
        {
            if (_nextSlots[i] != null)
                return false;
        }
        return Controller.IsLocalPlayer() && Controller.IsItemIdle();
    }

    /// <summary>
    /// Searches inactive children too; zero or several controllers make the lookup fail.
    /// </summary>
    private static bool TryFindController(GameObject itemObject,
        out RebreatherController? controller)
    {
        controller = null;
        var controllers = itemObject.GetComponentsInChildren<RebreatherController>(true);
        if (!Live(controllers) || controllers.Length != 1 || !Live(controllers[0]))
            return false;
        controller = controllers[0];
        return true;
    }

    private static bool Live(Il2CppObjectBase? value)
        => value != null && !value.WasCollected;

    /// <summary>
    /// The implicit bool of a UnityEngine.Object is false for a destroyed object, so this also
    /// rejects objects destroyed on the native side while the wrapper lingers.
    /// </summary>
    private static bool Live(UnityEngine.Object? value)
        => value != null && !value.WasCollected && value;

    private static bool Same(Il2CppObjectBase? first, Il2CppObjectBase? second)
        => Live(first) && Live(second) && first!.Pointer == second!.Pointer;

    private static bool Same(UnityEngine.Object? first, UnityEngine.Object? second)
        => Live(first) && Live(second) && first!.Pointer == second!.Pointer;
}
