/*
 * Publishes server-side locomotion (hSpeed, vSpeed, overallSpeed) from a player's animator into
 * its Bolt PlayerState. The LocomotionBinding constructor checks that the animator and its
 * controller are live, that the three float parameters exist, and captures the pose. It then finds
 * the overallSpeed scalar and its Mecanim network property and records that property's storage
 * offset. ValidateCore re-checks the server, carrier, ownership and property identity at the start
 * and end of every operation. Publish writes each value and re-validates between steps. The
 * constructor, Validate and Publish all share the Enter/_busy guard.
 */
using System;
using System.Runtime.CompilerServices;
using Bolt;
using UnityEngine;

namespace Dortelio.Sons;

public static partial class PlayerPreservation
{
    private sealed partial record WeaponData;
    private sealed record Scalar(string Name, ScalarKind Kind, Func<PlayerState, int> Read, Action<PlayerState, int> Write);
    /// <summary>
    /// ScalarIndex indexes Scalars and PropertyIndex is the state's dynamic property index.
    /// StorageOffset is captured at bind time so ValidateCore can detect a rebound property.
    /// </summary>
    private sealed record AnimatorScalarBinding(int ScalarIndex, int PropertyIndex, NetworkProperty_Mecanim Property, int StorageOffset);
    private sealed record AnimatorBinding(Animator Animator, RuntimeAnimatorController Controller, AnimatorScalarBinding[] Scalars);

    internal sealed class LocomotionBinding
    {
        private readonly PlayerBridge _bridge;
        private readonly BoltEntity _entity;
        private readonly PlayerState _state;
        private readonly ulong _id;
        private readonly AnimatorBinding _binding;

        internal Animator Animator => _binding.Animator;
        internal int HorizontalId { get; }
        internal int VerticalId { get; }
        internal int OverallId { get; }

        internal LocomotionBinding(PlayerBridge bridge, BoltEntity entity)
        {
            // The finally block clears _busy even if a check throws partway through construction.
            Require(Enter(), "Locomotion binding was reentered.");
            try
            {
                _bridge = bridge;
                _entity = entity;
                _state = RequireState(entity);
                // The packed network id is kept for RequireAnimatorBinding, which compares it on
                // every validation.
                _id = entity.networkId.PackedValue;
                BoltProperties.RequireLayout();
                // Il2Cpp type initializers are lazy. Forcing the property discriminator's
                // static constructor here prevents the first instance from being born in
                // the middle of a scalar schema validation.
                RuntimeHelpers.RunClassConstructor(typeof(NetworkProperty_Float).TypeHandle);
                Animator animator = _state.Animator;
                // Four separate liveness checks: a managed null, a collected Il2Cpp wrapper,
                // Unity's implicit destroyed-object test, and animator initialization.
                Require(animator != null && !((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)animator).WasCollected && animator && animator.isInitialized, "Locomotion publication requires the carrier's initialized bound animator.");
                RuntimeAnimatorController controller = animator.runtimeAnimatorController;
                Require(controller != null && !((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)controller).WasCollected && controller, "Locomotion publication requires a live native animator controller.");
                CapturePose(((Component)entity).transform, ((Component)animator).transform, "PlayerState.Animator");
                RequireFloatParameter(animator, "hSpeed");
                RequireFloatParameter(animator, "vSpeed");
                RequireFloatParameter(animator, "overallSpeed");
                HorizontalId = Animator.StringToHash("hSpeed");
                VerticalId = Animator.StringToHash("vSpeed");
                OverallId = Animator.StringToHash("overallSpeed");
                // Only overallSpeed is bound to a network property; hSpeed and vSpeed are assigned
                // directly on the state in Publish.
                int scalarIndex = Array.FindIndex(Scalars, @field => @field.Name == "overallSpeed");
                Require(scalarIndex >= 0, "The overallSpeed player schema changed.");
                _state.GetDynamicInternal("overallSpeed", out int propertyIndex);
                NetworkProperty_Mecanim property = ReadAnimatorProperty(_state, propertyIndex, Scalars[scalarIndex], ownerPull: true);
                // The array always has exactly one element, so ValidateCore and Publish read index
                // 0.
                _binding = new AnimatorBinding(animator, controller, new[] { new AnimatorScalarBinding(scalarIndex, propertyIndex, property, property.OffsetStorage) });
                // Validating before the constructor returns means an instance that fails the
                // carrier or binding checks is never handed out.
                ValidateCore();
            }
            finally
            {
                _busy = false;
            }
        }

        internal void Validate()
        {
            Require(Enter(), "Locomotion validation was reentered.");
            try
            {
                ValidateCore();
            }
            finally
            {
                _busy = false;
            }
        }

        private void ValidateCore()
        {
            // Identity is compared by native Pointer rather than by managed reference, because
            // separate Il2Cpp wrappers can stand for the same native entity.
            Require(_bridge.IsServer && _bridge.IsGameplayActive && _bridge.TryReadCurrentTarget(out BoltEntity target) && ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)target).Pointer == ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)_entity).Pointer && PlayerRoles.IsCurrentCarrier(target), "The server animation bridge changed.");
            // While RuntimeAnimationBindings holds this animator's pointer, this ground-only
            // publisher refuses to run.
            Require(!RuntimeAnimationBindings.ContainsKey(((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)Animator).Pointer), "The full animation binding owns this animator; the ground-only publisher must remain stopped.");
            RequireAnimatorBinding(_entity, _state, _id, _binding);
            Require(Animator.enabled && ((Component)Animator).gameObject.activeInHierarchy && !Animator.applyRootMotion, "The server animator must remain enabled without root motion.");
            AnimatorScalarBinding scalar = _binding.Scalars[0];
            NetworkProperty_Mecanim live = ReadAnimatorProperty(_state, scalar.PropertyIndex, Scalars[scalar.ScalarIndex], ownerPull: true);
            // A different native property object or a moved storage offset means the state was
            // rebound after construction.
            Require(((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)live).Pointer == ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)scalar.Property).Pointer && ((NetworkProperty)live).OffsetStorage == scalar.StorageOffset, "The locomotion property binding changed.");
            Require(!Animator.IsParameterControlledByCurve(HorizontalId) && !Animator.IsParameterControlledByCurve(VerticalId) && !Animator.IsParameterControlledByCurve(OverallId), "Curve-controlled locomotion requires native animation-state reconciliation.");
        }

        internal void Publish(float horizontal, float vertical, float overall)
        {
            Require(Enter(), "Locomotion publication was reentered.");
            try
            {
                ValidateCore();
                // Non-finite samples are rejected before any write, so a NaN or infinity never
                // reaches the animator or the state.
                Require(float.IsFinite(horizontal) && float.IsFinite(vertical) && float.IsFinite(overall), "The server locomotion sample is not finite.");
                // ValidateCore runs after each individual write. If the carrier or binding changes
                // mid-sequence, the next write is stopped rather than completed against a stale
                // target.
                Animator.SetFloat(HorizontalId, horizontal);
                ValidateCore();
                Animator.SetFloat(VerticalId, vertical);
                ValidateCore();
                Animator.SetFloat(OverallId, overall);
                ValidateCore();
                // overallSpeed is not assigned here; the readback below expects it on the state
                // only after OnSimulateAfter has run on the bound property.
                _state.hSpeed = horizontal;
                ValidateCore();
                _state.vSpeed = vertical;
                ValidateCore();
                _binding.Scalars[0].Property.OnSimulateAfter(_state);
                ValidateCore();
                // Exact float equality is intended, since each value should read back unchanged. A
                // mismatch fails rather than rewriting, because some writes have already landed.
                Require(Animator.GetFloat(HorizontalId) == horizontal && _state.hSpeed == horizontal && Animator.GetFloat(VerticalId) == vertical && _state.vSpeed == vertical && Animator.GetFloat(OverallId) == overall && _state.overallSpeed == overall, "Server locomotion publication readback differs; do not retry partial writes.");
            }
            finally
            {
                _busy = false;
            }
        }
    }

    private sealed record PathStep(int Index, string Name);
    private sealed partial record PoseData(PathStep[] Path, Vector3 Position, Quaternion Rotation, Vector3 Scale, Vector3 LocalPosition, Quaternion LocalRotation, PoseAnchor Anchor = PoseAnchor.Player, ulong EntityId = 0, int PrefabId = 0, string Role = null);
}
