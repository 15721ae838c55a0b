/*
 * Player view states; PlaneCrash is -1, so Loading is 0 and therefore the default.
 */
namespace Dortelio.Sons;

public enum PlayerView
{
    PlaneCrash = -1,
    Loading,
    WakingUp,
    World,
    Inventory,
    ClosingInventory,
    GrabBag,
    PauseObsolete,
    Death,
    Loot,
    Sleep,
    Hidden,
    PlayerList,
    EndDeactivate,
}
