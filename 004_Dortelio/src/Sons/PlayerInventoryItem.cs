/*
 * Describes one inventory item instance: its key, item id, held, clothing and armour placement,
 * and init-only quantity, armour points and origin flags.
 */
namespace Dortelio.Sons;

public readonly record struct PlayerInventoryItem(
    ulong InstanceKey,
    int ItemId,
    bool Consumed,
    int HeldSlot,
    bool ClothingEquipped,
    int ArmourSlot)
{
    public int Quantity { get; init; }
    public int ClothingSlots { get; init; }
    public float ArmourPoints { get; init; } = 0;
    public bool HasNativeInstance { get; init; }
    public bool FromAcceptedBaseline { get; init; }
}
