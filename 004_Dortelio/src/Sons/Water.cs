/*
 * Ocean handling modes, a player's relation to a loaded water surface, and byte-sized water
 * transition messages that start at 1.
 */
namespace Dortelio.Sons;

public enum OceanWaterMode
{
    Include,
    Ignore,
    IgnoreBelowTerrain
}

public enum PlayerNativeOceanMode
{
    Float,
    Ignore,
    IgnoreInCave
}

public enum PlayerWaterRelation
{
    NoApplicableLoadedVolume,
    AtOrAboveSurface,
    BelowSurface
}

internal enum PlayerWaterTransitionMessage : byte
{
    Committed = 1,
    Applied
}
