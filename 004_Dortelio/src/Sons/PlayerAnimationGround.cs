/*
 * Smooths the server carrier's ground locomotion animator parameters toward targets taken from
 * each movement sample and publishes them, and refuses to run if anything else could be writing
 * them. The constructor binds one carrier together with its single native animation configuration
 * and its single Mecanim replicator, copies the blend settings and seeds cached values from the
 * animator. Validate runs at construction and before and after each Publish, and throws
 * InvalidOperationException whenever that binding or the cached values have drifted.
 */
using System;
using UnityEngine;

namespace Dortelio.Sons;

internal sealed class PlayerAnimationGround
{
    private readonly PlayerBridge _bridge;
    private readonly BoltEntity _entity;
    private readonly PlayerAnimatorControl _configuration;
    private readonly CoopMecanimReplicator _replicator;
    private readonly PlayerPreservation.LocomotionBinding _binding;
    private readonly float _maximumInput;
    private readonly float _directionBlend;
    private readonly float _overallBlend;
    /// <summary>
    /// These hold the last values read from or written to the animator, and Validate compares the
    /// live animator against them, so they may change only right after a successful publish.
    /// </summary>
    private float _horizontal;
    private float _vertical;
    private float _overall;

    internal PlayerAnimationGround(PlayerBridge bridge)
    {
        _bridge = bridge;
        Require(bridge?.IsServer == true && bridge.TryReadCurrentTarget(out _entity) && PlayerRoles.IsCurrentCarrier(_entity),
            "A completed server carrier is required.");
        // Passing true includes inactive children, so a disabled duplicate still fails the
        // exactly-one check.
        var configurations = _entity.GetComponentsInChildren<PlayerAnimatorControl>(true);
        Require(configurations.Length == 1, "One carrier-local native animation configuration is required.");
        _configuration = configurations[0];
        var replicators = _entity.GetComponentsInChildren<CoopMecanimReplicator>(true);
        Require(replicators.Length == 1, "One carrier-local native Mecanim publisher is required.");
        _replicator = replicators[0];
        _binding = new PlayerPreservation.LocomotionBinding(bridge, _entity);
        _maximumInput = _configuration._maxInputSpeed;
        _directionBlend = _configuration._walkBlendSpeed;
        _overallBlend = _configuration._overallBlendSpeed;
        Require(float.IsFinite(_maximumInput) && _maximumInput > 0f
                && float.IsFinite(_directionBlend) && _directionBlend >= 0f
                && float.IsFinite(_overallBlend) && _overallBlend >= 0f,
            "The native carrier animation configuration is invalid.");
        // Seeding from the animator lets the first Publish blend from the current pose instead of
        // jumping from zero.
        _horizontal = _binding.Animator.GetFloat(_binding.HorizontalId);
        _vertical = _binding.Animator.GetFloat(_binding.VerticalId);
        _overall = _binding.Animator.GetFloat(_binding.OverallId);
        Require(float.IsFinite(_horizontal) && float.IsFinite(_vertical) && float.IsFinite(_overall),
            "The initial locomotion animator values are not finite.");
        Validate();
    }

    internal void Validate()
    {
        BoltEntity current = null;
        Require(_bridge.IsGameplayActive && _bridge.TryReadCurrentTarget(out current) && current.Pointer == _entity.Pointer
                && PlayerRoles.IsCurrentCarrier(current),
            "The animation carrier changed.");
        _binding.Validate();
        // The native writer must stay disabled so that this class is the only source of locomotion
        // values, and its speeds must still equal exactly the copies taken at construction.
        Require(
            _configuration != null
            && !_configuration.WasCollected
            && _configuration
            && !_configuration.enabled
            && _configuration.transform.IsChildOf(current.transform)
            && _configuration._animator?.Pointer == _binding.Animator.Pointer
            && _configuration._maxInputSpeed == _maximumInput
            && _configuration._walkBlendSpeed == _directionBlend
            && _configuration._overallBlendSpeed == _overallBlend,
            "The carrier's native locomotion writer must be quiescent with unchanged configuration.");
        Require(
            _replicator != null
            && !_replicator.WasCollected
            && _replicator
            && _replicator.enabled
            && _replicator.gameObject.activeInHierarchy
            && _replicator.transform.IsChildOf(current.transform)
            && _replicator.entity?.Pointer == current.Pointer
            && _replicator.GetTargetAnimator()?.Pointer == _binding.Animator.Pointer
            && _replicator._hasSetLayerIndices,
            "The carrier's native animation publisher is not bound and active.");
        // The comparison is exact, so any change by another writer, however small, throws.
        Require(_binding.Animator.GetFloat(_binding.HorizontalId) == _horizontal
                && _binding.Animator.GetFloat(_binding.VerticalId) == _vertical
                && _binding.Animator.GetFloat(_binding.OverallId) == _overall,
            "A competing writer changed the carrier's locomotion parameters.");
    }

    internal void Publish(Vector2 movement, Vector3 resolvedVelocity, float deltaTime)
    {
        Validate();
        Require(float.IsFinite(deltaTime) && deltaTime > 0f
                && float.IsFinite(movement.x) && float.IsFinite(movement.y)
                && float.IsFinite(resolvedVelocity.x) && float.IsFinite(resolvedVelocity.z),
            "The server locomotion sample is invalid.");
        // The weights are clamped to [0,1], so a long frame snaps straight to the target; for
        // example, a deltaTime of 0.02 with a blend speed of 10 gives a weight of 0.2.
        var directionWeight = Math.Clamp(deltaTime * _directionBlend, 0f, 1f);
        var overallWeight = Math.Clamp(deltaTime * _overallBlend, 0f, 1f);
        // The target is the input times 2.5 over the maximum input speed: with movement.x at 2 and
        // _maximumInput at 5 the target is 1, so starting from 0 with a weight of 0.2 the new
        // horizontal is 0.2.
        var horizontal = _horizontal + ((movement.x * 2.5f / _maximumInput) - _horizontal) * directionWeight;
        var vertical = _vertical + ((movement.y * 2.5f / _maximumInput) - _vertical) * directionWeight;
        // Only the x and z components count, so vertical velocity does not raise the overall
        // speed.
        var resolvedSpeed = MathF.Sqrt(resolvedVelocity.x * resolvedVelocity.x + resolvedVelocity.z * resolvedVelocity.z);
        var overall = _overall + ((resolvedSpeed / _maximumInput) - _overall) * overallWeight;
        _binding.Publish(horizontal, vertical, overall);
        // The caches change only after the binding returns, so a throw there leaves them still
        // matching the animator.
        _horizontal = horizontal;
        _vertical = vertical;
        _overall = overall;
        Validate();
    }
    private static void Require(bool condition, string detail)
    {
        if (!condition)
        {
            throw new InvalidOperationException(detail);
        }
    }
}
