namespace Dortelio.Sons;

/// <summary>
/// Records an inventory item restored after death, with its original and restored keys.
/// </summary>
public readonly record struct InventoryDeathRestoredItem(ulong OriginalKey, ulong RestoredKey, int ItemId);
