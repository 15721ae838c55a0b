/*
 * Declares nine hook-status enums with the same five states in the same order: NotAttempted,
 * Disabled, Installing, Installed and Failed. None of them sets explicit values, so each member's
 * integer is its position, running from 0 for NotAttempted to 4 for Failed. A field of any of
 * these types that is never assigned therefore reads as NotAttempted.
 */
namespace Dortelio.Sons;

public enum InteractionHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}

public enum InventoryHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}

public enum LootSpawnHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}

public enum MeleeImpactHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}

public enum NpcPartyHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}

public enum NpcSearchHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}

public enum PickupHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}

public enum PlayerHitHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}

public enum ServerItemDropHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}
