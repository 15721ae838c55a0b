/*
 * Reads a player's ongoing sled ride from the game's animator and first-person character into
 * immutable value snapshots, then advances steering using only those snapshots. TryCapture first
 * checks that the game build is recognized and that both objects are alive and share one
 * rigidbody, collider set and transform chain. Only then does it fill a PlayerSledState and
 * PlayerSledProfile, and it writes nothing back to the game. TryAdvanceSteering takes such a state
 * plus a horizontal input and returns the next state and a yaw angle. Valid, Alive, Same and
 * Finite act as guards, so non-finite or destroyed values end a call with false instead of passing
 * bad numbers on.
 */
using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Injection;
using Dortelio.Loader;
using Sons;
using Sons.Ai.Vail;
using Sons.Animation;
using Sons.Events;
using Sons.Gameplay;
using Sons.Input;
using Sons.Multiplayer;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Immutable value pairing a riding snapshot with a phase and a capsule progress value; equality,
/// hashing, printing and deconstruction are written out member by member, so any added property
/// must be added to each of them.
/// </summary>
public readonly struct PlayerSledMotorState : IEquatable<PlayerSledMotorState>
{
    public PlayerSledMotorState(PlayerSledState Riding, PlayerSledPhase Phase, float CapsuleProgress) { this.Riding = Riding; this.Phase = Phase; this.CapsuleProgress = CapsuleProgress; }
    public PlayerSledState Riding { get; init; }
    public PlayerSledPhase Phase { get; init; }
    public float CapsuleProgress { get; init; }
    /// <summary>
    /// Produces text like "PlayerSledMotorState { Riding = ..., Phase = ..., CapsuleProgress = ...
    /// }"; PrintMembers always returns true, so a space is always placed before the closing brace.
    /// </summary>
    public override string ToString() { var b = new System.Text.StringBuilder(); b.Append("PlayerSledMotorState"); b.Append(" { "); if (this.PrintMembers(b)) b.Append(' '); b.Append('}'); return b.ToString(); }
    private bool PrintMembers(System.Text.StringBuilder builder) { builder.Append("Riding = "); builder.Append(this.Riding.ToString()); builder.Append(", Phase = "); builder.Append(this.Phase.ToString()); builder.Append(", CapsuleProgress = "); builder.Append(this.CapsuleProgress.ToString()); return true; }
    public static bool operator !=(PlayerSledMotorState left, PlayerSledMotorState right) => !(left == right);
    public static bool operator ==(PlayerSledMotorState left, PlayerSledMotorState right) => left.Equals(right);
    /// <summary>
    /// Folds the three member hashes with the multiplier -1521134295; the products overflow and
    /// wrap, which works because C# arithmetic is unchecked by default.
    /// </summary>
    public override int GetHashCode() => (((global::System.Collections.Generic.EqualityComparer<PlayerSledState>.Default.GetHashCode(this.Riding) * -1521134295) + global::System.Collections.Generic.EqualityComparer<PlayerSledPhase>.Default.GetHashCode(this.Phase)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<float>.Default.GetHashCode(this.CapsuleProgress);
    /// <summary>
    /// A null, or a boxed value of any other type, compares unequal instead of throwing.
    /// </summary>
    public override bool Equals(object obj) => obj is PlayerSledMotorState && this.Equals((PlayerSledMotorState)obj);
    /// <summary>
    /// Floats are compared with float.Equals, so two NaN progress values count as equal, unlike the
    /// == operator on raw floats.
    /// </summary>
    public bool Equals(PlayerSledMotorState other) => global::System.Collections.Generic.EqualityComparer<PlayerSledState>.Default.Equals(this.Riding, other.Riding) && global::System.Collections.Generic.EqualityComparer<PlayerSledPhase>.Default.Equals(this.Phase, other.Phase) && global::System.Collections.Generic.EqualityComparer<float>.Default.Equals(this.CapsuleProgress, other.CapsuleProgress);
    /// <summary>
    /// Allows positional unpacking, for example var (riding, phase, progress) = motor.
    /// </summary>
    public void Deconstruct(out PlayerSledState Riding, out PlayerSledPhase Phase, out float CapsuleProgress) { Riding = this.Riding; Phase = this.Phase; CapsuleProgress = this.CapsuleProgress; }
}

/// <summary>
/// Steering, blend, stop and camera values copied from the animator at capture, then rebuilt by
/// TryAdvanceSteering each step; Valid checks only that its floats are finite, not that they fall
/// in any range.
/// </summary>
public readonly struct PlayerSledState : IEquatable<PlayerSledState>
{
    public PlayerSledState(float SteeringVelocity, float HorizontalSteering, float AnimationBlend, float IdleBlend, float StopTimeRemaining, Vector2 OriginalCameraRotationRange, bool ForceStop, bool StartedBelowTerrain) { this.SteeringVelocity = SteeringVelocity; this.HorizontalSteering = HorizontalSteering; this.AnimationBlend = AnimationBlend; this.IdleBlend = IdleBlend; this.StopTimeRemaining = StopTimeRemaining; this.OriginalCameraRotationRange = OriginalCameraRotationRange; this.ForceStop = ForceStop; this.StartedBelowTerrain = StartedBelowTerrain; }
    public float SteeringVelocity { get; init; }
    public float HorizontalSteering { get; init; }
    public float AnimationBlend { get; init; }
    public float IdleBlend { get; init; }
    /// <summary>
    /// Holds time relative to capture rather than an absolute clock. For example, a native stop
    /// timer of 105.0 read at Time.time 100.5 is stored as 4.5, and a timer that has already passed
    /// is stored as a negative value.
    /// </summary>
    public float StopTimeRemaining { get; init; }
    public Vector2 OriginalCameraRotationRange { get; init; }
    public bool ForceStop { get; init; }
    public bool StartedBelowTerrain { get; init; }
    public override string ToString() { var b = new System.Text.StringBuilder(); b.Append("PlayerSledState"); b.Append(" { "); if (this.PrintMembers(b)) b.Append(' '); b.Append('}'); return b.ToString(); }
    private bool PrintMembers(System.Text.StringBuilder builder) { builder.Append("SteeringVelocity = "); builder.Append(this.SteeringVelocity.ToString()); builder.Append(", HorizontalSteering = "); builder.Append(this.HorizontalSteering.ToString()); builder.Append(", AnimationBlend = "); builder.Append(this.AnimationBlend.ToString()); builder.Append(", IdleBlend = "); builder.Append(this.IdleBlend.ToString()); builder.Append(", StopTimeRemaining = "); builder.Append(this.StopTimeRemaining.ToString()); builder.Append(", OriginalCameraRotationRange = "); builder.Append(this.OriginalCameraRotationRange.ToString()); builder.Append(", ForceStop = "); builder.Append(this.ForceStop.ToString()); builder.Append(", StartedBelowTerrain = "); builder.Append(this.StartedBelowTerrain.ToString()); return true; }
    public static bool operator !=(PlayerSledState left, PlayerSledState right) => !(left == right);
    public static bool operator ==(PlayerSledState left, PlayerSledState right) => left.Equals(right);
    public override int GetHashCode() => ((((((global::System.Collections.Generic.EqualityComparer<float>.Default.GetHashCode(this.SteeringVelocity) * -1521134295 + global::System.Collections.Generic.EqualityComparer<float>.Default.GetHashCode(this.HorizontalSteering)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<float>.Default.GetHashCode(this.AnimationBlend)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<float>.Default.GetHashCode(this.IdleBlend)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<float>.Default.GetHashCode(this.StopTimeRemaining)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<Vector2>.Default.GetHashCode(this.OriginalCameraRotationRange)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(this.ForceStop)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(this.StartedBelowTerrain);
    public override bool Equals(object obj) => obj is PlayerSledState && this.Equals((PlayerSledState)obj);
    public bool Equals(PlayerSledState other) => global::System.Collections.Generic.EqualityComparer<float>.Default.Equals(this.SteeringVelocity, other.SteeringVelocity) && global::System.Collections.Generic.EqualityComparer<float>.Default.Equals(this.HorizontalSteering, other.HorizontalSteering) && global::System.Collections.Generic.EqualityComparer<float>.Default.Equals(this.AnimationBlend, other.AnimationBlend) && global::System.Collections.Generic.EqualityComparer<float>.Default.Equals(this.IdleBlend, other.IdleBlend) && global::System.Collections.Generic.EqualityComparer<float>.Default.Equals(this.StopTimeRemaining, other.StopTimeRemaining) && global::System.Collections.Generic.EqualityComparer<Vector2>.Default.Equals(this.OriginalCameraRotationRange, other.OriginalCameraRotationRange) && global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(this.ForceStop, other.ForceStop) && global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(this.StartedBelowTerrain, other.StartedBelowTerrain);
    public void Deconstruct(out float SteeringVelocity, out float HorizontalSteering, out float AnimationBlend, out float IdleBlend, out float StopTimeRemaining, out Vector2 OriginalCameraRotationRange, out bool ForceStop, out bool StartedBelowTerrain) { SteeringVelocity = this.SteeringVelocity; HorizontalSteering = this.HorizontalSteering; AnimationBlend = this.AnimationBlend; IdleBlend = this.IdleBlend; StopTimeRemaining = this.StopTimeRemaining; OriginalCameraRotationRange = this.OriginalCameraRotationRange; ForceStop = this.ForceStop; StartedBelowTerrain = this.StartedBelowTerrain; }
}

/// <summary>
/// Collider dimensions taken from the character at capture. Valid requires a positive height and
/// radius but does not inspect the layer mask.
/// </summary>
public readonly struct PlayerSledProfile : IEquatable<PlayerSledProfile>
{
    public PlayerSledProfile(float PrimaryHeight, float PrimaryCenterY, float PlayerColliderRadius, int GroundLayerMask) { this.PrimaryHeight = PrimaryHeight; this.PrimaryCenterY = PrimaryCenterY; this.PlayerColliderRadius = PlayerColliderRadius; this.GroundLayerMask = GroundLayerMask; }
    public float PrimaryHeight { get; init; }
    public float PrimaryCenterY { get; init; }
    public float PlayerColliderRadius { get; init; }
    public int GroundLayerMask { get; init; }
    public override string ToString() { var b = new System.Text.StringBuilder(); b.Append("PlayerSledProfile"); b.Append(" { "); if (this.PrintMembers(b)) b.Append(' '); b.Append('}'); return b.ToString(); }
    private bool PrintMembers(System.Text.StringBuilder builder) { builder.Append("PrimaryHeight = "); builder.Append(this.PrimaryHeight.ToString()); builder.Append(", PrimaryCenterY = "); builder.Append(this.PrimaryCenterY.ToString()); builder.Append(", PlayerColliderRadius = "); builder.Append(this.PlayerColliderRadius.ToString()); builder.Append(", GroundLayerMask = "); builder.Append(this.GroundLayerMask.ToString()); return true; }
    public static bool operator !=(PlayerSledProfile left, PlayerSledProfile right) => !(left == right);
    public static bool operator ==(PlayerSledProfile left, PlayerSledProfile right) => left.Equals(right);
    public override int GetHashCode() => (((((global::System.Collections.Generic.EqualityComparer<float>.Default.GetHashCode(this.PrimaryHeight) * -1521134295) + global::System.Collections.Generic.EqualityComparer<float>.Default.GetHashCode(this.PrimaryCenterY)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<float>.Default.GetHashCode(this.PlayerColliderRadius)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.GroundLayerMask);
    public override bool Equals(object obj) => obj is PlayerSledProfile && this.Equals((PlayerSledProfile)obj);
    public bool Equals(PlayerSledProfile other) => global::System.Collections.Generic.EqualityComparer<float>.Default.Equals(this.PrimaryHeight, other.PrimaryHeight) && global::System.Collections.Generic.EqualityComparer<float>.Default.Equals(this.PrimaryCenterY, other.PrimaryCenterY) && global::System.Collections.Generic.EqualityComparer<float>.Default.Equals(this.PlayerColliderRadius, other.PlayerColliderRadius) && global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(this.GroundLayerMask, other.GroundLayerMask);
    public void Deconstruct(out float PrimaryHeight, out float PrimaryCenterY, out float PlayerColliderRadius, out int GroundLayerMask) { PrimaryHeight = this.PrimaryHeight; PrimaryCenterY = this.PrimaryCenterY; PlayerColliderRadius = this.PlayerColliderRadius; GroundLayerMask = this.GroundLayerMask; }
}

/// <summary>
/// Per-frame surroundings and animator-state readings. Its Valid overload requires finite floats
/// and a non-negative squared speed, and ignores the two flags and the two hash integers.
/// </summary>
public readonly struct PlayerSledEnvironment : IEquatable<PlayerSledEnvironment>
{
    public PlayerSledEnvironment(bool InWater, bool InSnow, float HeightFromTerrain, float TerrainSurfaceHeight, float JumpingTimer, float SpeedSquaredFromDeltaPosition, int BaseStateTagHash, int BaseStateShortNameHash) { this.InWater = InWater; this.InSnow = InSnow; this.HeightFromTerrain = HeightFromTerrain; this.TerrainSurfaceHeight = TerrainSurfaceHeight; this.JumpingTimer = JumpingTimer; this.SpeedSquaredFromDeltaPosition = SpeedSquaredFromDeltaPosition; this.BaseStateTagHash = BaseStateTagHash; this.BaseStateShortNameHash = BaseStateShortNameHash; }
    public bool InWater { get; init; }
    public bool InSnow { get; init; }
    public float HeightFromTerrain { get; init; }
    public float TerrainSurfaceHeight { get; init; }
    public float JumpingTimer { get; init; }
    public float SpeedSquaredFromDeltaPosition { get; init; }
    public int BaseStateTagHash { get; init; }
    public int BaseStateShortNameHash { get; init; }
    public override string ToString() { var b = new System.Text.StringBuilder(); b.Append("PlayerSledEnvironment"); b.Append(" { "); if (this.PrintMembers(b)) b.Append(' '); b.Append('}'); return b.ToString(); }
    private bool PrintMembers(System.Text.StringBuilder builder) { builder.Append("InWater = "); builder.Append(this.InWater.ToString()); builder.Append(", InSnow = "); builder.Append(this.InSnow.ToString()); builder.Append(", HeightFromTerrain = "); builder.Append(this.HeightFromTerrain.ToString()); builder.Append(", TerrainSurfaceHeight = "); builder.Append(this.TerrainSurfaceHeight.ToString()); builder.Append(", JumpingTimer = "); builder.Append(this.JumpingTimer.ToString()); builder.Append(", SpeedSquaredFromDeltaPosition = "); builder.Append(this.SpeedSquaredFromDeltaPosition.ToString()); builder.Append(", BaseStateTagHash = "); builder.Append(this.BaseStateTagHash.ToString()); builder.Append(", BaseStateShortNameHash = "); builder.Append(this.BaseStateShortNameHash.ToString()); return true; }
    public static bool operator !=(PlayerSledEnvironment left, PlayerSledEnvironment right) => !(left == right);
    public static bool operator ==(PlayerSledEnvironment left, PlayerSledEnvironment right) => left.Equals(right);
    public override int GetHashCode() => ((((((global::System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(this.InWater) * -1521134295 + global::System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(this.InSnow)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<float>.Default.GetHashCode(this.HeightFromTerrain)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<float>.Default.GetHashCode(this.TerrainSurfaceHeight)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<float>.Default.GetHashCode(this.JumpingTimer)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<float>.Default.GetHashCode(this.SpeedSquaredFromDeltaPosition)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.BaseStateTagHash)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.BaseStateShortNameHash);
    public override bool Equals(object obj) => obj is PlayerSledEnvironment && this.Equals((PlayerSledEnvironment)obj);
    public bool Equals(PlayerSledEnvironment other) => global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(this.InWater, other.InWater) && global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(this.InSnow, other.InSnow) && global::System.Collections.Generic.EqualityComparer<float>.Default.Equals(this.HeightFromTerrain, other.HeightFromTerrain) && global::System.Collections.Generic.EqualityComparer<float>.Default.Equals(this.TerrainSurfaceHeight, other.TerrainSurfaceHeight) && global::System.Collections.Generic.EqualityComparer<float>.Default.Equals(this.JumpingTimer, other.JumpingTimer) && global::System.Collections.Generic.EqualityComparer<float>.Default.Equals(this.SpeedSquaredFromDeltaPosition, other.SpeedSquaredFromDeltaPosition) && global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(this.BaseStateTagHash, other.BaseStateTagHash) && global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(this.BaseStateShortNameHash, other.BaseStateShortNameHash);
    public void Deconstruct(out bool InWater, out bool InSnow, out float HeightFromTerrain, out float TerrainSurfaceHeight, out float JumpingTimer, out float SpeedSquaredFromDeltaPosition, out int BaseStateTagHash, out int BaseStateShortNameHash) { InWater = this.InWater; InSnow = this.InSnow; HeightFromTerrain = this.HeightFromTerrain; TerrainSurfaceHeight = this.TerrainSurfaceHeight; JumpingTimer = this.JumpingTimer; SpeedSquaredFromDeltaPosition = this.SpeedSquaredFromDeltaPosition; BaseStateTagHash = this.BaseStateTagHash; BaseStateShortNameHash = this.BaseStateShortNameHash; }
}

/// <summary>
/// Static helpers that read native sled state and compute steering and forces without holding any
/// state of their own.
/// </summary>
public static class PlayerSled
{
    public const float RidingRadius = .328f;
    internal const float CapsuleTransitionSeconds = .18f;

    /// <summary>Captures already-riding, settled values without stealing controls, cameras or physics.</summary>
    public static bool TryCapture(
        PlayerAnimatorControl animation, FirstPersonCharacter character,
        out PlayerSledState state, out PlayerSledProfile profile, out string detail)
    {
        // The outputs are reset and the generic refusal message is set first, so every early false
        // return leaves default outputs and that message.
        state = default; profile = default;
        detail = "An exact, already riding actor with settled native transitions is required.";
        // Stops before any native field is read when the running build is not one this code
        // recognizes.
        if (!GameBuild.IsRecognized) return false;
        try
        {
            // A single short-circuit chain. The animation and character are checked alive before
            // their fields are read, and the rigidbody must match before its transform is read.
            // The actor must be sledding in the shell-ride base state, not in the ride-to-idle
            // transition, and not on or attached to a log sled. Both components must share the
            // rigidbody, setup and root transform, and the animator's cached transform must be its
            // own and distinct from the root. Both colliders must be alive, identical and attached
            // to that rigidbody.
            if (!Alive(animation) || !Alive(character) || !animation._IsSledding_k__BackingField ||
                animation._playerBaseState.tagHash != AnimationHashes.shellRideHash ||
                animation._playerBaseState.shortNameHash == AnimationHashes.shellRideToIdleHash ||
                animation._isConnectedToLogSled || animation.fullyAttachedToSled ||
                !Same(animation.rb, character._rigidbody) || !Same(animation._playerScriptSetup, character.setup) ||
                !Same(animation.rootTr, character._rigidbody.transform) ||
                !Same(animation._transform, animation.transform) || Same(animation._transform, animation.rootTr) ||
                !Alive(animation.playerCollider) || !Alive(character._primaryCollider) ||
                !Same(animation.playerCollider, character._primaryCollider) ||
                !Same(animation.playerCollider.attachedRigidbody, character._rigidbody) ||
                !Same(character._primaryCollider.attachedRigidbody, character._rigidbody)) return false;

            // Arguments follow the constructor order: current sled velocity, horizontal velocity,
            // blend, smoothed blend, stop timer made relative to now, original camera range,
            // force-stop flag and below-terrain flag.
            var captured = new PlayerSledState(
                animation._currentSledVelocity, animation._sledHorizontalVelocity,
                animation._sleddingBlendVal, animation._smoothSleddingBlend,
                animation._sleddingStopTimer - Time.time, animation._originalCameraRotationRange,
                animation._forceStopSledding, animation._IsSleddingBelowTerrain_k__BackingField);
            // The crouch height and crouch collider center are stored as the primary height and
            // center, alongside the player collider radius and the raw layer mask bits.
            var profileCapture = new PlayerSledProfile(
                character.crouchHeight, character._crouchColliderCenter,
                animation.playerCollider.radius, animation._layerMask.value);
            // Validation runs on locals before the outputs are assigned, so a non-finite reading
            // leaves both outputs at default.
            if (!Valid(captured) || !Valid(profileCapture)) return false;
            state = captured; profile = profileCapture;
            detail = "Riding values captured; controls, cameras, coroutines and physics were not changed.";
            return true;
        }
        catch (Exception ex) { detail = "Sled capture failed (" + ex.GetType().Name + ")."; return false; }
    }

    /// <summary>Advances the sled steering once from the current horizontal input.</summary>
    public static bool TryAdvanceSteering(
        PlayerSledState state, float horizontal, float deltaTime,
        out PlayerSledState next, out float yawDegrees)
    {
        // The output starts as a copy of the input, so a false return from the argument checks
        // hands back the state unchanged with zero yaw.
        next = state; yawDegrees = 0f;
        // Horizontal input must be finite and within -1 to 1, and deltaTime must be finite and
        // strictly positive. Zero or negative steps are refused.
        if (!Valid(state) || !float.IsFinite(horizontal) || Math.Abs(horizontal) > 1f ||
            !float.IsFinite(deltaTime) || deltaTime <= 0f) return false;
        // SmoothDamp updates its velocity through a ref parameter, so it works on a local copy
        // that is written into the next state.
        float steeringVelocity = state.SteeringVelocity;
        // Eases toward horizontal times 75, with a 0.1 second smoothing time and no speed cap. For
        // example, full right input (1) from rest pulls steering toward 75.
        float steering = Mathf.SmoothDamp(
            state.HorizontalSteering, horizontal * 75f, ref steeringVelocity,
            .1f, float.PositiveInfinity, deltaTime);
        // Mathf.SmoothStep clamps t to 0 to 1 and applies the curve 3t²−2t³ before mixing. At
        // deltaTime 0.018, t is 0.002 and the weight is about 0.000012, so the blend lands almost
        // exactly on the new steering value.
        float blend = Mathf.SmoothStep(steering, state.AnimationBlend, deltaTime / 9f);
        // Steering at or below 0.0001 in magnitude clears the damping velocity and leaves yaw at
        // zero. Otherwise yaw is steering times deltaTime; for example, steering 30 over 0.02
        // seconds gives 0.6 degrees.
        if (Math.Abs(steering) <= .0001f) steeringVelocity = 0f;
        else yawDegrees = steering * deltaTime;
        // Only the damping velocity, steering and animation blend change. The idle blend, stop
        // time, camera range and both flags carry over untouched.
        next = new PlayerSledState(
            steeringVelocity, steering, blend, state.IdleBlend,
            state.StopTimeRemaining, state.OriginalCameraRotationRange,
            state.ForceStop, state.StartedBelowTerrain);
        // A final finiteness check catches values that overflowed during damping, so the caller
        // never receives a non-finite state or yaw together with true.
        return Valid(next) && float.IsFinite(yawDegrees);
    }

    /// <summary>
    /// Builds a force from the sled's heading error and the slope. The result is side × (1 −
    /// 20·slope + 15·(16·yaw + 1)) minus the adjusted forward vector × 90·yaw.
    /// </summary>
    internal static Vector3 DryForce(
        Vector3 velocity, Vector3 sledForward, Vector3 sledRight,
        Vector3 surfaceNormal, float slope)
    {
        // Unity returns a zero vector when normalizing a near-zero velocity, so a stationary sled
        // ends up with only the sled forward's vertical component here.
        var forward = velocity.normalized; forward.y = sledForward.y;
        // The angle is in radians between the adjusted travel direction and the sled forward. The
        // dot product is clamped because rounding can push it slightly past ±1, where Acos returns
        // NaN.
        float yaw = (float)Math.Acos(Mathf.Clamp(Vector3.Dot(forward.normalized, sledForward.normalized), -1f, 1f));
        // The cross product of the sled's right axis with the surface normal gives a direction
        // that lies along the surface.
        var side = Vector3.Cross(sledRight, surfaceNormal);
        // With yaw 0 and slope 0 the result is 16 × side and there is no backward term. With yaw
        // 0.1 the side factor becomes 1 + 15 × 2.6 = 40, and the forward vector (not renormalized
        // after its y was replaced) is subtracted nine times.
        return side + side * slope * -20f + side * ((yaw * 16f + 1f) * 15f) - forward * (yaw * 90f);
    }

    /// <summary>
    /// Checks only finiteness, including both camera-range components. The booleans and value
    /// ranges are not examined.
    /// </summary>
    internal static bool Valid(PlayerSledState s) =>
        float.IsFinite(s.SteeringVelocity) && float.IsFinite(s.HorizontalSteering) &&
        float.IsFinite(s.AnimationBlend) && float.IsFinite(s.IdleBlend) &&
        float.IsFinite(s.StopTimeRemaining) && float.IsFinite(s.OriginalCameraRotationRange.x) &&
        float.IsFinite(s.OriginalCameraRotationRange.y);
    /// <summary>
    /// The center height may be any finite value, including zero or negative, while height and
    /// radius must be strictly positive.
    /// </summary>
    internal static bool Valid(PlayerSledProfile p) =>
        float.IsFinite(p.PrimaryHeight) && p.PrimaryHeight > 0f && float.IsFinite(p.PrimaryCenterY) &&
        float.IsFinite(p.PlayerColliderRadius) && p.PlayerColliderRadius > 0f;
    internal static bool Valid(PlayerSledEnvironment e) =>
        float.IsFinite(e.HeightFromTerrain) && float.IsFinite(e.TerrainSurfaceHeight) &&
        float.IsFinite(e.JumpingTimer) && float.IsFinite(e.SpeedSquaredFromDeltaPosition) &&
        e.SpeedSquaredFromDeltaPosition >= 0f;
    /// <summary>
    /// The cheap managed checks run first: a non-null reference, an interop wrapper not collected,
    /// and a non-zero native pointer. Unity's overloaded inequality runs last and also catches
    /// objects destroyed on the native side.
    /// </summary>
    internal static bool Alive(UnityEngine.Object? value) => value is not null &&
        !value.WasCollected && value.Pointer != IntPtr.Zero && value != null;
    /// <summary>
    /// Compares native identity rather than managed references, so two separate wrappers around the
    /// same native object count as the same. Both must also be alive and report the same instance
    /// ID.
    /// </summary>
    internal static bool Same(UnityEngine.Object? a, UnityEngine.Object? b) =>
        Alive(a) && Alive(b) && a!.Pointer == b!.Pointer && a.GetInstanceID() == b.GetInstanceID();
    /// <summary>
    /// Component-wise finiteness tests for vectors and quaternions, rejecting NaN and either
    /// infinity in any component.
    /// </summary>
    internal static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
    internal static bool Finite(Quaternion q) => float.IsFinite(q.x) && float.IsFinite(q.y) && float.IsFinite(q.z) && float.IsFinite(q.w);
}
