/*
 * Kinds of inventory action, death boundaries, death states and add/remove operations. Of these,
 * only InventoryActivityKind is a flag set.
 */
using System;

namespace Dortelio.Sons;

public enum InventoryActionKind
{
    AddItem,
    RemoveItem,
    EquipItem,
    SpawnItem,
    CraftResult,
    RegisterItem,
    ReplaceInventoryModel
}

[Flags]
public enum InventoryActivityKind
{
    None = 0,
    PickedUp = 1,
    Crafted = 2,
    Consumed = 4,
    ArmorEquipped = 8,
    /// <summary>
    /// All equals 1 | 2 | 4 | 8, so it covers exactly the four activities; a new flag has to be
    /// added to it by hand.
    /// </summary>
    All = 15
}

public enum InventoryDeathBoundary
{
    DeathRemoveAll,
    DropBag,
    Retrieval,
    PlayerSave,
    Deserialize
}

public enum InventoryDeathState
{
    Reserved,
    Removing,
    Restoring,
    Applied,
    Unconfirmed
}

public enum InventoryOperation
{
    Add,
    Remove
}
