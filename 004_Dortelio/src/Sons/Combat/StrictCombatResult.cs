/*
 * Byte-backed combat results with explicit values from 0 to 19.
 */
namespace Dortelio.Sons.Combat;

public enum StrictCombatResult : byte
{
    /// <summary>
    /// Accepted is 0 and every other value is a reason for refusal. The explicit numbers keep each
    /// name's value fixed even if members are reordered.
    /// </summary>
    Accepted = 0,
    NoWeapon = 1,
    NotEquipped = 2,
    EmptyMagazine = 3,
    AlreadyReloading = 4,
    MagazineFull = 5,
    NoReserve = 6,
    Cooldown = 7,
    InvalidIntent = 8,
    OutOfOrder = 9,
    Conflict = 10,
    StaleSequence = 11,
    Busy = 12,
    ShotPending = 13,
    EffectFailed = 14,
    Retired = 15,
    Incapacitated = 16,
    StaleLife = 17,
    NotReady = 18,
    GenerationOverflow = 19,
}
