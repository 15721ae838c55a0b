/*
 * Progress of applying the player-limit patch, ending in Applied, Failed or Changed.
 */
namespace Dortelio.Sons;

public enum PlayerLimitPatchStatus
{
    NotAttempted,
    Applying,
    Applied,
    Failed,
    Changed
}
