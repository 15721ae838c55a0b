/*
 * Declares two immutable value records, one holding a player's action flags plus status and float
 * stats, the other only the five action flags.
 */
namespace Dortelio.Sons;

public readonly record struct PlayerAuthorityPermissions(
    bool Alive,
    bool CanMove,
    bool CanJump,
    bool CanRun,
    bool CanUseInventory,
    bool CanAttack,
    bool Cold,
    bool Freezing,
    float Health,
    float Stamina,
    float Vitality,
    float HydrationFactor,
    float FullnessFactor,
    float RestedFactor);

/// <summary>
/// Repeats the five action flags without life, temperature or stat fields; record struct equality
/// compares all five.
/// </summary>
public readonly record struct PlayerAuthorityActionState(
    bool CanMove,
    bool CanJump,
    bool CanRun,
    bool CanUseInventory,
    bool CanAttack);
