/*
 * Placement and commit results numbered from 1, so the zero default matches no named member.
 */
using Dortelio.Sons.Combat;

namespace Dortelio.Sons.Combat;

public enum StrictCombatRespawnPlacement : byte
{
    Placed = 1,
    Rejected = 2,
    Uncertain = 3,
}

public enum StrictCombatRespawnResult : byte
{
    Committed = 1,
    Rejected = 2,
    Uncertain = 3,
}
