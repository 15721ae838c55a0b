/*
 * Captures the local player's movement rig (controller tuning, capsule, rigidbody, physics
 * material, contact tracker, zipline offset and grabber trigger geometry) into a profile with
 * get-only properties, validates it, and round-trips it through a fixed 420-byte little-endian
 * encoding. CaptureProfile checks that the objects it reads belong to one rig, reads the values,
 * validates, then repeats the interaction capture and rechecks identities so a rig that changed
 * mid-capture is rejected. TryEncode and TryDecode must keep the same field order, and both run
 * ValidateProfile. Capture, decode and validation report their outcome through a detail string.
 */
using System;
using System.Buffers.Binary;
using Bolt;
using Endnight.Extensions;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Dortelio.Loader;
using RedLoader;
using Sons.Gameplay;
using Sons.Gameplay.Grabber;
using Sons.Gameplay.ZipLines;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Sons;
/// <summary>
/// Immutable native movement profile captured once from the existing local player.
/// </summary>
public sealed class PlayerCarrierProfile
{
    /// <summary>
    /// Exact byte size of an encoding: 8 header bytes, 8 network id, 12 ids and layer, 48 motion,
    /// 76 geometry, 48 body, 12 contacts, 20 material, 24 velocities, 4 capsule layer, 56
    /// observation floats, 4 observation flags, 4 zipline offset and 96 interaction bytes sum to
    /// 420; a field change means updating this, TryEncode and TryDecode together.
    /// </summary>
    public const int EncodedLength = 420;
    /// <summary>
    /// Leading four bytes of every encoding; TryDecode rejects a payload whose first word differs.
    /// </summary>
    const uint WireMagic = 1346584911u;
    /// <summary>
    /// Written after the magic; TryDecode accepts only this exact version, so a layout change needs
    /// a new value here.
    /// </summary>
    const ushort WireVersion = 3;

    /// <summary>
    /// Packed Bolt network id of the entity the profile came from; zero fails validation.
    /// </summary>
    public ulong SourceNetworkId { get; }
    public int PrefabId { get; }
    /// <summary>
    /// Type id read from the entity serializer's metadata; must be non-negative.
    /// </summary>
    public int StateTypeId { get; }
    /// <summary>
    /// Layer of the player root object; the capsule object's layer is kept separately below, and
    /// both must lie in 0 to 31.
    /// </summary>
    public int Layer { get; }
    public int CapsuleLayer { get; }
    public PlayerCarrierMotionProfile Motion { get; }
    public PlayerCarrierGeometryProfile Geometry { get; }
    public PlayerCarrierBodyProfile Body { get; }
    public PlayerCarrierMaterialProfile Material { get; }
    public PlayerCarrierContactProfile Contacts { get; }
    /// <summary>
    /// Its twelve boolean members travel in one 32-bit flag word; its floats are only
    /// range-checked.
    /// </summary>
    public PlayerCarrierObservations Observations { get; }
    public PlayerInteractionProfile Interaction { get; }
    public Vector3 Velocity { get; }
    public Vector3 AngularVelocity { get; }
    public bool Crouched { get; }
    public bool Grounded { get; }
    /// <summary>
    /// Connected height offset of the single zipline action under the player base; must be finite.
    /// </summary>
    public float ZiplineConnectedHeightOffset { get; }

    /// <summary>
    /// Private, so every instance comes from CaptureProfile or TryDecode, and both return it only
    /// after ValidateProfile passes.
    /// </summary>
    PlayerCarrierProfile(ulong sourceNetworkId, int prefabId, int stateTypeId, int layer,
        int capsuleLayer, PlayerCarrierMotionProfile motion, PlayerCarrierGeometryProfile geometry,
        PlayerCarrierBodyProfile body, PlayerCarrierMaterialProfile material,
        PlayerCarrierContactProfile contacts, Vector3 velocity, Vector3 angularVelocity,
        bool crouched, bool grounded, PlayerCarrierObservations observations,
        float ziplineConnectedHeightOffset, PlayerInteractionProfile interaction)
    {
        SourceNetworkId = sourceNetworkId; PrefabId = prefabId; StateTypeId = stateTypeId;
        Layer = layer; CapsuleLayer = capsuleLayer;
        Motion = motion; Geometry = geometry; Body = body; Material = material;
        Contacts = contacts; Velocity = velocity; AngularVelocity = angularVelocity;
        Crouched = crouched; Grounded = grounded; Observations = observations;
        ZiplineConnectedHeightOffset = ziplineConnectedHeightOffset;
        Interaction = interaction;
    }

    /// <summary>
    /// Returns true with a validated profile only when the source is the local player's attached,
    /// owned PlayerNetwork entity and every object read belongs to its rig. On any failure profile
    /// stays null and detail holds the last reason set, starting from the generic message below.
    /// </summary>
    public static bool CaptureProfile(
        BoltEntity source, out PlayerCarrierProfile profile, out string detail)
    {
        profile = null;
        detail = "An attached local PlayerNetwork rig on the player-role game thread is required.";
        if (!PlayerRoles.IsAvailable || !GameBuild.IsRecognized) return false;
        try
        {
            // The source must be live, attached, locally owned, of the PlayerNetwork prefab and
            // the same native entity and game object that LocalPlayer reports.
            if (!Alive(source) || !source.isAttached || !source.isOwner ||
                source.prefabId != BoltPrefabs.PlayerNetwork ||
                !Same(source, LocalPlayer.Entity) || !Same(source.gameObject, LocalPlayer.GameObject))
                return false;
            Transform root = source.transform;
            FirstPersonCharacter character = LocalPlayer.FpCharacter;
            Rigidbody body = LocalPlayer.Rigidbody;
            // Unit lossy scale on the root means the capsule sizes and local offsets read below
            // are already world-sized; a scaled or mirrored root is refused.
            if (!Alive(character) || !Alive(body) || !Same(body.gameObject, source.gameObject) ||
                !character.transform.IsChildOf(root) || !Same(character._rigidbody, body) || !Unit(root.lossyScale))
                return false;

            var capsule = character._primaryCollider;
            var collisionFlags = character.collFlags;
            // Capsule direction 1 is Unity's Y axis; the contact tracker must reference this same
            // capsule through both its fields and sit on the root transform, so the contact values
            // read later describe this capsule.
            if (!Alive(capsule) || !Alive(collisionFlags) || capsule.direction != 1 ||
                !Same(capsule.attachedRigidbody, body) ||
                !Same(collisionFlags._targetCollider, capsule) ||
                !Same(collisionFlags._capsuleCollider, capsule) ||
                !Same(collisionFlags.transform, root) ||
                !Unit(capsule.transform.lossyScale) ||
                !capsule.transform.IsChildOf(root))
            {
                detail = "The local capsule, root contact tracker and native body are not one qualified rig.";
                return false;
            }
            var entity = source._entity;
            // TryCast yields null when the serializer is not a NetworkState, and the
            // null-conditional chain turns that into a plain failure.
            var serializer = entity?.Serializer?.TryCast<NetworkState>();
            var animator = LocalPlayer.Animator;
            if (serializer?.Meta == null || !Alive(animator) || !animator.transform.IsChildOf(root))
                return false;
            // A missing shared material is allowed; it becomes the default material profile with
            // Present false.
            PhysicMaterial material = capsule.sharedMaterial;
            GameObject playerBase = LocalPlayer.PlayerBase;
            if (!Alive(playerBase) || !playerBase.transform.IsChildOf(root)) return false;
            // Inactive children count too, so a second, disabled zipline action still makes the
            // capture fail.
            var ziplineActions = playerBase.GetComponentsInChildren<PlayerZipLineAction>(true);
            if (ziplineActions.Length != 1 || !Alive(ziplineActions[0]) ||
                !float.IsFinite(ziplineActions[0]._connectedHeightOffset)) return false;
            PlayerZipLineAction ziplineAction = ziplineActions[0];
            // First interaction capture; its identity is kept to compare with a second capture
            // after validation.
            if (!TryCaptureInteraction(
                    root, out PlayerInteractionProfile interaction,
                    out InteractionSourceIdentity interactionIdentity, out detail))
                return false;
            // Capsule pose is stored relative to the root: position via InverseTransformPoint and
            // rotation as inverse root rotation times capsule rotation, which is identity when the
            // capsule shares the root's orientation.
            PlayerCarrierProfile candidate = new(
                source.networkId.PackedValue, source.prefabId.Value,
                serializer.Meta.TypeId.Value, source.gameObject.layer,
                capsule.gameObject.layer,
                new PlayerCarrierMotionProfile(
                    character.WalkSpeed, character.RunSpeed, character._crouchSpeed,
                    character.StrafeSpeed, character.backwardSpeedMult, character.gravity,
                    character.maxVelocityChange, character.maximumVelocity,
                    character._jumpHeight, character._jumpMultiplier,
                    Time.fixedDeltaTime, character.defaultMass),
                new PlayerCarrierGeometryProfile(
                    capsule.radius, capsule.height, capsule.center,
                    character._defaultPrimaryColliderHeight,
                    character._defaultPrimaryColliderCenter,
                    character.crouchHeight, character._crouchColliderCenter,
                    root.InverseTransformPoint(capsule.transform.position),
                    Quaternion.Inverse(root.rotation) * capsule.transform.rotation,
                    capsule.contactOffset, capsule.enabled, capsule.isTrigger),
                new PlayerCarrierBodyProfile(
                    body.mass, body.drag, body.angularDrag,
                    body.maxDepenetrationVelocity, body.maxLinearVelocity,
                    body.maxAngularVelocity, body.sleepThreshold,
                    body.constraints, body.collisionDetectionMode,
                    body.interpolation, body.solverIterations,
                    body.solverVelocityIterations, body.useGravity, body.isKinematic,
                    body.detectCollisions),
                material == null
                    ? default
                    : new PlayerCarrierMaterialProfile(
                        true, material.staticFriction, material.dynamicFriction,
                        material.bounciness, material.frictionCombine,
                        material.bounceCombine),
                new PlayerCarrierContactProfile(
                    collisionFlags._heightOffset,
                    collisionFlags._groundAngleMaxConstruction,
                    collisionFlags._smoothedLayerMask.value),
                body.velocity, body.angularVelocity, character.IsCrouchActive,
                character._isGrounded,
                new PlayerCarrierObservations(
                    character._speed, character._clampInputVal,
                    character._overrideClampInput, character.groundStableForce,
                    character._extremeAngleGroundedLimitStart,
                    character._extremeAngleGroundedLimitMax,
                    character._terrainExtremeAngleGroundedLimitStart,
                    character._terrainExtremeAngleGroundedLimitMax,
                    animator.GetFloat("overallSpeed"),
                    character._walkToRunThreshold, character._runStaminaCostPerSec,
                    character._timeToRecoverFromRun,
                    character._recoveringFromRun,
                    character._staminaMinNeededToRun,
                    character._canJump, character._allowJump, character._canRun,
                    character.Locked, character._movementLocked,
                    character.jumpInputBlock, character.onSlipperySlope,
                    character._disableGravity, character._forceStopRun,
                    character.doingClampInput, character._isJumping,
                    character._terrainColliderContact),
                ziplineAction._connectedHeightOffset,
                interaction);
            // Validation runs before the second interaction read so an invalid candidate never
            // reaches the identity comparison; on success detail is overwritten by the next step.
            if (!ValidateProfile(candidate, out detail)) return false;
            // Capturing again and comparing both the twelve native pointers and the geometry
            // values catches a grabber, camera or head rig that was swapped or moved between the
            // two reads.
            if (!TryCaptureInteraction(
                    root, out PlayerInteractionProfile repeatedInteraction,
                    out InteractionSourceIdentity repeatedIdentity, out detail))
                return false;
            if (interactionIdentity != repeatedIdentity || interaction != repeatedInteraction)
            {
                detail = "The native interaction geometry or camera/head-follow linkage changed during capture.";
                return false;
            }
            // Final recheck that the same native entity, character, body, serializer, type id,
            // player base and zipline offset are still current; because && short-circuits, profile
            // and the success detail are assigned only when every earlier term holds, otherwise
            // detail stays on the rig-changed message.
            detail = "The source rig changed during native movement profile capture.";
            return Same(source, LocalPlayer.Entity) && Same(character, LocalPlayer.FpCharacter) &&
                   Same(body, LocalPlayer.Rigidbody) && source.isAttached &&
                   source.networkId.PackedValue == candidate.SourceNetworkId &&
                   source.prefabId.Value == candidate.PrefabId &&
                   source._entity?.Pointer == entity.Pointer &&
                   entity.Serializer?.Pointer == serializer.Pointer &&
                   serializer.Meta.TypeId.Value == candidate.StateTypeId &&
                   Alive(ziplineAction) && Same(playerBase, LocalPlayer.PlayerBase) &&
                   ziplineAction._connectedHeightOffset ==
                       candidate.ZiplineConnectedHeightOffset &&
                   (profile = candidate) != null &&
                   (detail = "Native source motion, capsule, material, body, contacts and compound interaction geometry captured without mutation.") != null;
        }
        catch (System.Exception exception)
        {
            // Any exception from native access becomes a false result naming only the exception
            // type; profile is still null here.
            detail = "Native movement profile capture failed (" +
                     exception.GetType().Name + ").";
            return false;
        }
    }

    /// <summary>
    /// Checks a profile's representation: identity and layers, motion tuning, capsule shape,
    /// rigidbody settings, contact values, material, observations and interaction geometry. Any
    /// failing rule returns false with one generic detail; no live game object is inspected.
    /// </summary>
    public static bool ValidateProfile(PlayerCarrierProfile profile, out string detail)
    {
        detail = "The movement profile has an invalid identity, numeric value, geometry or enum.";
        // A null profile, network id 0, negative prefab or state type id, a layer outside 0 to 31
        // or a non-finite zipline offset fail first.
        if (profile == null || profile.SourceNetworkId == 0 || profile.PrefabId < 0 ||
            profile.StateTypeId < 0 || profile.Layer is < 0 or > 31 ||
            profile.CapsuleLayer is < 0 or > 31 ||
            !float.IsFinite(profile.ZiplineConnectedHeightOffset)) return false;
        // Capsule rules in the condition below: radius and heights positive and each height at
        // least twice the radius, so radius 0.4 needs heights of 0.8 or more; crouching height may
        // not exceed standing height; local rotation must be a unit quaternion.
        var motion = profile.Motion; var geometry = profile.Geometry;
        var body = profile.Body; var contacts = profile.Contacts;
        // Material rule below: an absent material must equal default in every field, so its
        // numeric fields must be zero and its combine modes the zero value; friction and
        // bounciness are non-negative, with bounciness at most 1.
        var material = profile.Material; var observations = profile.Observations;
        // Motion, body and observation rules: FixedDeltaTime in (0, 0.1]; constraints may only use
        // bits within 0x7E, Unity's six freeze flags; solver iterations 1 to 255; ground angle and
        // the four extreme-angle limits in 0 to 180 with each start no larger than its maximum;
        // velocities finite. The smoothed layer mask and boolean observations are not
        // range-checked.
        if (!Positive(motion.WalkSpeed) || !Positive(motion.RunSpeed) ||
            !Positive(motion.CrouchSpeed) || !Positive(motion.StrafeSpeed) ||
            !Nonnegative(motion.BackwardSpeedMultiplier) || !Positive(motion.Gravity) ||
            !Positive(motion.MaximumVelocityChange) || !Positive(motion.MaximumVelocity) ||
            !Nonnegative(motion.JumpHeight) || !Nonnegative(motion.JumpMultiplier) ||
            !Positive(motion.FixedDeltaTime) || motion.FixedDeltaTime > .1f ||
            !Positive(motion.DefaultMass) ||
            !Positive(geometry.Radius) || !Positive(geometry.Height) ||
            geometry.Height < geometry.Radius * 2f ||
            !Positive(geometry.StandingHeight) ||
            geometry.StandingHeight < geometry.Radius * 2f ||
            !Positive(geometry.CrouchingHeight) ||
            geometry.CrouchingHeight < geometry.Radius * 2f ||
            geometry.CrouchingHeight > geometry.StandingHeight ||
            !Finite(geometry.Center) || !Finite(geometry.StandingCenter) ||
            !float.IsFinite(geometry.CrouchingCenterY) ||
            !Finite(geometry.LocalPosition) || !Rotation(geometry.LocalRotation) ||
            !Positive(geometry.ContactOffset) ||
            !Positive(body.Mass) || !Nonnegative(body.Drag) || !Nonnegative(body.AngularDrag) ||
            !Positive(body.MaximumDepenetrationVelocity) || !Positive(body.MaximumLinearVelocity) ||
            !Nonnegative(body.MaximumAngularVelocity) || !Nonnegative(body.SleepThreshold) ||
            ((int)body.Constraints & ~0x7E) != 0 ||
            !Enum.IsDefined<CollisionDetectionMode>(body.CollisionDetection) ||
            !Enum.IsDefined<RigidbodyInterpolation>(body.Interpolation) ||
            body.SolverIterations is < 1 or > 255 || body.SolverVelocityIterations is < 1 or > 255 ||
            !float.IsFinite(contacts.HeightOffset) ||
            !Nonnegative(contacts.GroundAngleMaximumConstruction) ||
            contacts.GroundAngleMaximumConstruction > 180f ||
            !Finite(profile.Velocity) || !Finite(profile.AngularVelocity) ||
            !Nonnegative(material.StaticFriction) || !Nonnegative(material.DynamicFriction) ||
            !Nonnegative(material.Bounciness) || material.Bounciness > 1f ||
            !Enum.IsDefined<PhysicMaterialCombine>(material.FrictionCombine) ||
            !Enum.IsDefined<PhysicMaterialCombine>(material.BounceCombine) ||
            (!material.Present && material != default) ||
            !Nonnegative(observations.CurrentSpeed) ||
            !float.IsFinite(observations.ClampInput) ||
            !float.IsFinite(observations.OverrideClampInput) ||
            !Nonnegative(observations.GroundStableForce) ||
            !Angle(observations.ExtremeAngleStart) ||
            !Angle(observations.ExtremeAngleMaximum) ||
            observations.ExtremeAngleStart > observations.ExtremeAngleMaximum ||
            !Angle(observations.TerrainExtremeAngleStart) ||
            !Angle(observations.TerrainExtremeAngleMaximum) ||
            observations.TerrainExtremeAngleStart >
                observations.TerrainExtremeAngleMaximum ||
            !float.IsFinite(observations.OverallSpeed) ||
            !Nonnegative(observations.WalkToRunThreshold) ||
            !Nonnegative(observations.RunCostPerSecond) ||
            !Nonnegative(observations.TimeToRecoverFromRun) ||
            !float.IsFinite(observations.RecoveryRemaining) ||
            !Nonnegative(observations.StaminaMinimumToRun) ||
            !ValidInteraction(profile.Interaction)) return false;
        detail = "Movement profile representation is valid; source approval and native motor qualification are separate.";
        return true;
    }

    /// <summary>
    /// Live means a non-null wrapper whose native object was not collected and that Unity's
    /// implicit bool still reports as not destroyed.
    /// </summary>
    static bool Alive(UnityEngine.Object value) =>
        value != null && !value.WasCollected && value;

    /// <summary>
    /// Compares native pointers rather than managed wrapper references, so two wrappers of one
    /// native object count as the same; a dead side always gives false.
    /// </summary>
    static bool Same(UnityEngine.Object left, UnityEngine.Object right) =>
        Alive(left) && Alive(right) && left.Pointer == right.Pointer;

    /// <summary>
    /// NaN and infinities fail all three helpers; Angle accepts 0 to 180 inclusive.
    /// </summary>
    static bool Positive(float value) => float.IsFinite(value) && value > 0;
    static bool Nonnegative(float value) => float.IsFinite(value) && value >= 0;
    static bool Angle(float value) => Nonnegative(value) && value <= 180;

    static bool Finite(Vector3 value) =>
        float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);

    /// <summary>
    /// Each axis must be within 0.0001 of 1; a scale of (1, 1, -1) or (1.001, 1, 1) fails.
    /// </summary>
    static bool Unit(Vector3 value) =>
        Math.Abs(value.x - 1) < .0001f && Math.Abs(value.y - 1) < .0001f &&
        Math.Abs(value.z - 1) < .0001f;

    /// <summary>
    /// Finite quaternion whose squared length is within 0.0001 of 1: (0, 0, 0, 1) passes, while (0,
    /// 0, 0, 1.001) gives 1.002001 and fails.
    /// </summary>
    static bool Rotation(Quaternion value) =>
        float.IsFinite(value.x) && float.IsFinite(value.y) &&
        float.IsFinite(value.z) && float.IsFinite(value.w) &&
        Math.Abs(value.x * value.x + value.y * value.y + value.z * value.z +
            value.w * value.w - 1f) < .0001f;

    /// <summary>
    /// Writes the fixed 420-byte layout into the start of destination and reports 420 in written.
    /// Fails without writing when destination is shorter or the profile does not validate; bytes
    /// past 420 are left untouched.
    /// </summary>
    public bool TryEncode(Span<byte> destination, out int written)
    {
        written = 0;
        if (destination.Length < EncodedLength ||
            !ValidateProfile(this, out _)) return false;
        // The writer only sees the first EncodedLength bytes, so a layout longer than 420 would
        // throw on Slice rather than write past it.
        ProfileWriter writer = new(destination[..EncodedLength]);
        writer.U32(WireMagic); writer.U16(WireVersion);
        // Header flag bits: 1 crouched, 2 grounded, 4 gravity, 8 material present, 16 kinematic,
        // 32 detect collisions, 64 capsule enabled, 128 trigger; the high byte stays zero and
        // TryDecode requires that.
        ushort flags = (ushort)((Crouched ? 1 : 0) | (Grounded ? 2 : 0) |
            (Body.UseGravity ? 4 : 0) | (Material.Present ? 8 : 0) |
            (Body.IsKinematic ? 16 : 0) | (Body.DetectCollisions ? 32 : 0) |
            (Geometry.Enabled ? 64 : 0) | (Geometry.IsTrigger ? 128 : 0));
        // Wire order differs from the constructor's parameter order (the capsule layer is written
        // much later), so TryDecode's reads mirror these writes, not the constructor.
        writer.U16(flags); writer.U64(SourceNetworkId); writer.I32(PrefabId);
        writer.I32(StateTypeId); writer.I32(Layer);
        writer.F32(Motion.WalkSpeed); writer.F32(Motion.RunSpeed);
        writer.F32(Motion.CrouchSpeed); writer.F32(Motion.StrafeSpeed);
        writer.F32(Motion.BackwardSpeedMultiplier); writer.F32(Motion.Gravity);
        writer.F32(Motion.MaximumVelocityChange); writer.F32(Motion.MaximumVelocity);
        writer.F32(Motion.JumpHeight); writer.F32(Motion.JumpMultiplier);
        writer.F32(Motion.FixedDeltaTime); writer.F32(Motion.DefaultMass);
        writer.F32(Geometry.Radius); writer.F32(Geometry.Height); writer.V3(Geometry.Center);
        writer.F32(Geometry.StandingHeight); writer.V3(Geometry.StandingCenter);
        writer.F32(Geometry.CrouchingHeight); writer.F32(Geometry.CrouchingCenterY);
        writer.V3(Geometry.LocalPosition); writer.Q4(Geometry.LocalRotation);
        writer.F32(Geometry.ContactOffset);
        writer.F32(Body.Mass); writer.F32(Body.Drag); writer.F32(Body.AngularDrag);
        writer.F32(Body.MaximumDepenetrationVelocity); writer.F32(Body.MaximumLinearVelocity);
        writer.F32(Body.MaximumAngularVelocity); writer.F32(Body.SleepThreshold);
        // Enums are written as their underlying int values and checked again on decode by
        // ValidateProfile.
        writer.I32((int)Body.Constraints); writer.I32((int)Body.CollisionDetection);
        writer.I32((int)Body.Interpolation); writer.I32(Body.SolverIterations);
        writer.I32(Body.SolverVelocityIterations);
        writer.F32(Contacts.HeightOffset); writer.F32(Contacts.GroundAngleMaximumConstruction);
        writer.I32(Contacts.SmoothedLayerMask);
        // Material fields are written even when no material is present; they are then the default
        // zeros.
        writer.F32(Material.StaticFriction); writer.F32(Material.DynamicFriction);
        writer.F32(Material.Bounciness); writer.I32((int)Material.FrictionCombine);
        writer.I32((int)Material.BounceCombine); writer.V3(Velocity);
        writer.V3(AngularVelocity); writer.I32(CapsuleLayer);
        var observations = Observations;
        writer.F32(observations.CurrentSpeed); writer.F32(observations.ClampInput);
        writer.F32(observations.OverrideClampInput); writer.F32(observations.GroundStableForce);
        writer.F32(observations.ExtremeAngleStart); writer.F32(observations.ExtremeAngleMaximum);
        writer.F32(observations.TerrainExtremeAngleStart);
        writer.F32(observations.TerrainExtremeAngleMaximum);
        writer.F32(observations.OverallSpeed); writer.F32(observations.WalkToRunThreshold);
        writer.F32(observations.RunCostPerSecond); writer.F32(observations.TimeToRecoverFromRun);
        writer.F32(observations.RecoveryRemaining); writer.F32(observations.StaminaMinimumToRun);
        // Twelve observation flags packed into bit values 1 through 2048; the upper 20 bits stay
        // zero.
        writer.U32((uint)(
            (observations.CanJump ? 1 : 0) | (observations.AllowJump ? 2 : 0) |
            (observations.CanRun ? 4 : 0) | (observations.Locked ? 8 : 0) |
            (observations.MovementLocked ? 16 : 0) |
            (observations.JumpInputBlocked ? 32 : 0) |
            (observations.OnSlipperySlope ? 64 : 0) |
            (observations.DisableGravity ? 128 : 0) |
            (observations.ForceStopRun ? 256 : 0) |
            (observations.DoingClampInput ? 512 : 0) |
            (observations.IsJumping ? 1024 : 0) |
            (observations.TerrainColliderContact ? 2048 : 0)));
        writer.F32(ZiplineConnectedHeightOffset);
        // Interaction block: target layer, then each box as center, half extents and rotation (40
        // bytes each), then the distance pivot, 96 bytes in all.
        writer.I32(Interaction.TargetLayer);
        writer.V3(Interaction.FirstBox.Center); writer.V3(Interaction.FirstBox.HalfExtents);
        writer.Q4(Interaction.FirstBox.Rotation);
        writer.V3(Interaction.SecondBox.Center); writer.V3(Interaction.SecondBox.HalfExtents);
        writer.Q4(Interaction.SecondBox.Rotation);
        writer.V3(Interaction.DistancePivot);
        // The final offset is compared to EncodedLength, so a miscount between these writes and
        // the constant reports failure.
        written = writer.Offset;
        return written == EncodedLength;
    }

    /// <summary>
    /// Accepts only an exact 420-byte payload with the expected magic, version and no unknown flag
    /// bits, rebuilds the profile field by field and returns it only if ValidateProfile passes;
    /// detail keeps the generic message for layout errors and carries the validation message
    /// otherwise.
    /// </summary>
    public static bool TryDecode(
        ReadOnlySpan<byte> payload, out PlayerCarrierProfile profile, out string detail)
    {
        profile = null;
        detail = "Unknown or non-exact native movement profile encoding.";
        // Checking the exact length first keeps every read below in range, since the reads consume
        // exactly 420 bytes.
        if (payload.Length != EncodedLength) return false;
        ProfileReader reader = new(payload);
        if (reader.U32() != WireMagic || reader.U16() != WireVersion) return false;
        ushort flags = reader.U16();
        if ((flags & 0xFF00) != 0) return false;
        ulong source = reader.U64(); int prefab = reader.I32();
        int stateType = reader.I32(); int layer = reader.I32();
        // C# evaluates arguments left to right, so these consecutive reads fill the constructor
        // parameters in wire order.
        PlayerCarrierMotionProfile motion = new(
            reader.F32(), reader.F32(), reader.F32(), reader.F32(), reader.F32(),
            reader.F32(), reader.F32(), reader.F32(), reader.F32(), reader.F32(),
            reader.F32(), reader.F32());
        // Enabled and trigger come from header bits 64 and 128, not from the byte stream.
        PlayerCarrierGeometryProfile geometry = new(
            reader.F32(), reader.F32(), reader.V3(), reader.F32(), reader.V3(),
            reader.F32(), reader.F32(), reader.V3(), reader.Q4(), reader.F32(),
            (flags & 64) != 0, (flags & 128) != 0);
        // Enum casts accept any int; undefined values and stray constraint bits are rejected later
        // by ValidateProfile.
        PlayerCarrierBodyProfile body = new(
            reader.F32(), reader.F32(), reader.F32(), reader.F32(), reader.F32(),
            reader.F32(), reader.F32(), (RigidbodyConstraints)reader.I32(),
            (CollisionDetectionMode)reader.I32(), (RigidbodyInterpolation)reader.I32(),
            reader.I32(), reader.I32(), (flags & 4) != 0, (flags & 16) != 0, (flags & 32) != 0);
        PlayerCarrierContactProfile contacts = new(
            reader.F32(), reader.F32(), reader.I32());
        // Presence comes from header bit 8; the five material fields are read regardless.
        PlayerCarrierMaterialProfile material = new(
            (flags & 8) != 0, reader.F32(), reader.F32(), reader.F32(),
            (PhysicMaterialCombine)reader.I32(), (PhysicMaterialCombine)reader.I32());
        Vector3 velocity = reader.V3();
        Vector3 angular = reader.V3();
        // Capsule layer sits after the two velocity vectors, matching where TryEncode writes it.
        int capsuleLayer = reader.I32();
        float currentSpeed = reader.F32();
        float clampInput = reader.F32();
        float overrideClampInput = reader.F32();
        float groundStableForce = reader.F32();
        float extremeAngleStart = reader.F32();
        float extremeAngleMaximum = reader.F32();
        float terrainExtremeAngleStart = reader.F32();
        float terrainExtremeAngleMaximum = reader.F32();
        float overallSpeed = reader.F32();
        float walkToRunThreshold = reader.F32();
        float runCostPerSecond = reader.F32();
        float timeToRecoverFromRun = reader.F32();
        float recoveryRemaining = reader.F32();
        float staminaMinimumToRun = reader.F32();
        uint runtimeFlags = reader.U32();
        // Only the low twelve bits may be set; any higher bit marks an unknown encoding.
        if ((runtimeFlags & ~0xFFFu) != 0) return false;
        PlayerCarrierObservations observations = new(
            currentSpeed, clampInput, overrideClampInput, groundStableForce,
            extremeAngleStart, extremeAngleMaximum,
            terrainExtremeAngleStart, terrainExtremeAngleMaximum,
            overallSpeed, walkToRunThreshold, runCostPerSecond, timeToRecoverFromRun,
            recoveryRemaining, staminaMinimumToRun,
            (runtimeFlags & 1) != 0, (runtimeFlags & 2) != 0, (runtimeFlags & 4) != 0,
            (runtimeFlags & 8) != 0, (runtimeFlags & 16) != 0, (runtimeFlags & 32) != 0,
            (runtimeFlags & 64) != 0, (runtimeFlags & 128) != 0, (runtimeFlags & 256) != 0,
            (runtimeFlags & 512) != 0, (runtimeFlags & 1024) != 0, (runtimeFlags & 2048) != 0);
        float ziplineConnectedHeightOffset = reader.F32();
        PlayerInteractionProfile interaction = new(
            reader.I32(),
            new PlayerInteractionBox(reader.V3(), reader.V3(), reader.Q4()),
            new PlayerInteractionBox(reader.V3(), reader.V3(), reader.Q4()),
            reader.V3());
        // Crouched and grounded are header bits 1 and 2.
        PlayerCarrierProfile candidate = new(
            source, prefab, stateType, layer, capsuleLayer, motion, geometry, body,
            material, contacts, velocity, angular, (flags & 1) != 0, (flags & 2) != 0,
            observations, ziplineConnectedHeightOffset, interaction);
        // The offset check confirms all 420 bytes were consumed; it fails only if the reads and
        // EncodedLength disagree.
        if (reader.Offset != EncodedLength || !ValidateProfile(candidate, out detail)) return false;
        profile = candidate;
        return true;
    }

    /// <summary>
    /// Verifies that the grabber hangs from the local camera, which hangs from the head-follow
    /// object under the root, with the follow's head joint under the head, then takes the grabber's
    /// two trigger boxes and distance pivot as geometry relative to the camera transform. Also
    /// returns the native pointers of every object involved so a caller can detect a swap between
    /// two captures.
    /// </summary>
    static bool TryCaptureInteraction(
        Transform root, out PlayerInteractionProfile interaction,
        out InteractionSourceIdentity identity, out string detail)
    {
        interaction = default;
        identity = default;
        detail = "The native grabber must belong to the exact local camera and animated head-follow rig.";
        Grabber grabber = LocalPlayer.Grabber;
        Camera camera = LocalPlayer.MainCam;
        Transform cameraTransform = LocalPlayer.MainCamTr;
        camFollowHead follow = LocalPlayer.CamFollowHead;
        Transform head = LocalPlayer.HeadTr;
        // Required chain: the grabber's parent is the camera transform, whose parent is the follow
        // transform; head and follow must both sit under the root, which must be LocalPlayer's
        // transform.
        if (!Alive(root) || !Same(root, LocalPlayer.Transform) ||
            !Alive(grabber) || !Alive(camera) || !Alive(cameraTransform) ||
            !Alive(follow) || !Alive(head) || !head.IsChildOf(root) ||
            !Same(camera.transform, cameraTransform) ||
            !follow.transform.IsChildOf(root) || !Same(cameraTransform.parent, follow.transform) ||
            !Same(grabber.transform.parent, cameraTransform)) return false;
        Transform headJoint = follow.headJnt;
        if (!Alive(headJoint) || !Same(headJoint.parent, head)) return false;

        detail = "Exactly one native grabber provider and two enabled trigger boxes on its own kinematic body are required.";
        // Providers are searched under the whole root, inactive ones included; exactly one must
        // exist, on the grabber's own game object, with it and the grabber enabled and active.
        var providers = root.GetComponentsInChildren<GrabberSimplePhysicsTriggers>(true);
        if (providers.Length != 1 || !Alive(providers[0])) return false;
        GrabberSimplePhysicsTriggers provider = providers[0];
        if (!Same(provider.gameObject, grabber.gameObject) ||
            !provider.enabled || !grabber.enabled || !grabber.gameObject.activeInHierarchy)
            return false;
        // Colliders are counted across the grabber's subtree including inactive children, but the
        // Rigidbody only on the grabber object itself; exactly two colliders and one body pass.
        var colliders = grabber.GetComponentsInChildren<Collider>(true);
        var grabberBodies = grabber.GetComponents<Rigidbody>();
        if (colliders.Length != 2 || grabberBodies.Length != 1 || !Alive(grabberBodies[0]))
            return false;
        Rigidbody grabberBody = grabberBodies[0];
        // TryCast returns null for a non-box collider, which Alive then rejects.
        BoxCollider first = colliders[0]?.TryCast<BoxCollider>();
        BoxCollider second = colliders[1]?.TryCast<BoxCollider>();
        if (!Alive(first) || !Alive(second) || Same(first, second) ||
            !Same(first.gameObject, grabber.gameObject) ||
            !Same(second.gameObject, grabber.gameObject) ||
            !Same(grabberBody.gameObject, grabber.gameObject) ||
            !grabberBody.isKinematic || !grabberBody.detectCollisions ||
            !Same(first.attachedRigidbody, grabberBody) ||
            !Same(second.attachedRigidbody, grabberBody) ||
            !first.enabled || !second.enabled || !first.isTrigger || !second.isTrigger) return false;
        // The provider's cached collider must be one of the two boxes.
        Collider cached = provider._collider;
        if (!Same(cached, first) && !Same(cached, second)) return false;

        detail = "The native distance pivot must be a direct grabber child and its target layer must match PickUp.";
        Transform pivot = provider._distanceCheckTransform;
        int targetLayer = provider._pickupLayer;
        // NameToLayer returns -1 when no PickUp layer exists, so no target layer can match then.
        if (!Alive(pivot) || !Same(pivot.parent, grabber.transform) ||
            targetLayer is < 0 or > 31 ||
            targetLayer != LayerMask.NameToLayer("PickUp")) return false;

        detail = "Native interaction geometry requires finite poses and positive uniform scale without mirrored or sheared ancestors.";
        Transform grabberTransform = grabber.transform;
        Vector3 localPosition = grabberTransform.localPosition;
        Quaternion localRotation = grabberTransform.localRotation;
        Vector3 pivotLocal = pivot.localPosition;
        // World scale covers the camera and all its ancestors; the grabber's own local scale must
        // also be uniform and positive, which excludes mirroring and non-uniform scaling.
        if (!TryInteractionWorldScale(cameraTransform, out float worldScale) ||
            !UniformPositiveScale(grabberTransform.localScale, out float localScale) ||
            !Finite(localPosition) || !Rotation(localRotation) || !Finite(pivotLocal))
            return false;
        // Combined scale for box sizes and offsets inside the grabber; a camera chain scale of 1
        // and a grabber scale of 2 give 2.
        float scale = worldScale * localScale;
        if (!Positive(scale)) return false;
        // The grabber offset lives in camera space, so it is scaled by the camera's world scale
        // only; the camera's own rotation is not applied, leaving all geometry relative to the
        // camera.
        Vector3 anchor = localPosition * worldScale;
        // With anchor (0, 0, 0.5), identity rotation, scale 2, box center (0, 0, 1) and size (1,
        // 0.5, 2), the result is center (0, 0, 2.5) and half extents (1, 0.5, 2).
        PlayerInteractionBox firstBox = new(
            anchor + localRotation * (first.center * scale),
            first.size * (.5f * scale),
            localRotation);
        // The second box uses the same rotation, which ValidInteraction requires.
        PlayerInteractionBox secondBox = new(
            anchor + localRotation * (second.center * scale),
            second.size * (.5f * scale),
            localRotation);
        // The distance pivot goes through the same scale and rotation as the box centers.
        PlayerInteractionProfile captured = new(
            targetLayer, firstBox, secondBox,
            anchor + localRotation * (pivotLocal * scale));
        if (!ValidInteraction(captured)) return false;
        // Pointers only, so the identity says which native objects were used, not their state;
        // geometry is compared separately by the caller.
        identity = new InteractionSourceIdentity(
            grabber.Pointer, provider.Pointer, camera.Pointer, cameraTransform.Pointer,
            follow.Pointer, head.Pointer, headJoint.Pointer, grabberBody.Pointer,
            first.Pointer, second.Pointer, cached.Pointer, pivot.Pointer);
        interaction = captured;
        detail = "The native two-box interaction geometry is captured; live camera ownership and source approval remain separate.";
        return true;
    }

    /// <summary>
    /// Multiplies uniform local scales from the given transform up through every live parent; any
    /// non-uniform, non-positive or overflowing step fails. Scales 1, 2 and 0.5 along the chain
    /// yield 1.
    /// </summary>
    static bool TryInteractionWorldScale(Transform transform, out float scale)
    {
        scale = 1;
        for (Transform current = transform; Alive(current); current = current.parent)
        {
            if (!UniformPositiveScale(current.localScale, out float value)) return false;
            scale *= value;
            if (!Positive(scale)) return false;
        }
        return true;
    }

    /// <summary>
    /// Uses x as the scale and requires y and z to equal it exactly, with no tolerance: (2, 2, 2)
    /// gives 2, while (1, 1, -1) or (2, 2, 2.0001) fail.
    /// </summary>
    static bool UniformPositiveScale(Vector3 scale, out float value)
    {
        value = scale.x;
        return Positive(value) && scale.y == value && scale.z == value;
    }

    /// <summary>
    /// Native pointers of the twelve objects behind an interaction capture; record struct equality
    /// compares all of them, which CaptureProfile uses to spot a rig rebuilt between reads.
    /// </summary>
    readonly record struct InteractionSourceIdentity(
        nint Grabber,
        nint Provider,
        nint Camera,
        nint CameraTransform,
        nint Follow,
        nint Head,
        nint HeadJoint,
        nint Body,
        nint FirstBox,
        nint SecondBox,
        nint CachedCollider,
        nint DistancePivot);

    /// <summary>
    /// Requires a target layer in 0 to 31, both boxes valid and sharing exactly the same rotation
    /// components, and a finite pivot.
    /// </summary>
    static bool ValidInteraction(PlayerInteractionProfile profile)
    {
        return profile.TargetLayer is >= 0 and <= 31 &&
               ValidInteractionBox(profile.FirstBox) &&
               ValidInteractionBox(profile.SecondBox) &&
               profile.FirstBox.Rotation.Equals(profile.SecondBox.Rotation) &&
               Finite(profile.DistancePivot);
    }

    /// <summary>
    /// A box needs a finite center, strictly positive half extents on all axes and a unit rotation.
    /// </summary>
    static bool ValidInteractionBox(PlayerInteractionBox box) =>
        Finite(box.Center) && Positive(box.HalfExtents.x) &&
        Positive(box.HalfExtents.y) && Positive(box.HalfExtents.z) &&
        Rotation(box.Rotation);

    /// <summary>
    /// Sequential little-endian writer over a fixed span; Offset is the next byte to write, and
    /// Slice throws if a write would pass the end.
    /// </summary>
    ref struct ProfileWriter
    {
        readonly Span<byte> _bytes;
        public int Offset;
        public ProfileWriter(Span<byte> bytes) => _bytes = bytes;
        public void U16(ushort value) { BinaryPrimitives.WriteUInt16LittleEndian(_bytes.Slice(Offset, 2), value); Offset += 2; }
        public void U32(uint value) { BinaryPrimitives.WriteUInt32LittleEndian(_bytes.Slice(Offset, 4), value); Offset += 4; }
        public void I32(int value) => U32(unchecked((uint)value));
        public void U64(ulong value) { BinaryPrimitives.WriteUInt64LittleEndian(_bytes.Slice(Offset, 8), value); Offset += 8; }
        /// <summary>
        /// Floats are stored as their raw IEEE 754 bits, so values round-trip bit for bit.
        /// </summary>
        public void F32(float value) => I32(BitConverter.SingleToInt32Bits(value));
        public void V3(Vector3 value) { F32(value.x); F32(value.y); F32(value.z); }
        public void Q4(Quaternion value) { F32(value.x); F32(value.y); F32(value.z); F32(value.w); }
    }

    /// <summary>
    /// Mirror of ProfileWriter: each read consumes the same byte count at Offset, so reads must run
    /// in exactly the writer's order.
    /// </summary>
    ref struct ProfileReader
    {
        readonly ReadOnlySpan<byte> _bytes;
        public int Offset;
        public ProfileReader(ReadOnlySpan<byte> bytes) => _bytes = bytes;
        public ushort U16() { ushort value = BinaryPrimitives.ReadUInt16LittleEndian(_bytes.Slice(Offset, 2)); Offset += 2; return value; }
        public uint U32() { uint value = BinaryPrimitives.ReadUInt32LittleEndian(_bytes.Slice(Offset, 4)); Offset += 4; return value; }
        public int I32() => unchecked((int)U32());
        public ulong U64() { ulong value = BinaryPrimitives.ReadUInt64LittleEndian(_bytes.Slice(Offset, 8)); Offset += 8; return value; }
        public float F32() => BitConverter.Int32BitsToSingle(I32());
        public Vector3 V3() => new(F32(), F32(), F32());
        public Quaternion Q4() => new(F32(), F32(), F32(), F32());
    }
}
