/*
 * Declares the pieces that cart migration uses to check and reseed carts: an enum of runtime
 * checkpoints, a callback that judges a player at one checkpoint, and records for a captured
 * transform pose, a per-transform network seed, and its live binding. The aliases make Vector3 and
 * Quaternion here System.Numerics types, not Unity's.
 */
using Bolt;
using UnityEngine;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace Dortelio.Sons;

public static partial class VehiclePreservation
{
    public enum CartPlayerRuntimeBoundary
    {
        Admission,
        Held,
        Repaired,
        Cancel
    }

    /// <summary>
    /// Returns whether the check passes; as an out parameter, detail must be assigned on every
    /// return path, including success.
    /// </summary>
    public delegate bool ReadCartPlayerRuntimeBoundary(
        CartPlayerMigrationContext context,
        CartPlayerRuntime runtime,
        CartMigrationPlayer player,
        BoltEntity cart,
        CartPlayerRuntimeBoundary boundary,
        out string detail);

    private sealed partial record CartSeedPose
    {
        public Vector3 Position
        {
            get => _position;
            init => _position = value;
        }

        public Quaternion Rotation
        {
            get => _rotation;
            init => _rotation = value;
        }

        public Vector3 Scale
        {
            get => _scale;
            init => _scale = value;
        }
    }

    /// <summary>
    /// Keeps the simulate and render poses as separate values plus one velocity, matching the
    /// paired Transforms in CartSeedBinding.
    /// </summary>
    private sealed record CartNetworkSeed(
        string Name,
        byte[] Schema,
        CartSeedPose Simulate,
        CartSeedPose Render,
        Vector3 Velocity);

    private sealed record CartSeedBinding(
        NetworkTransform Network,
        NetworkProperty_Transform Property,
        Transform Simulate,
        Transform Render,
        IntPtr Storage);
}
