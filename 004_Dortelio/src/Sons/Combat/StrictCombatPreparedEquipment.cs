/*
 * Keeps custody of one prepared weapon clone: the stage, transfer, controller, weapon and starting
 * ammo captured for a single life generation and equipment binding. CurrentLife is the shared test
 * behind the other checks: not retired, owner still current for this life, binding unchanged, and
 * the snapshot alive, owning and equipping the pistol. Before adoption, IsUnchangedBeforeBinding
 * and CanAdopt inspect the clone in detail. Adopt attaches a barrier, after which
 * IsCurrentOwnership also requires that barrier to be unretired, and Retire closes both.
 */
using System.Threading;
using UnityEngine;

namespace Dortelio.Sons.Combat;

/// <summary>
/// Clone custody for one native controller preparation. Controllers, item objects, ammo boxes,
/// title animations, and transfer destinations retain no shared clone.
/// </summary>
internal sealed class StrictCombatPreparedEquipment
{
    private readonly StrictCombatEquipmentPrefab _stage;
    private readonly StrictCombatEquipmentTransfer _transfer;
    private readonly StrictCombatBinding _binding;
    /// <summary>
    /// Life generation of the accepted snapshot; CurrentLife requires both the source life and the
    /// current snapshot to still carry it.
    /// </summary>
    private readonly ulong _life;
    /// <summary>
    /// Int so that Interlocked can set it; it only ever changes from 0 to 1.
    /// </summary>
    private int _retired;
    /// <summary>
    /// Null until Adopt; its presence is what separates preparation from ownership.
    /// </summary>
    private StrictCombatWeaponBarrier _adopted;

    internal StrictCombatPreparedEquipment(
        StrictCombatLocalWeapon source,
        StrictCombatEquipmentPrefab stage,
        StrictCombatEquipmentTransfer transfer,
        global::Sons.Weapon.RangedWeaponController controller,
        global::Sons.Weapon.RangedWeapon weapon,
        global::Sons.Weapon.RangedWeapon.Ammo initialAmmo,
        in StrictCombatBinding binding,
        in StrictCombatSnapshot accepted)
    {
        Source = source;
        _stage = stage;
        _transfer = transfer;
        Controller = controller;
        Weapon = weapon;
        InitialAmmo = initialAmmo;
        ItemObject = stage.Clone;
        _binding = binding;
        _life = accepted.LifeGeneration;
    }

    internal StrictCombatLocalWeapon Source { get; }
    internal StrictCombatEquipmentPrefab Stage => _stage;
    internal StrictCombatEquipmentTransfer Transfer => _transfer;
    internal global::Sons.Weapon.RangedWeaponController Controller { get; }
    internal global::Sons.Weapon.RangedWeapon Weapon { get; }
    internal global::Sons.Weapon.RangedWeapon.Ammo InitialAmmo { get; }
    internal GameObject ItemObject { get; }
    internal bool IsRetired => Volatile.Read(ref _retired) != 0;
    internal bool IsAdopted => Volatile.Read(ref _adopted) != null;
    /// <summary>
    /// Holds only before adoption.
    /// </summary>
    internal bool IsCurrentPreparation => !IsAdopted && CurrentLife();
    /// <summary>
    /// Before adoption _adopted is null, so ?.IsRetired yields null, != true is true, and only
    /// CurrentLife decides; after adoption the barrier must also be unretired.
    /// </summary>
    internal bool IsCurrentOwnership => CurrentLife() && Volatile.Read(ref _adopted)?.IsRetired != true;

    /// <summary>
    /// Sets the flag first and then retires whatever barrier is attached; Adopt handles a barrier
    /// attached after this.
    /// </summary>
    internal void Retire()
    {
        Interlocked.Exchange(ref _retired, 1);
        Volatile.Read(ref _adopted)?.Retire();
    }

    /// <summary>
    /// The frame is read at the start and compared at the end, so every check belongs to one frame.
    /// The clone must still be inactive and the controller uninitialised, with an item instance
    /// that is either unset or the source item. Ammo and weapon identifiers and capacity must equal
    /// fixed values, and the clone may contain only the expected controller and weapon.
    /// </summary>
    internal bool IsUnchangedBeforeBinding()
    {
        if (!CurrentLife() || IsAdopted)
        {
            return false;
        }
        var frame = Time.frameCount;
        return _stage.IsCurrent() && _transfer.IsCurrentTaken() &&
               Same(_transfer.Item, Source.Item) &&
               Same(_stage.Clone, ItemObject) &&
               Live(ItemObject) && !ItemObject.activeInHierarchy &&
               Live(Controller) && Live(Weapon) && Same(InitialAmmo, Weapon._ammo) &&
               InitialAmmo._type == 362 &&
               InitialAmmo._usesInternalAmmoStorage && InitialAmmo._maxCount == 12 &&
               Weapon._weaponItemId == 355 && !Weapon._controlledByAI &&
               !Controller._isInitialised &&
               (Controller._itemInstance == null ||
                Same(Controller._itemInstance, Source.Item)) &&
               Source.Item.TryGetModule<global::Sons.Inventory.RangedWeaponItemInstanceModule>(
                   out var module) &&
               Same(module, Source.Module) && Same(module._ammo, Source.Ammo) &&
               ContainsOnlyExpectedComponents() &&
               CurrentLife() && frame == Time.frameCount;
    }

    internal bool CanAdopt(StrictCombatLocalWeapon capture) =>
        !IsAdopted && CanRepresent(capture);

    /// <summary>
    /// Owner and life are compared by reference, and Unity objects by native pointer; the item
    /// object must still be a direct child of the stage root.
    /// </summary>
    internal bool CanRepresent(StrictCombatLocalWeapon capture)
    {
        if (!CurrentLife() || capture == null ||
            !ReferenceEquals(capture.Owner, Source.Owner) ||
            !ReferenceEquals(capture.Life, Source.Life) ||
            !capture.MatchesEquipmentBinding(_binding) ||
            !Same(capture.Inventory, Source.Inventory) ||
            !Same(capture.Props, Source.Props) || !Same(capture.Item, Source.Item) ||
            !Same(capture.Module, Source.Module) || !Same(capture.Ammo, Source.Ammo) ||
            !Same(capture.ItemObject, ItemObject) ||
            !Same(capture.Controller, Controller) || !Same(capture.Weapon, Weapon))
        {
            return false;
        }
        return Live(_stage.Root) && Live(ItemObject) &&
               Same(ItemObject.transform.parent, _stage.Root.transform) && CurrentLife();
    }

    /// <summary>
    /// Stores the barrier before reading the retired flag, so a retirement already recorded also
    /// retires the new barrier.
    /// </summary>
    internal void Adopt(StrictCombatWeaponBarrier barrier)
    {
        Volatile.Write(ref _adopted, barrier);
        if (IsRetired)
        {
            barrier.Retire();
        }
    }

    private bool CurrentLife()
    {
        return !IsRetired && Source.Owner.IsCurrentNativeHealthOwner(Source.Life) &&
               Source.Life.LifeGeneration == _life &&
               Source.Owner.TryRead(out var binding, out var snapshot) &&
               Source.MatchesEquipmentBinding(binding) && binding.SameBinding(_binding) &&
               snapshot.LifeGeneration == _life &&
               snapshot.LifeStage == StrictCombatLifeStage.Alive &&
               snapshot.OwnsPistol && snapshot.Equipped;
    }

    /// <summary>
    /// Includes inactive children and requires exactly one controller and one ranged weapon, each
    /// the captured one.
    /// </summary>
    private bool ContainsOnlyExpectedComponents()
    {
        var controllers = ItemObject.GetComponentsInChildren<global::Sons.Weapon.HeldControllerBase>(true);
        var weapons = ItemObject.GetComponentsInChildren<global::Sons.Weapon.RangedWeapon>(true);
        return controllers != null && controllers.Length == 1 && Same(controllers[0], Controller) &&
               weapons != null && weapons.Length == 1 && Same(weapons[0], Weapon);
    }

    private static bool Live(UnityEngine.Object value) => value is not null && !value.WasCollected && value;

    /// <summary>
    /// Compares native pointers and gives false when either side is null or collected.
    /// </summary>
    private static bool Same(
        Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase first,
        Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase second)
    {
        return first != null && second != null && !first.WasCollected &&
               !second.WasCollected && first.Pointer == second.Pointer;
    }
}
