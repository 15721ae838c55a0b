/*
 * Climb actions grouped by rope, wall and crane, each group with its own reset, plus the
 * byte-sized climb kind.
 */
namespace Dortelio.Sons;

public enum PlayerClimbAction
{
    RopeEnterBottom,
    RopeEnterTop,
    RopeExitBottom,
    RopeExitTop,
    RopeReset,
    WallEnterBottom,
    WallEnterTop,
    WallExitGround,
    WallExitTop,
    WallReset,
    CraneEnter,
    CraneExit,
    CraneReset
}

public enum PlayerClimbKind : byte
{
    Rope,
    Wall,
    Crane
}
