/*
 * An authorization delegate and enums for player equipment changes. The delegate returns a
 * decision and passes out the authoritative held item and a detail string. PlayerEquipmentKind
 * starts at 1, so a zero byte names no change.
 */
namespace Dortelio.Sons;

/// <summary>
/// change is an in parameter, so the callee cannot assign to it.
/// </summary>
public delegate PlayerEquipmentDecision PlayerEquipmentAuthorize(
    PlayerBridge bridge,
    in PlayerEquipmentChange change,
    out global::Sons.Inventory.ItemInstance authoritativeHeldItem,
    out string detail);

public enum PlayerEquipmentDecision
{
    Rejected,
    Approved,
    Unsupported
}

public enum PlayerEquipmentKind : byte
{
    HeldInitialized = 1,
    HeldRemoved,
    SlotTransferred,
    RightHandLit,
    ClothingEquipped,
    ClothingUnequipped,
    ArmourEquipped,
    ArmourUnequipped,
    ArmourBroken,
    RaceChanged
}

internal enum PlayerEquipmentReceipt : byte
{
    None,
    Applied,
    Ignored,
    Rejected,
    Unsupported,
    Unconfirmed
}
