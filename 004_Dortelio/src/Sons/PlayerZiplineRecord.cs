/*
 * Holds one zipline movement observation: its kind, zipline identity, request and exit sequences,
 * world and rider-local poses, plus init-only exit and motion details.
 */
namespace Dortelio.Sons;

readonly record struct PlayerZiplineRecord(PlayerZiplineRecordKind Kind, PlayerFlightZiplineIdentity Identity, uint RequestSequence, uint ExitSequence,
    UnityEngine.Vector3 Position, UnityEngine.Quaternion Rotation, UnityEngine.Vector3 Velocity,
    UnityEngine.Vector3 RiderLocalPosition, UnityEngine.Quaternion RiderLocalRotation, bool ReachedDestination)
{
    internal float ConnectedHeightOffset { get; init; }
    internal uint MotionSequence { get; init; }
    internal float ExitElapsed { get; init; }
    internal float ExitMultiplier { get; init; }
    internal UnityEngine.Vector3 ExitForce { get; init; }
    internal bool ExitForceActive { get; init; }
    /// <summary>
    /// Selects the anchor-A or anchor-B zipline mode from the destination flag and pairs it with
    /// the identity's transition sequence and controller network id.
    /// </summary>
    internal PlayerClientMovement.NativeModeKey Key => new(Identity.DestinationIsAnchorA
        ? PlayerClientMovement.NativeMode.ZiplineToAnchorA : PlayerClientMovement.NativeMode.ZiplineToAnchorB,
        Identity.TransitionSequence, Identity.ControllerNetworkId, -1);
}
