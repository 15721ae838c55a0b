/*
 * Holds one craft transaction's id, state, confirmed and total counts of ingredient removals and
 * results, its first and last native transaction ids, and a detail string.
 */
using HarmonyLib;
using Sons.Inventory;
using TheForest.Items;
using TheForest.Items.Inventory;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Identifies one craft transaction.
/// </summary>
public readonly record struct CraftReceipt(
    ulong Transaction, CraftState State,
    int ConfirmedIngredientRemovals, int IngredientRemovals,
    int ConfirmedResults, int Results,
    ulong FirstNativeTransaction, ulong LastNativeTransaction, string Detail) {
    /// <summary>
    /// These are init-only rather than positional, so they are set with an object initializer,
    /// default to 0, null or false, and still count in record equality.
    /// </summary>
    public int RecipeIndex { get; init; }
    public string RecipeFingerprint { get; init; }
    public bool EffectsApplied { get; init; }
}
