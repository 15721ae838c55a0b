namespace Dortelio.Sons;

/// <summary>Role of an item within one native recipe.</summary>
public enum RecipeItemRole
{
    /// <summary>
    /// Ingredient is 0, so an unassigned role reads as Ingredient.
    /// </summary>
    Ingredient,
    DeclaredResult
}
