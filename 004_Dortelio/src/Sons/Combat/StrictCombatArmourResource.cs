/*
 * Immutable value holding one armour entry's slot, resource identifier, item identifier, remaining
 * points and broken flag, all set once through the constructor and exposed as read-only
 * properties.
 */
namespace Dortelio.Sons.Combat
{
    public readonly struct StrictCombatArmourResource
    {
        public StrictCombatArmourResource(
            int slot,
            ulong resourceId,
            int itemId,
            float remainingPoints,
            bool isBroken)
        {
            Slot = slot;
            ResourceId = resourceId;
            ItemId = itemId;
            RemainingPoints = remainingPoints;
            IsBroken = isBroken;
        }

        public int Slot { get; }
        public ulong ResourceId { get; }
        public int ItemId { get; }
        public float RemainingPoints { get; }
        public bool IsBroken { get; }
    }
}
