/*
 * Describes a planned craft as records (inputs with their prior counts and disposition, outputs
 * with any retained key, counter results) and supplies helpers that apply a recipe to item
 * instances. ChangeRetained alters a weapon instance that is kept through a craft,
 * InitializeOutput prepares a newly granted instance, and Entry builds inventory baseline entries.
 * Every check goes through Require, which hands the condition and message to
 * PlayerInventoryBaseline.Require.
 */
using System.Runtime.CompilerServices;
using Sons.Crafting;
using Sons.Inventory;
using Sons.Items.Core;
using SonsSdk;
using UnityEngine;

namespace Dortelio.Sons;

internal sealed record CraftVariantInput(
    ulong Key,
    int Id,
    int Quantity,
    int Before,
    string Modules,
    PlayerInventoryModuleState State,
    CraftVariantDisposition Disposition);
internal sealed record CraftVariantOutput(
    ulong Key,
    int Id,
    ulong RetainedKey,
    bool Ingredient,
    string Modules,
    PlayerInventoryModuleState State);
internal sealed record CraftVariantPlan(
    int RecipeIndex,
    string RecipeFingerprint,
    ulong Transaction,
    ulong LastTransaction,
    CraftVariantInput[] Inputs,
    CraftVariantOutput[] Outputs,
    int[] CounterResults,
    CraftCounter[] Counters,
    bool RecipeWasNew);
internal static class CraftVariant
{
    internal static void Require(bool condition, string detail)
    {
        PlayerInventoryBaseline.Require(condition, detail);
    }
    /// <summary>
    /// Out variable is assigned only by TryGetModule, so the chained condition short-circuits
    /// before reading it when the instance is null or collected.
    /// </summary>
    internal static RangedWeaponItemInstanceModule Weapon(ItemInstance instance)
    {
        RangedWeaponItemInstanceModule? module = null;
        Require(instance != null && !instance.WasCollected &&
                instance.TryGetModule<RangedWeaponItemInstanceModule>(out module) &&
                module != null && !module.WasCollected,
            "Retained weapon has no initialized ranged-weapon module.");
        return module!;
    }
    /// <summary>
    /// Only ModifyWeapon and RemoveWeaponMods recipes touch the instance; every other recipe type
    /// leaves it unchanged.
    /// </summary>
    internal static void ChangeRetained(InventoryCraftRecipe recipe, ItemInstance instance)
    {
        if (recipe.Type == CraftingRecipe.Type.ModifyWeapon)
        {
            RangedWeaponItemInstanceModule module = Weapon(instance);
            WeaponMod mod = recipe.Recipe._weaponMod;
            // Compatibility is confirmed before AddWeaponMod so an unfit mod is reported rather
            // than applied.
            Require(mod != null && !mod.WasCollected &&
                    module.IsWeaponModCompatible(mod),
                "Weapon modification is not compatible with the retained instance.");
            module.AddWeaponMod(mod);
        }
        else if (recipe.Type == CraftingRecipe.Type.RemoveWeaponMods)
        {
            Weapon(instance).RemoveAllMods();
        }
    }
    /// <summary>
    /// Grant modules are initialized for every output; only UpgradeArrows recipes go on to
    /// configure the arrow upgrade module.
    /// </summary>
    internal static void InitializeOutput(
        InventoryCraftRecipe recipe,
        ItemInstance instance)
    {
        PlayerInventoryEnforcement.InitializeGrantModules(instance);
        if (recipe.Type != CraftingRecipe.Type.UpgradeArrows)
        {
            return;
        }
        Require(instance.TryGetModule<ArrowUpgradeItemInstanceModule>(
                out ArrowUpgradeItemInstanceModule module) &&
                module != null && !module.WasCollected,
            "Arrow output lacks its initialized upgrade module.");
        module!.SetType(recipe.Recipe._arrowUpgradeType);
        // Reads the fields back after SetType to confirm the type took effect and a definition was
        // resolved.
        Require(module._upgradeType == recipe.Recipe._arrowUpgradeType &&
                module._data != null,
            "Arrow upgrade has no native item definition.");
    }
    /// <summary>
    /// Quantity is fixed at 1, so each entry stands for one item instance.
    /// </summary>
    internal static PlayerInventoryBaseline.Entry Entry(
        ulong key, int id, string modules,
        PlayerInventoryModuleState state)
    {
        return new PlayerInventoryBaseline.Entry
        {
            Key = key,
            ItemId = id,
            Quantity = 1,
            Modules = modules,
            ModuleState = state,
        };
    }
}
