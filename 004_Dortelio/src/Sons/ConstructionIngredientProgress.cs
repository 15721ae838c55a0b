/*
 * For one ingredient item of a construction, stores the total count needed and the count applied
 * so far.
 */
namespace Dortelio.Sons;

public readonly struct ConstructionIngredientProgress
{
    internal ConstructionIngredientProgress(int itemId, int totalCount, int appliedCount)
    {
        ItemId = itemId;
        TotalCount = totalCount;
        AppliedCount = appliedCount;
    }

    public int ItemId { get; }
    public int TotalCount { get; }
    public int AppliedCount { get; }
}
