/*
 * Install state of the player spawn hook, using the usual five hook states.
 */
namespace Dortelio.Sons;

public enum PlayerSpawnHookStatus
{
    NotAttempted,
    Disabled,
    Installing,
    Installed,
    Failed
}
