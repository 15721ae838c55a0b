/*
 * Value types for the respawn exchange: a request tied to a binding and life generation, an offer
 * adding an operation id and pose, a report of placement, and an outcome carrying a result and
 * combat snapshot. Each type checks itself through IsValid. Requests and offers also compare
 * exactly, and outcome validation reuses the protocol's receipt check.
 */
using System;
using System.Numerics;

namespace Dortelio.Sons.Combat;

public readonly struct StrictCombatRespawnRequest
{
    public StrictCombatRespawnRequest(
        StrictCombatBinding binding,
        Guid requestId,
        ulong lifeGeneration)
    {
        Binding = binding;
        RequestId = requestId;
        LifeGeneration = lifeGeneration;
    }

    public StrictCombatBinding Binding { get; }
    public Guid RequestId { get; }
    public ulong LifeGeneration { get; }
    /// <summary>
    /// LifeGeneration must be between 1 and ulong.MaxValue - 1, so an outcome's LifeGeneration + 1
    /// cannot overflow.
    /// </summary>
    public bool IsValid =>
        StrictCombatProtocol.IsValidBinding(Binding) &&
        RequestId != Guid.Empty &&
        LifeGeneration != 0UL &&
        LifeGeneration < ulong.MaxValue;

    /// <summary>
    /// Exact identity of a request: same binding, request id and life generation.
    /// </summary>
    public bool SameRequest(in StrictCombatRespawnRequest other) =>
        Binding.SameBinding(other.Binding) &&
        RequestId == other.RequestId &&
        LifeGeneration == other.LifeGeneration;
}

public readonly struct StrictCombatRespawnOffer
{
    public StrictCombatRespawnOffer(
        StrictCombatRespawnRequest request,
        Guid operationId,
        Vector3 position,
        Quaternion rotation)
    {
        Request = request;
        OperationId = operationId;
        Position = position;
        Rotation = rotation;
    }

    public StrictCombatRespawnRequest Request { get; }
    public Guid OperationId { get; }
    public Vector3 Position { get; }
    public Quaternion Rotation { get; }

    public bool IsValid
    {
        get
        {
            // Squared length is summed in double so four float products do not lose precision or
            // overflow before the check.
            var squared =
                (double)Rotation.X * Rotation.X +
                (double)Rotation.Y * Rotation.Y +
                (double)Rotation.Z * Rotation.Z +
                (double)Rotation.W * Rotation.W;
            // The rotation must be a unit quaternion within 0.001. Identity (0,0,0,1) gives 1,
            // while (0,0,0,0.9) gives 0.81 and is rejected.
            return Request.IsValid &&
                   OperationId != Guid.Empty &&
                   float.IsFinite(Position.X) &&
                   float.IsFinite(Position.Y) &&
                   float.IsFinite(Position.Z) &&
                   double.IsFinite(squared) &&
                   Math.Abs(squared - 1d) <= 0.001;
        }
    }

    /// <summary>
    /// Positions and rotations are compared bitwise, so 0.0 and -0.0 count as different offers.
    /// </summary>
    public bool SameOffer(in StrictCombatRespawnOffer other) =>
        Request.SameRequest(other.Request) &&
        OperationId == other.OperationId &&
        SameBits(Position.X, other.Position.X) &&
        SameBits(Position.Y, other.Position.Y) &&
        SameBits(Position.Z, other.Position.Z) &&
        SameBits(Rotation.X, other.Rotation.X) &&
        SameBits(Rotation.Y, other.Rotation.Y) &&
        SameBits(Rotation.Z, other.Rotation.Z) &&
        SameBits(Rotation.W, other.Rotation.W);

    private static bool SameBits(float left, float right) =>
        BitConverter.SingleToInt32Bits(left) == BitConverter.SingleToInt32Bits(right);
}

public readonly struct StrictCombatRespawnReport
{
    public StrictCombatRespawnReport(
        StrictCombatRespawnRequest request,
        Guid operationId,
        StrictCombatRespawnPlacement placement)
    {
        Request = request;
        OperationId = operationId;
        Placement = placement;
    }

    public StrictCombatRespawnRequest Request { get; }
    public Guid OperationId { get; }
    public StrictCombatRespawnPlacement Placement { get; }
    /// <summary>
    /// Relies on the placement enum declaring Placed through Uncertain as one contiguous
    /// range.
    /// </summary>
    public bool IsValid =>
        Request.IsValid &&
        OperationId != Guid.Empty &&
        Placement is >= StrictCombatRespawnPlacement.Placed and
            <= StrictCombatRespawnPlacement.Uncertain;
}

public readonly struct StrictCombatRespawnOutcome
{
    public StrictCombatRespawnOutcome(
        StrictCombatRespawnRequest request,
        Guid operationId,
        StrictCombatRespawnResult result,
        StrictCombatSnapshot state)
    {
        Request = request;
        OperationId = operationId;
        Result = result;
        State = state;
    }

    public StrictCombatRespawnRequest Request { get; }
    public Guid OperationId { get; }
    public StrictCombatRespawnResult Result { get; }
    public StrictCombatSnapshot State { get; }

    public bool IsValid
    {
        get
        {
            // Results outside Committed through Uncertain are rejected.
            if (!Request.IsValid || OperationId == Guid.Empty ||
                Result is < StrictCombatRespawnResult.Committed or
                > StrictCombatRespawnResult.Uncertain) return false;

            // Builds an Accepted Respawn receipt so the shared receipt validation also checks
            // State.
            var receipt = new StrictCombatReceipt(
                Request.Binding.Epoch,
                1UL,
                StrictCombatAction.Respawn,
                StrictCombatResult.Accepted,
                0UL,
                State);
            if (!StrictCombatProtocol.IsValidReceipt(in receipt)) return false;

            // A committed respawn must show a fresh life: for a request at generation 5, the state
            // must be Alive at generation 6, unequipped, with no reload in progress and positive
            // health.
            if (Result == StrictCombatRespawnResult.Committed)
                return State.LifeStage == StrictCombatLifeStage.Alive &&
                       State.LifeGeneration == Request.LifeGeneration + 1UL &&
                       !State.Equipped &&
                       State.ReloadRounds == 0 &&
                       State.ReloadRemainingMs == 0U &&
                       State.Health > 0F;

            // Every other accepted result must leave the player Dead at the requested generation.
            return State.LifeStage == StrictCombatLifeStage.Dead &&
                   State.LifeGeneration == Request.LifeGeneration;
        }
    }
}
