/*
 * Holds one immutable snapshot of a player's movement mode, water state, server grounded and
 * jumping flags, motion, frame and fixed time.
 */
using UnityEngine;

namespace Dortelio.Sons
{
    /// <summary>
    /// As a record struct, two snapshots compare equal by value across all thirteen fields.
    /// </summary>
    public readonly record struct PlayerMovementModeState(
        PlayerMovementMode Mode,
        bool IsUnderwater,
        bool SwimmingUnderwater,
        bool ModeChanged,
        bool ServerGrounded,
        bool ServerJumping,
        Vector3 Position,
        Vector3 Velocity,
        float? WaterHeight,
        Vector3 WaterSurfaceVelocity,
        float CurrentSpeed,
        int Frame,
        double FixedTime);
}
