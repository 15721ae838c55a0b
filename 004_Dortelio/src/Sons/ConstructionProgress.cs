/*
 * Holds one timestamped progress snapshot of a construction node: whether it is pending
 * destruction, whether its native completeness check passed, and per-ingredient counts wrapped
 * from the given array without copying.
 */
namespace Dortelio.Sons;

using System.Collections.Generic;

public sealed class ConstructionProgress
{
    internal ConstructionProgress(int recipeId, bool pendingDestroy, bool ingredientsComplete, ConstructionIngredientProgress[] ingredients)
    {
        RecipeId = recipeId;
        PendingDestroy = pendingDestroy;
        NativeIngredientsComplete = ingredientsComplete;
        Ingredients = System.Array.AsReadOnly<ConstructionIngredientProgress>(ingredients);
        ObservedAt = System.DateTimeOffset.UtcNow;
    }

    public int RecipeId { get; }
    public bool PendingDestroy { get; }
    public bool NativeIngredientsComplete { get; }
    public IReadOnlyList<ConstructionIngredientProgress> Ingredients { get; }
    public System.DateTimeOffset ObservedAt { get; }
}
