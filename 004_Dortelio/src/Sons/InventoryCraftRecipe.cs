/*
 * Captures one native crafting recipe as a checked snapshot and later reports whether the live
 * native recipe still matches it. Capture checks the build, the database, the index and every
 * ingredient and result row. It then builds the snapshot through the constructor and calls Current
 * once before returning it. The constructor copies the values, remembers the addresses of the
 * native lists and builds a SHA-256 fingerprint. Current compares the live objects with the
 * snapshot both by value and by native pointer, so a list that was swapped for an equal copy still
 * counts as changed. Recipes flagged as variants also carry a comma-joined definition string that
 * is hashed and checked again in the same way.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.Generic;
using Dortelio.Loader;
using Sons.Crafting;
using Sons.Gameplay;
using Sons.Items.Core;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Immutable, build-bound capture of one native crafting recipe. Capture fails closed unless the
/// game build is recognized; Current reports whether the same native recipe objects are still in place.
/// </summary>
internal sealed class InventoryCraftRecipe
{
    /// <summary>
    /// Upper bound on ingredient rows, result rows and container candidate rows; a recipe with more
    /// rows fails capture.
    /// </summary>
    internal const int MaximumRows = 128;

    /// <summary>
    /// Reusable copies the native IsReusable flag; any reusable ingredient makes the whole recipe a
    /// variant.
    /// </summary>
    internal readonly record struct Ingredient(int Id, int Quantity, bool Reusable = false);

    internal readonly CraftingRecipeDatabase Database;
    internal readonly CraftingRecipe Recipe;
    internal readonly int Index;
    internal readonly Ingredient[] Ingredients;
    internal readonly int[] Results;
    internal readonly string Name;
    internal readonly string Fingerprint;
    internal readonly CraftingRecipe.Type Type;
    internal readonly bool IsVariant;
    private readonly string? _variantDefinition;
    /// <summary>
    /// Native addresses, or zero when the recipe has no container data or weapon mod; Current
    /// compares them by address only.
    /// </summary>
    private readonly nint _variantContainer;
    private readonly nint _variantMod;
    private readonly string? _animation;
    private readonly string? _completeAudio;
    private readonly string? _craftAudio;
    /// <summary>
    /// Addresses of the native lists at capture time; Current fails if any of these lists has been
    /// replaced by another object, even one with equal contents.
    /// </summary>
    private readonly nint _recipes;
    private readonly nint _ingredients;
    private readonly nint _results;
    private readonly bool _forceNew;

    private InventoryCraftRecipe(CraftingRecipeDatabase database, int index, CraftingRecipe recipe,
        Ingredient[] ingredients, int[] results)
    {
        Database = database;
        Index = index;
        Recipe = recipe;
        Ingredients = ingredients;
        Results = results;
        _recipes = database._recipes.Pointer;
        _ingredients = recipe._ingredients.Pointer;
        _results = recipe._resultingItems.Pointer;
        _forceNew = recipe._forceNewItemInstance;
        Type = recipe._recipeType;
        // A recipe is a variant if its type is not CompleteFromIngredients, if its results come
        // from container data, or, after the loop below, if any ingredient is reusable or also
        // appears as a result. For example, an ingredient with id 5 and a result with id 5 make it
        // a variant.
        IsVariant = Type != CraftingRecipe.Type.CompleteFromIngredients ||
                    recipe._useContainerDataForResultingItems;
        foreach (Ingredient entry in ingredients)
            if (entry.Reusable || Array.IndexOf(results, entry.Id) >= 0)
                IsVariant = true;
        // Runs after the loop because the loop can still turn IsVariant on.
        _variantDefinition = IsVariant ? VariantDefinition(recipe) : null;
        _variantContainer = recipe._containerItemData is null
            ? IntPtr.Zero : recipe._containerItemData.Pointer;
        _variantMod = recipe._weaponMod is null ? IntPtr.Zero : recipe._weaponMod.Pointer;
        Name = recipe.name;
        _animation = recipe._animationStateName;
        _completeAudio = recipe._craftCompleteAudioEvent;
        _craftAudio = recipe._duringCraftJingleAudioEvent;

        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] name = Encoding.UTF8.GetBytes(Name);
        Write(name.Length, hash);
        hash.AppendData(name);
        WriteString(_animation, hash);
        WriteString(_completeAudio, hash);
        WriteString(_craftAudio, hash);
        Write(index, hash);
        Write(_forceNew ? 1 : 0, hash);
        Write(ingredients.Length, hash);
        foreach (Ingredient entry in ingredients)
        {
            Write(entry.Id, hash);
            Write(entry.Quantity, hash);
        }
        Write(results.Length, hash);
        foreach (int result in results)
            Write(result, hash);
        // Reusable flags only need hashing for variants, because a single reusable ingredient
        // already forces IsVariant, so every non-variant has all flags false.
        if (IsVariant)
        {
            WriteString(_variantDefinition, hash);
            foreach (Ingredient entry in ingredients)
                Write(entry.Reusable ? 1 : 0, hash);
        }
        // The 32-byte digest becomes a 64-character uppercase hex string.
        Fingerprint = Convert.ToHexString(hash.GetHashAndReset());
    }

    internal static InventoryCraftRecipe Capture(
        CraftingRecipeDatabase database, int index, bool variants = false)
    {
        // Capture rejects an unrecognized game build before it reads any native state.
        Require(GameBuild.IsRecognized, "Crafting requires the recognized native game build.");
        Require(database is not null && !database.WasCollected && database,
            "The server recipe database is unavailable.");
        Il2CppSystem.Collections.Generic.List<CraftingRecipe>? recipes = database._recipes;
        // The database must hold between 1 and 4096 recipes, and index must fall inside it.
        Require(recipes is not null && !recipes.WasCollected &&
                recipes.Count is > 0 and <= 4096 && index >= 0 && index < recipes.Count,
            "The server recipe index is unavailable or out of bounds.");
        CraftingRecipe? recipe = recipes[index];
        Require(recipe is not null && !recipe.WasCollected && recipe &&
                recipe._recipeType is CraftingRecipe.Type.CompleteFromIngredients or
                CraftingRecipe.Type.CraftSingleItem or
                CraftingRecipe.Type.UpdateArrow or
                CraftingRecipe.Type.Modify,
            "Unknown native crafting recipe type.");
        Il2CppSystem.Collections.Generic.List<global::Sons.Crafting.CraftingIngredient>? sourceIngredients = recipe._ingredients;
        Il2CppSystem.Collections.Generic.List<CraftingRecipe.ResultingItem>? sourceResults = recipe._resultingItems;
        // Ingredients must number 1 to MaximumRows; results may be empty only when the recipe
        // fills its results from container data.
        Require(sourceIngredients is not null && !sourceIngredients.WasCollected &&
                sourceIngredients.Count is > 0 and <= MaximumRows &&
                sourceResults is not null && !sourceResults.WasCollected &&
                sourceResults.Count is >= 0 and <= MaximumRows &&
                (sourceResults.Count > 0 || recipe._useContainerDataForResultingItems),
            "Recipe ingredient/result rows are unavailable or out of bounds.");
        var ingredients = new Ingredient[sourceIngredients.Count];
        var results = new int[sourceResults.Count];
        // HashSet.Add returns false on a repeated id, so two rows with the same ingredient id fail
        // capture.
        var seen = new System.Collections.Generic.HashSet<int>();
        for (int i = 0; i < ingredients.Length; i++)
        {
            global::Sons.Crafting.CraftingIngredient? entry = sourceIngredients[i];
            Require(entry is not null && !entry.WasCollected && entry.ItemId > 0 &&
                    entry.Count > 0 && seen.Add(entry.ItemId),
                "Duplicate or invalid ingredient row.");
            ingredients[i] = new(entry.ItemId, entry.Count, entry.IsReusable);
        }
        for (int i = 0; i < results.Length; i++)
        {
            CraftingRecipe.ResultingItem? item = sourceResults[i];
            // Result ids must lie between 1 and ServerInventory.MaxItemId.
            Require(item is not null && !item.WasCollected && item.Id is > 0 and <= ServerInventory.MaxItemId,
                "Invalid native result item.");
            // Each result must resolve to an item definition with the same id that can be stored
            // and has a positive maximum amount.
            ItemData? definition = ItemDatabaseManager.ItemById(item.Id);
            Require(definition is not null && !definition.WasCollected && definition &&
                    definition.Id == item.Id && !definition._canNotBeStored &&
                    definition._maxAmount > 0,
                "A result has no supported native stored-item definition.");
            results[i] = item.Id;
        }
        var value = new InventoryCraftRecipe(database, index, recipe, ingredients, results);
        // With the default variants = false, any recipe flagged as a variant is rejected.
        Require(variants || !value.IsVariant,
            "This recipe requires the retained-instance variant route.");
        // This check rejects a recipe whose native objects changed between the reads above and the
        // constructor's copy.
        Require(value.Current(), "Recipe changed during authoritative validation.");
        return value;
    }

    internal bool Current()
    {
        // The Unity bool conversion on Database and Recipe also catches objects destroyed on the
        // native side; names, animation and audio strings are compared by value.
        if (Database is null || Database.WasCollected || !Database ||
            Recipe is null || Recipe.WasCollected || !Recipe ||
            Recipe.name != Name ||
            Recipe._animationStateName != _animation ||
            Recipe._craftCompleteAudioEvent != _completeAudio ||
            Recipe._duringCraftJingleAudioEvent != _craftAudio ||
            (Recipe._containerItemData is null ? IntPtr.Zero : Recipe._containerItemData.Pointer) != _variantContainer ||
            (Recipe._weaponMod is null ? IntPtr.Zero : Recipe._weaponMod.Pointer) != _variantMod)
            return false;
        Il2CppSystem.Collections.Generic.List<CraftingRecipe>? recipes = Database._recipes;
        Il2CppSystem.Collections.Generic.List<global::Sons.Crafting.CraftingIngredient>? currentIngredients = Recipe._ingredients;
        Il2CppSystem.Collections.Generic.List<CraftingRecipe.ResultingItem>? currentResults = Recipe._resultingItems;
        // Index is never negative because Capture checks it, so only the upper bound is tested.
        // The recipe at Index must be the same native object. A non-variant fails as soon as
        // container-data results have been switched on.
        if (recipes is null || recipes.WasCollected || recipes.Pointer != _recipes ||
            Index >= recipes.Count || recipes[Index]?.Pointer != Recipe.Pointer ||
            Recipe._recipeType != Type ||
            (IsVariant
                ? VariantDefinition(Recipe) != _variantDefinition
                : Recipe._useContainerDataForResultingItems) ||
            Recipe._forceNewItemInstance != _forceNew ||
            currentIngredients is null || currentIngredients.WasCollected ||
            currentIngredients.Pointer != _ingredients ||
            currentIngredients.Count != Ingredients.Length ||
            currentResults is null || currentResults.WasCollected ||
            currentResults.Pointer != _results ||
            currentResults.Count != Results.Length)
            return false;
        // Rows are compared by position, so the same ingredients in a different order count as a
        // change.
        for (int i = 0; i < Ingredients.Length; i++)
        {
            global::Sons.Crafting.CraftingIngredient? entry = currentIngredients[i];
            if (entry is null || entry.WasCollected || entry.ItemId != Ingredients[i].Id ||
                entry.Count != Ingredients[i].Quantity ||
                entry.IsReusable != Ingredients[i].Reusable)
                return false;
        }
        for (int i = 0; i < Results.Length; i++)
            if (currentResults[i] is null || currentResults[i]!.WasCollected ||
                currentResults[i]!.Id != Results[i])
                return false;
        return true;
    }

    /// <summary>
    /// Builds a comma-joined list of integers. Through Require it can throw instead of returning a
    /// value, so Current can also throw when the weapon mod or container data has become
    /// unavailable.
    /// </summary>
    private static string VariantDefinition(CraftingRecipe recipe)
    {
        var values = new System.Collections.Generic.List<int>
        {
            (int)recipe._recipeType,
            (int)recipe._arrowUpgradeType,
            recipe._useContainerDataForResultingItems ? 1 : 0,
        };
        WeaponMod? mod = recipe._weaponMod;
        Require(mod == null || !mod.WasCollected, "Weapon modification definition is unavailable.");
        values.Add(mod == null ? 0 : mod.ModItemId);
        values.Add(mod == null ? 0 : (int)mod.AttachesToSlot);
        values.Add(mod == null ? 0 : (int)mod.RequiredSlot);
        if (recipe._useContainerDataForResultingItems)
        {
            ContainerItemSpawnerData? data = recipe._containerItemData;
            Require(data is not null && !data.WasCollected && data && data._items is not null &&
                    !data._items.WasCollected && data._items.Count <= MaximumRows,
                "Container recipe definition is unavailable.");
            // The float is stored as its raw bits, so the later string comparison is exact.
            values.Add(BitConverter.SingleToInt32Bits(data._emptyChance));
            values.Add(data._doNotAllowDuplicates ? 1 : 0);
            values.Add(data._countRange.x);
            values.Add(data._countRange.y);
            values.Add(data._maxWeight);
            values.Add(data._items.Count);
            foreach (ContainerItemSpawnerData.PickupItemAndSpawnWeight candidate in data._items)
            {
                Require(candidate is not null && !candidate.WasCollected,
                    "Container candidate disappeared.");
                values.Add(candidate._id);
                values.Add(candidate._weight);
                values.Add(candidate._maxCount);
                values.Add(candidate._maxWeight);
            }
        }
        return string.Join(",", values);
    }

    /// <summary>
    /// Failure handling, such as throwing or logging, is left to PlayerInventoryBaseline.Require.
    /// </summary>
    private static void Require(bool condition, string detail) =>
        PlayerInventoryBaseline.Require(condition, detail);

    /// <summary>
    /// Writes exactly four little-endian bytes, so the hash does not depend on the machine's byte
    /// order; for example, 1 becomes 01 00 00 00.
    /// </summary>
    private static void Write(int value, IncrementalHash hash)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
        hash.AppendData(bytes);
    }

    /// <summary>
    /// A null string writes only -1, while an empty string writes length 0 and no bytes, so the two
    /// give different fingerprints.
    /// </summary>
    private static void WriteString(string? value, IncrementalHash hash)
    {
        if (value is null)
        {
            Write(-1, hash);
            return;
        }
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        Write(bytes.Length, hash);
        hash.AppendData(bytes);
    }
}
