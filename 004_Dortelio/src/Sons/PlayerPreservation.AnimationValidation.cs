/*
 * Checks that the binding between a Bolt player entity and its replacement Unity Animator is still
 * intact, and tears that binding down. Validate is the full check: thread and lifetime guards,
 * registry ownership, agreement between entity, attachment and state, network role, animator and
 * controller identity, Bolt's animator list, the disabled replicator and native controls, and
 * optionally the layer and parameter schema. RequireInvocationCurrent is a narrower recheck for
 * use inside a batch. Both call ValidateClimbRootMotion, which allows root motion only under a
 * matching climb lease. The climb predicates answer questions from the motor and driver, and
 * Dispose removes the registry entry only if this instance still owns it.
 */
using BepInEx.Unity.IL2CPP.Utils;
using Bolt;
using Il2CppInterop.Runtime;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using SonsSdk;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Sons;

public static partial class PlayerPreservation
{
    internal sealed partial class AnimationRuntimeBinding : IDisposable
    {
        /// <summary>
        /// requireActive adds the gameplay-activity checks at the end, and validateSchema false
        /// skips the layer and parameter comparisons, as TryValidateClimbMotor does.
        /// </summary>
        internal void Validate(bool requireActive, bool validateSchema = true)
        {
            // Runs first, so a call from another thread, after disposal or failure, or during
            // reentry is rejected before any native object is read.
            Require(_thread == Environment.CurrentManagedThreadId && !_disposed && !_failed &&
                    !_reentered && _current() && _writersHeld(),
                "The animation lifetime or exclusive writer hold ended.");
            // Registry ownership is checked only while _active, so an inactive binding passes
            // without being registered.
            if (_active)
            {
                Require(RuntimeAnimationBindings.TryGetValue(Animator.Pointer, out var registration) &&
                        ReferenceEquals(registration, this),
                    "The animation endpoint no longer owns its registered animator.");
            }
            // Checks the links in both directions: the entity's inner entity is the attachment,
            // and the attachment's Unity object is the entity. The state is the attachment's
            // serializer, and Bolt's lookup by _id returns this same entity pointer, so another
            // entity carrying the same id fails. isOwner must equal IsServer.
            Require(_entity != null && !_entity.WasCollected && _entity &&
                    _entity.GetInstanceID() == _entityInstance && _entity.isAttached &&
                    _entity.isOwner == IsServer && _entity.prefabId == BoltPrefabs.PlayerNetwork &&
                    _id != 0UL && _entity.networkId.PackedValue == _id && _attachment != null &&
                    !_attachment.WasCollected && _attachment.IsAttached &&
                    _entity._entity?.Pointer == _attachment.Pointer &&
                    _attachment.UnityObject?.Pointer == _entity.Pointer &&
                    _attachment.NetworkId.PackedValue == _id && _attachment.IsOwner == IsServer &&
                    !_state.WasCollected && _attachment.Serializer?.Pointer == _state.Pointer &&
                    _state.Entity?.Pointer == _attachment.Pointer &&
                    BoltNetwork.FindEntity(new NetworkId(_id))?.Pointer == _entity.Pointer,
                "The animation attachment or authority changed.");
            // A server endpoint must be the current carrier. A client endpoint must be a client
            // that is not also the server and must not hold predicted control.
            Require(IsServer
                    ? BoltNetwork.isServer && PlayerRoles.IsCurrentCarrier(_entity)
                    : BoltNetwork.isClient && !BoltNetwork.isServer && !_attachment.HasPredictedControl,
                "The animation endpoint has the wrong network control role.");
            // Bound playables and a recorder mode other than Offline both count as another motion
            // owner. The animator must also sit under the entity's transform and must not be a
            // retained client animator.
            Require(!Animator.WasCollected && Animator && Animator.GetInstanceID() == _animatorInstance &&
                    Animator.isInitialized && _controller != null && !_controller.WasCollected && _controller &&
                    Animator.runtimeAnimatorController?.Pointer == _controller.Pointer &&
                    _state.Animator?.Pointer == Animator.Pointer &&
                    !IsRetainedClientAnimator(Animator) &&
                    Animator.transform.IsChildOf(_entity.transform) && !Animator.hasBoundPlayables &&
                    Animator.recorderMode == AnimatorRecorderMode.Offline,
                "The replacement animation target changed or acquired another motion owner.");
            ValidateClimbRootMotion();
            var animators = _state.Animators;
            // The list object's pointer is compared with the captured _stateAnimators, so a
            // replaced list fails even with the same contents. It must hold exactly one entry, the
            // replacement.
            Require(animators != null && !animators.WasCollected && animators.Pointer == _stateAnimators &&
                    animators.Count == 1 && animators[0]?.Pointer == Animator.Pointer,
                "Bolt must target only the replacement animator, not the retained local rig.");
            // Only in the SourceReplica role must LocalPlayer.Animator still be the captured
            // retained source and differ from the replacement animator.
            if (_role == AnimationRuntimeRole.SourceReplica)
            {
                var retained = LocalPlayer.Animator;
                Require(_retainedSource != null && !_retainedSource.WasCollected && _retainedSource &&
                        retained != null && !retained.WasCollected && retained &&
                        retained.Pointer == _retainedSource.Pointer &&
                        retained.Pointer != Animator.Pointer,
                    "The retained source animator must remain separate from replication.");
            }
            // The replicator must stay disabled but remain fully set up: layer indices set, the
            // same entity, and the replacement animator as its target.
            Require(_replicator != null && !_replicator.WasCollected && _replicator &&
                    !_replicator.enabled && _replicator.GetInstanceID() == _replicatorInstance &&
                    _replicator.transform.IsChildOf(_entity.transform) &&
                    _replicator.entity?.Pointer == _entity.Pointer &&
                    _replicator._hasSetLayerIndices &&
                    _replicator.GetTargetAnimator()?.Pointer == Animator.Pointer,
                "The replacement Mecanim component must remain disabled, bound and exclusively driven.");
            // Every captured native control must still be disabled and under the entity. An empty
            // _controls list passes.
            foreach (var control in _controls)
            {
                Require(control != null && !control.WasCollected && control &&
                        !control.enabled && control.transform.IsChildOf(_entity.transform),
                    "A native carrier animation writer resumed.");
            }
            if (validateSchema)
            {
                // The native layer array must be the same object that was captured, with the same
                // length as _layers.
                var layers = _replicator.GetLayersToSync();
                Require(layers != null && !layers.WasCollected && layers.Pointer == _nativeLayers &&
                        layers.Length == _layers.Length,
                    "The native animation layer mapping changed.");
                // Each entry is matched by position. For example, _layers[2] must be native
                // element 2, with ArrayIndex 2, the same layer index, name and sync weight. The
                // animator must still have that layer index with the same name.
                for (var index = 0; index < _layers.Length; index++)
                {
                    var layer = _layers[index];
                    Require(!layer.Configuration.WasCollected &&
                            layers[index] is { } native &&
                            native.Pointer == layer.Configuration.Pointer &&
                            layer.Configuration.ArrayIndex == index &&
                            layer.Configuration.LayerIndex == layer.Index &&
                            layer.Configuration.Name == layer.Name &&
                            layer.Configuration.SyncWeight == layer.SyncWeight &&
                            layer.Index < Animator.layerCount && Animator.GetLayerName(layer.Index) == layer.Name,
                        "The native animation layer identity changed.");
                }
                foreach (var parameter in _parameters)
                {
                    // Parameters without a Property descriptor are skipped. The others are read
                    // again and must keep the same pointer and storage offset.
                    if (parameter.Property != null)
                    {
                        var property = PlayerPreservation.ReadAnimatorProperty(
                            _state, parameter.PropertyIndex, parameter.Field, IsServer);
                        Require(property.Pointer == parameter.Property.Pointer &&
                                property.OffsetStorage == parameter.StorageOffset,
                            "An animation property descriptor changed.");
                    }
                }
            }
            if (requireActive)
            {
                Require(_active && _gameplayActive() &&
                        Animator.enabled && Animator.gameObject.activeInHierarchy &&
                        _replicator.gameObject.activeInHierarchy,
                    "Prepared or suspended animation cannot publish or apply gameplay.");
            }
            // Repeated at the end to catch reentry caused by native calls made during the checks
            // above.
            Require(!_reentered, "Animation guard reentered preservation.");
        }

        /// <summary>
        /// Checks fewer things than Validate, for use between steps of a scalar batch. It skips the
        /// registry, Bolt lookup, replicator, controls and schema, but still rechecks climb root
        /// motion.
        /// </summary>
        private void RequireInvocationCurrent()
        {
            Require(!_reentered && !_disposed && !_failed && _entity && _entity.isAttached &&
                    _entity._entity?.Pointer == _attachment.Pointer && _attachment.IsOwner == IsServer &&
                    _attachment.Serializer?.Pointer == _state.Pointer && Animator &&
                    _state.Animator?.Pointer == Animator.Pointer &&
                    Animator.runtimeAnimatorController?.Pointer == _controller.Pointer,
                "The animation endpoint changed inside a scalar batch.");
            ValidateClimbRootMotion();
        }

        /// <summary>
        /// With publish true, it reads live animator values that are about to be sent. With publish
        /// false, it reads the incoming network arrays. The arrays may be longer than the layer
        /// mapping, up to MaximumElements, but not shorter. With three layers, length 4 passes and
        /// length 2 fails.
        /// </summary>
        private void ValidateLayerValues(bool publish)
        {
            var hashes = _state.MecanimLayerHashes;
            var times = _state.MecanimLayerTimes;
            var weights = _state.MecanimLayerWeights;
            Require(hashes != null && !hashes.WasCollected && hashes.Length >= _layers.Length && hashes.Length <= MaximumElements &&
                    times != null && !times.WasCollected && times.Length >= _layers.Length && times.Length <= MaximumElements &&
                    weights != null && !weights.WasCollected && weights.Length >= _layers.Length && weights.Length <= MaximumElements,
                "The network animation layer arrays do not cover the native layer mapping.");
            Require(float.IsFinite(publish ? Animator.speed : _state.MecanimSpeed),
                "Animation playback speed is not finite.");
            for (var index = 0; index < _layers.Length; index++)
            {
                var layer = _layers[index];
                // When applying, the state stays default and only the array values are used.
                var state = publish ? _replicator.GetNextOrCurrentAnimatorState(layer.Index) : default;
                var time = publish ? state.normalizedTime : times[index];
                var weight = publish ? Animator.GetLayerWeight(layer.Index) : weights[index];
                // NaN and infinity fail IsFinite. The weight must lie within 0 to 1, inclusive at
                // both ends.
                Require(float.IsFinite(time) && float.IsFinite(weight) && weight >= 0F && weight <= 1F,
                    "Animation layer timing or weight is invalid.");
            }
        }

        private void WriteParameter(Parameter parameter, int value)
        {
            WriteAnimationParameter(Animator, parameter.Hash, parameter.Kind, value);
        }

        /// <summary>
        /// An attempted mutation returns Unconfirmed and latches _failed, so every later Validate
        /// and RequireInvocationCurrent fails. An unattempted one returns Rejected and leaves the
        /// binding usable. Both return the error text through detail.
        /// </summary>
        private BoltMigrationMutationResult Failed(Exception error, bool attempted, out string detail)
        {
            if (attempted)
            {
                _failed = true;
            }
            detail = Describe(error);
            return attempted ? BoltMigrationMutationResult.Unconfirmed : BoltMigrationMutationResult.Rejected;
        }

        public void Dispose()
        {
            // Checked before the _disposed early return, so even a repeated Dispose from the wrong
            // context fails.
            Require(CanDispose,
                "Dispose the animation endpoint on its game thread outside native callbacks.");
            if (_disposed)
            {
                return;
            }
            // The climb motor is disposed before the flags change.
            _climbLease?.Motor.Dispose();
            _disposed = true;
            _active = false;
            // Removes the entry only if it still maps to this instance, so a newer binding
            // registered for the same animator pointer is left in place.
            if (RuntimeAnimationBindings.TryGetValue(Animator.Pointer, out var registration) &&
                ReferenceEquals(registration, this))
            {
                RuntimeAnimationBindings.Remove(Animator.Pointer);
            }
        }

        /// <summary>
        /// True while a call holds _busy or a continuation is nested.
        /// </summary>
        internal bool ClimbCallInProgress => _busy || _continuationDepth != 0;

        /// <summary>
        /// Without a lease, root motion must be off. With a lease, the binding must be server-side,
        /// active, registered and bridged to the same entity. The controller and driver instances
        /// must match the lease, and the motor must accept this exact binding, with the Releasing
        /// phase passed as a flag.
        /// </summary>
        private void ValidateClimbRootMotion()
        {
            var lease = _climbLease;
            if (lease == null)
            {
                Require(!Animator.applyRootMotion, "Root motion has no exact server climb lease.");
                return;
            }
            Require(IsServer && _active && !_disposed && !_failed &&
                    RuntimeAnimationBindings.TryGetValue(Animator.Pointer, out var registration) &&
                    ReferenceEquals(registration, this) && ClimbBridgeCurrent() &&
                    _controller.GetInstanceID() == lease.ControllerInstance &&
                    lease.Driver != null && !lease.Driver.WasCollected && lease.Driver &&
                    lease.Driver.GetInstanceID() == lease.DriverInstance &&
                    lease.Driver.isActiveAndEnabled && lease.Driver.IsBoundTo(lease.Motor) &&
                    lease.Motor.MatchesAnimationLease(
                        this,
                        _climbBridge,
                        Animator,
                        _controller,
                        lease.Driver,
                        lease.Key,
                        lease.Phase == ClimbLeasePhase.Releasing),
                "The exact climb binding, mode, motor or root-motion receiver changed.");
            // The animator's object must carry exactly one climb driver, the lease's driver, and
            // no PlayerAnimatorControl.
            var drivers = Animator.GetComponents<PlayerClimbDriver>();
            Require(drivers.Length == 1 && drivers[0].Pointer == lease.Driver.Pointer &&
                    Animator.GetComponent<PlayerAnimatorControl>() == null,
                "Climb root motion requires its sole actor-owned receiver, without a native local-player writer.");
            // Held requires root motion with physics update and always-animate culling. Acquiring
            // and Releasing are accepted only during a busy call whose motor is executing and
            // paused. Released or any other phase fails.
            if (lease.Phase == ClimbLeasePhase.Held)
            {
                Require(Animator.applyRootMotion && Animator.updateMode == AnimatorUpdateMode.AnimatePhysics &&
                        Animator.cullingMode == AnimatorCullingMode.AlwaysAnimate,
                    "Climb animation settings lost their exact physics owner.");
            }
            else
            {
                Require((lease.Phase is ClimbLeasePhase.Acquiring or ClimbLeasePhase.Releasing) &&
                        _busy && lease.Motor.IsExecuting && lease.Motor.IsPaused,
                    "A changing or retired climb lease cannot authorize animation writers.");
            }
        }

        internal bool TryValidateClimbMotor(PlayerClimbMotor motor)
        {
            // These early returns happen before the try block, so _busy is not cleared on this
            // path.
            if (_thread != Environment.CurrentManagedThreadId || !Enter())
            {
                return false;
            }
            try
            {
                // Only a Held lease whose motor is this exact motor passes. Any failed Require or
                // other exception below becomes false.
                Require(_climbLease?.Phase == ClimbLeasePhase.Held &&
                        ReferenceEquals(_climbLease.Motor, motor),
                    "The motor no longer owns this animation lease.");
                // The schema is skipped, so this motor-facing check compares no layers or
                // parameters.
                Validate(requireActive: true, validateSchema: false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Clears _busy on every path once Enter has succeeded.
                _busy = false;
            }
        }

        /// <summary>
        /// The bridge must be server-side, active and for the same network id, and its current
        /// target must resolve to the exact entity instance.
        /// </summary>
        private bool ClimbBridgeCurrent()
        {
            return _climbBridge?.IsServer == true && _climbBridge.IsGameplayActive &&
                   _climbBridge.NetworkId == _id && _climbBridge.TryReadCurrentTarget(out var entity) &&
                   entity.Pointer == _entity.Pointer && entity.GetInstanceID() == _entityInstance;
        }

        /// <summary>
        /// Returns a value without throwing. It is true only on the owning thread during a busy,
        /// non-reentered evaluation of a live lease whose motor and driver match, are bound, and
        /// whose motor is executing and paused.
        /// </summary>
        internal bool IsClimbRestoreEvaluation(
            PlayerClimbMotor motor,
            PlayerClimbDriver driver)
        {
            return _thread == Environment.CurrentManagedThreadId &&
                   _busy &&
                   !_reentered &&
                   !_disposed &&
                   !_failed &&
                   _climbLease?.Evaluating == true &&
                   ReferenceEquals(_climbLease.Motor, motor) &&
                   ReferenceEquals(_climbLease.Driver, driver) &&
                   driver.IsBoundTo(motor) &&
                   motor.IsExecuting &&
                   motor.IsPaused;
        }

        /// <summary>
        /// Unlike Validate, this does not require _active or the absence of _failed and accepts any
        /// lease phase except Released. It still requires registry ownership, matching instances,
        /// and the driver on the animator's GameObject.
        /// </summary>
        internal bool OwnsClimbSafetyStop(
            PlayerClimbMotor motor,
            PlayerClimbDriver driver)
        {
            return _thread == Environment.CurrentManagedThreadId &&
                   !_disposed &&
                   _climbLease is { } lease &&
                   lease.Phase != ClimbLeasePhase.Released &&
                   ReferenceEquals(lease.Motor, motor) &&
                   ReferenceEquals(lease.Driver, driver) &&
                   RuntimeAnimationBindings.TryGetValue(Animator.Pointer, out var registration) &&
                   ReferenceEquals(registration, this) &&
                   Animator &&
                   Animator.GetInstanceID() == _animatorInstance &&
                   !_state.WasCollected &&
                   _state.Animator?.Pointer == Animator.Pointer &&
                   !_attachment.WasCollected &&
                   _attachment.Serializer?.Pointer == _state.Pointer &&
                   _controller != null &&
                   !_controller.WasCollected &&
                   _controller &&
                   _controller.GetInstanceID() == lease.ControllerInstance &&
                   Animator.runtimeAnimatorController?.Pointer == _controller.Pointer &&
                   driver != null &&
                   !driver.WasCollected &&
                   driver &&
                   driver.GetInstanceID() == lease.DriverInstance &&
                   driver.gameObject.Pointer == Animator.gameObject.Pointer &&
                   driver.IsBoundTo(motor);
        }
    }
}
