using Dortelio.Sons;
using UnityEngine;

namespace Dortelio.Tests.Vehicles;

/// <summary>
/// A rider's sled steering advances one fixed step at a time from the horizontal input, through the
/// first commit's PlayerSled; the dry-ground push follows from the sled's yaw against its velocity.
/// </summary>
public sealed class PlayerSledTests
{
    private static readonly PlayerSledState Riding =
        new(0f, 0f, 0f, .4f, 2.5f, new Vector2(-30f, 40f), false, true);

    [Fact]
    public void FullRightInputTurnsTheSledAndKeepsTheRiderValues()
    {
        Assert.True(PlayerSled.TryAdvanceSteering(Riding, 1f, .02f, out var next, out var yaw));

        // Steering eases from 0 toward 75 and the yaw is that steering over the step.
        Assert.InRange(next.HorizontalSteering, 1f, 75f);
        Assert.True(next.SteeringVelocity > 0f);
        Assert.Equal(next.HorizontalSteering * .02f, yaw, 5);
        // The blend follows the new steering almost exactly at this step length.
        Assert.Equal(next.HorizontalSteering, next.AnimationBlend, 2);
        Assert.Equal((Riding.IdleBlend, Riding.StopTimeRemaining, Riding.OriginalCameraRotationRange, Riding.ForceStop, Riding.StartedBelowTerrain),
            (next.IdleBlend, next.StopTimeRemaining, next.OriginalCameraRotationRange, next.ForceStop, next.StartedBelowTerrain));

        // Repeated steps keep turning the same way, the input state is never changed in place.
        Assert.True(PlayerSled.TryAdvanceSteering(next, 1f, .02f, out var later, out var laterYaw));
        Assert.True(later.HorizontalSteering > next.HorizontalSteering && laterYaw > yaw);
        Assert.Equal(0f, Riding.HorizontalSteering);
    }

    [Theory]
    [InlineData(float.NaN, .02f)]
    [InlineData(1.01f, .02f)]
    [InlineData(-2f, .02f)]
    [InlineData(.5f, 0f)]
    [InlineData(.5f, -.02f)]
    [InlineData(.5f, float.PositiveInfinity)]
    public void RefusedInputLeavesTheStateUnchangedWithoutYaw(float horizontal, float deltaTime)
    {
        Assert.False(PlayerSled.TryAdvanceSteering(Riding, horizontal, deltaTime, out var next, out var yaw));
        Assert.Equal(Riding, next);
        Assert.Equal(0f, yaw);
    }

    [Fact]
    public void ANonFiniteRiderStateIsRefused()
    {
        var broken = Riding with { StopTimeRemaining = float.NaN };

        Assert.False(PlayerSled.TryAdvanceSteering(broken, 1f, .02f, out var next, out var yaw));
        Assert.Equal(0f, yaw);
        Assert.True(float.IsNaN(next.StopTimeRemaining));
    }

    [Fact]
    public void SteeringInsideTheDeadZoneStopsTheSmoothingWithoutYaw()
    {
        var nearlyStraight = Riding with { HorizontalSteering = .00005f, SteeringVelocity = .001f };

        Assert.True(PlayerSled.TryAdvanceSteering(nearlyStraight, 0f, .02f, out var next, out var yaw));

        Assert.Equal(0f, next.SteeringVelocity);
        Assert.Equal(0f, yaw);
        Assert.True(Math.Abs(next.HorizontalSteering) <= .0001f);
    }

    [Fact]
    public void DryGroundPushFadesAtTheBreakEvenSlopeAndTurnsOverAboveIt()
    {
        // Sled facing +z on flat ground, moving straight ahead: no yaw, so only the side push acts.
        Vector3 velocity = new(0f, 0f, 4f), forward = Vector3.forward, right = Vector3.right, up = Vector3.up;
        var side = Vector3.Cross(right, up);

        Assert.Equal(side * 16f, PlayerSled.DryForce(velocity, forward, right, up, 0f));
        Assert.True(PlayerSled.DryForce(velocity, forward, right, up, .8f).magnitude < 1e-4f);
        Assert.Equal(-1f, Vector3.Dot(PlayerSled.DryForce(velocity, forward, right, up, 1f).normalized, side.normalized), 4);

        // Sliding sideways adds drag against the velocity.
        var sideways = PlayerSled.DryForce(new Vector3(4f, 0f, 0f), forward, right, up, 0f);
        Assert.True(sideways.x < -100f);
    }
}
