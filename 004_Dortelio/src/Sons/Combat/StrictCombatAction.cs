/*
 * Combat action codes stored in a byte, each pinned to an explicit value from None (0) to Load
 * (7).
 */
namespace Dortelio.Sons.Combat;

public enum StrictCombatAction : byte
{
    None = 0,
    EquipPistol = 1,
    Unequip = 2,
    Reload = 3,
    Fire = 4,
    ReadState = 5,
    Respawn = 6,
    Load = 7,
}
