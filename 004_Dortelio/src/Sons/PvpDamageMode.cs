/*
 * PvP damage setting; Off is 0 and is therefore the default.
 */
namespace Dortelio.Sons;

public enum PvpDamageMode
{
    Off,
    Reduced,
    Normal
}
