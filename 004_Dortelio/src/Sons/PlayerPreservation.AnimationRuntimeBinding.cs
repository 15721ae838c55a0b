/*
 * Binds one attached player entity's Animator, its single CoopMecanimReplicator and its
 * PlayerState serializer into a guarded endpoint that can be validated, activated, given
 * authoritative parameter writes, and made to publish or apply scalar state and layer transitions.
 * The constructor records identities and builds a 30-entry parameter schema. Each later entry
 * point checks the creating thread, claims the shared _busy flag through Enter, revalidates,
 * mutates, reads the result back and clears _busy in finally. Native replicator calls are
 * bracketed by _nativeAnimationInvocation, and an AnimationContinuation lets an admitted native
 * send run inside an ongoing dispatch without entering again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Bolt;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Sons;

public static partial class PlayerPreservation
{
    internal sealed partial class AnimationContinuation
    {
        /// <summary>
        /// Checks that an intercepted native transition send carries exactly the replicator,
        /// entity, hash, layer, time and anyState recorded when this continuation was admitted. It
        /// also requires that the continuation is entered, not failed, not yet sent and still the
        /// delayed invocation. Any mismatch fails both this continuation and its binding before the
        /// exception propagates.
        /// </summary>
        internal void RequireSend(CoopMecanimReplicator replicator, int hash, int layer, float time, BoltEntity entity, bool anyState)
        {
            try
            {
                PlayerPreservation.Require(Entered && !Failed && !Sent && _delayedAnimationInvocation == this,
                    "Native transition has no admitted continuation call.");
                Binding.Validate(true, false);
                RequirePayload(_iterator.Pointer);
                // Time is compared by its bit pattern, not by float equality. So 0f and -0f count
                // as different sends, and a NaN matches only an identical NaN payload.
                PlayerPreservation.Require(replicator != null && replicator.Pointer == Binding._replicator.Pointer
                    && entity != null && entity.Pointer == Binding._entity.Pointer
                    && hash == _hash && layer == _layer
                    && BitConverter.SingleToInt32Bits(time) == _time && anyState == _anyState,
                    "Native transition send differs from its admitted creation.");
            }
            catch (Exception)
            {
                // Marking failure before rethrowing means the caller still sees the original
                // exception, while the binding's IsActive turns false and stays false.
                Fail();
                throw;
            }
        }

        /// <summary>
        /// A failed continuation poisons its binding too, because it sets _failed, which IsActive
        /// checks.
        /// </summary>
        internal void Fail()
        {
            Failed = true;
            Binding._failed = true;
        }

        /// <summary>
        /// Undoes an entry and is a no-op if already exited. A continuation that was reentered is
        /// failed here. Depth is decremented so CanDispose can become true again. The delayed slot
        /// is cleared only if it still points at this instance. _busy is released only when this
        /// continuation was the one that claimed it.
        /// </summary>
        internal void Exit()
        {
            if (!Entered)
                return;
            if (_reentered)
                Fail();
            Entered = false;
            Binding._continuationDepth--;
            if (_delayedAnimationInvocation == this)
                _delayedAnimationInvocation = null;
            if (_ownsPreservationEntry)
            {
                _ownsPreservationEntry = false;
                _busy = false;
            }
        }
    }

    internal sealed partial class AnimationRuntimeBinding : IDisposable
    {
        /// <summary>
        /// Managed thread id of the constructor's caller; every entry point returns Rejected or
        /// false when called from any other thread.
        /// </summary>
        internal readonly int _thread;
        internal readonly CoopMecanimReplicator _replicator;
        /// <summary>
        /// Set only by TryActivate after its checks pass; a binding starts prepared but inactive.
        /// </summary>
        internal bool _active;
        internal bool _failed;
        internal bool _disposed;
        /// <summary>
        /// Cleared before each transition dispatch; a publish succeeds only if something sets it
        /// during the native send.
        /// </summary>
        internal bool _transitionDispatchObserved;
        /// <summary>
        /// Count of continuations currently entered on this binding; CanDispose requires it to be
        /// zero.
        /// </summary>
        internal int _continuationDepth;
        internal readonly int _replicatorInstance;
        private readonly int _entityInstance;
        private readonly int _animatorInstance;
        internal readonly BoltEntity _entity;
        private readonly Bolt.Entity _attachment;
        private readonly PlayerState _state;
        internal readonly ulong _id;
        private readonly AnimationRuntimeRole _role;
        private readonly Func<bool> _current;
        private readonly Func<bool> _gameplayActive;
        private readonly Func<bool> _writersHeld;
        private readonly RuntimeAnimatorController _controller;
        private readonly Animator _retainedSource;
        private readonly PlayerAnimatorControl[] _controls;
        /// <summary>
        /// Schema entries in the order they were admitted; _values and _parameterLookup indices
        /// refer to positions in this array.
        /// </summary>
        private readonly Parameter[] _parameters;
        private readonly Layer[] _layers;
        /// <summary>
        /// Maps a scalar name to its index in _parameters using ordinal comparison, so names must
        /// match exactly in case.
        /// </summary>
        private readonly Dictionary<string, int> _parameterLookup;
        /// <summary>
        /// Scratch buffer parallel to _parameters, filled in the first pass of Transfer and
        /// consumed in the second.
        /// </summary>
        private readonly int[] _values;
        private readonly IntPtr _nativeLayers;
        private readonly IntPtr _stateAnimators;
        private readonly PlayerBridge _climbBridge;
        private ClimbRootMotionLease _climbLease;

        internal Animator Animator { get; }

        internal bool IsActive => _active && !_failed && !_disposed;

        /// <summary>
        /// Fails fast through Require at each step, so a half-built binding is never returned. The
        /// order matters: the role and guard delegates are checked first, then the entity, its
        /// exact PlayerState and the initialized Animator, then the single replicator, the layer
        /// mapping, and finally the parameter schema.
        /// </summary>
        internal AnimationRuntimeBinding(BoltEntity entity, AnimationRuntimeRole role, Func<bool> current,
            Func<bool> gameplayActive, Func<bool> writersHeld, PlayerBridge serverBridge)
        {
            _thread = Environment.CurrentManagedThreadId;
            _parameterLookup = new Dictionary<string, int>(StringComparer.Ordinal);
            PlayerPreservation.Require(role == AnimationRuntimeRole.ServerPublisher
                || role == AnimationRuntimeRole.SourceReplica
                || role == AnimationRuntimeRole.ObserverReplica, "Unknown animation role.");
            PlayerPreservation.Require(current != null && gameplayActive != null && writersHeld != null,
                "Animation requires exact live lifetime, activation and writer-hold guards.");
            _role = role;
            _current = current;
            _gameplayActive = gameplayActive;
            _writersHeld = writersHeld;
            _climbBridge = serverBridge;
            _entity = entity;
            PlayerPreservation.Require(entity != null && !entity.WasCollected && entity && entity.isAttached,
                "An attached animation replacement is required.");
            _entityInstance = entity.GetInstanceID();
            _attachment = entity._entity;
            _id = entity.networkId.PackedValue;
            _state = _attachment?.Serializer?.TryCast<PlayerState>();
            // Comparing native class pointers accepts only an exact PlayerState, not a derived
            // class that TryCast would also accept.
            PlayerPreservation.Require(_state is not null && !_state.WasCollected
                && IL2CPP.il2cpp_object_get_class(_state.Pointer) == Il2CppClassPointerStore<PlayerState>.NativeClassPtr,
                "The exact replacement PlayerState is required.");
            Animator = _state.Animator;
            PlayerPreservation.Require(Animator != null && !Animator.WasCollected && Animator && Animator.isInitialized,
                "The replacement needs an initialized state-bound animator.");
            _animatorInstance = Animator.GetInstanceID();
            _controller = Animator.runtimeAnimatorController;
            // Only a SourceReplica retains the local player's Animator; the other roles keep null.
            _retainedSource = role == AnimationRuntimeRole.SourceReplica ? LocalPlayer.Animator : null;
            var stateAnimators = _state.Animators;
            _stateAnimators = stateAnimators is null ? IntPtr.Zero : stateAnimators.Pointer;

            var replicators = entity.GetComponentsInChildren<CoopMecanimReplicator>(true);
            // Inactive children are included, so a disabled second replicator also causes
            // rejection.
            PlayerPreservation.Require(replicators.Length == 1, "Exactly one replacement Mecanim replicator is required.");
            _replicator = replicators[0];
            _replicatorInstance = _replicator.GetInstanceID();

            var controls = entity.GetComponentsInChildren<PlayerAnimatorControl>(true);
            _controls = new PlayerAnimatorControl[controls.Length];
            for (int i = 0; i < controls.Length; i++)
                _controls[i] = controls[i];

            Il2CppReferenceArray<MecanimLayerConfig> layerConfigs = _replicator.GetLayersToSync();
            // Between 1 and 32 layers are accepted.
            PlayerPreservation.Require(layerConfigs is not null && !layerConfigs.WasCollected
                && layerConfigs.Length > 0 && layerConfigs.Length <= 32,
                "The native Mecanim layer mapping is unavailable.");
            _nativeLayers = layerConfigs.Pointer;
            _layers = new Layer[layerConfigs.Length];
            var layerIndices = new HashSet<int>();
            for (int j = 0; j < layerConfigs.Length; j++)
            {
                MecanimLayerConfig config = layerConfigs[j];
                // Each config must sit at its own ArrayIndex, point to a distinct Animator layer
                // within layerCount and carry that layer's name. For example, two configs both
                // using LayerIndex 2 fail because HashSet.Add returns false for the second.
                PlayerPreservation.Require(config is not null && !config.WasCollected
                    && config.LayerIndex >= 0 && config.LayerIndex < Animator.layerCount
                    && config.ArrayIndex == j && layerIndices.Add(config.LayerIndex)
                    && Animator.GetLayerName(config.LayerIndex) == config.Name,
                    "Native Mecanim layer indices are uninitialized or ambiguous.");
                _layers[j] = new Layer(config, config.LayerIndex, config.Name, config.SyncWeight);
            }

            BoltProperties.RequireLayout();
            // Forces the static constructors of the three property types to run now, before
            // ReadAnimatorProperty below reads properties of those types.
            RuntimeHelpers.RunClassConstructor(typeof(NetworkProperty_Float).TypeHandle);
            RuntimeHelpers.RunClassConstructor(typeof(NetworkProperty_Integer).TypeHandle);
            RuntimeHelpers.RunClassConstructor(typeof(NetworkProperty_Bool).TypeHandle);

            Il2CppReferenceArray<AnimatorControllerParameter> controllerParameters = Animator.parameters;
            PlayerPreservation.Require(controllerParameters is not null && !controllerParameters.WasCollected
                && controllerParameters.Length <= MaximumElements,
                "Animation parameter schema is unavailable.");
            var parameterList = new List<Parameter>();
            foreach (Scalar scalar in Scalars)
            {
                // Admits only scalars with no Write delegate, plus hSpeed and vSpeed, which enter
                // the schema whatever their delegate.
                if (scalar.Write == null || scalar.Name == "hSpeed" || scalar.Name == "vSpeed")
                {
                    AnimatorControllerParameterType type = scalar.Kind == ScalarKind.Float
                        ? AnimatorControllerParameterType.Float
                        : scalar.Kind == ScalarKind.Integer
                            ? AnimatorControllerParameterType.Int
                            : AnimatorControllerParameterType.Bool;
                    int hash = UnityEngine.Animator.StringToHash(scalar.Name);
                    int matches = 0;
                    // A candidate is found by name or by hash but then must match on name, hash
                    // and type together. The overall count must be exactly one, so a duplicate or
                    // a hash collision with another name is rejected.
                    foreach (AnimatorControllerParameter candidate in controllerParameters)
                    {
                        PlayerPreservation.Require(candidate is not null && !candidate.WasCollected,
                            "Animation parameter schema is stale.");
                        if (candidate.nameHash == hash || candidate.name == scalar.Name)
                        {
                            PlayerPreservation.Require(candidate.name == scalar.Name && candidate.nameHash == hash && candidate.type == type,
                                "Animation parameter type or hash differs: " + scalar.Name);
                            matches++;
                        }
                    }
                    PlayerPreservation.Require(matches == 1, "One exact animation parameter is required: " + scalar.Name);
                    int dynamicIndex = -1;
                    NetworkProperty_Mecanim property = null;
                    // Only delegate-less scalars get a dynamic index and a
                    // NetworkProperty_Mecanim; hSpeed and vSpeed with a delegate keep -1 and a
                    // null property, which sends Transfer down its direct-write branch.
                    if (scalar.Write == null)
                    {
                        _state.GetDynamicInternal(scalar.Name, out dynamicIndex);
                        property = ReadAnimatorProperty(_state, dynamicIndex, scalar, IsServer);
                    }
                    // A duplicate scalar name throws here, because Dictionary.Add rejects repeated
                    // keys.
                    _parameterLookup.Add(scalar.Name, parameterList.Count);
                    parameterList.Add(new Parameter(scalar, hash, type, dynamicIndex, property, property?.OffsetStorage ?? -1));
                }
            }
            // The count of 30 also keeps every index below 32, which the uint duplicate mask in
            // TryWriteAuthoritativeParameters relies on.
            PlayerPreservation.Require(parameterList.Count == 30, "The player animation scalar schema changed.");
            _parameters = parameterList.ToArray();
            _values = new int[_parameters.Length];
            Validate(false, true);
        }

        internal bool IsServer => _role == AnimationRuntimeRole.ServerPublisher;

        /// <summary>
        /// True only on the owning thread, while no operation holds _busy, no continuation is
        /// entered and any climb lease's motor is not executing.
        /// </summary>
        internal bool CanDispose => _thread == Environment.CurrentManagedThreadId && !_busy
            && _continuationDepth == 0 && (_climbLease == null || !_climbLease.Motor.IsExecuting);

        internal bool GameplayActive => _gameplayActive();

        internal int LayerCount => _layers.Length;

        /// <summary>
        /// Never throws: failures return false with a description in detail. Enter must succeed
        /// before the try, and the finally always clears _busy.
        /// </summary>
        internal bool TryValidate(out string detail)
        {
            detail = "Animation validation is unavailable or reentrant.";
            if (_thread != Environment.CurrentManagedThreadId || !Enter())
                return false;
            try
            {
                // Checks against whichever phase the binding is in, active or prepared.
                Validate(_active, true);
                detail = _active
                    ? "The active animation endpoint remains current."
                    : "The prepared animation endpoint remains current.";
                return true;
            }
            catch (Exception ex)
            {
                detail = Describe(ex);
                return false;
            }
            finally
            {
                _busy = false;
            }
        }

        internal bool TryActivate(out string detail)
        {
            detail = "Animation activation is unavailable or reentrant.";
            if (_thread != Environment.CurrentManagedThreadId || !Enter())
                return false;
            try
            {
                // The external gameplay delegate runs between two identical validations, so
                // anything checked before it is checked again after it.
                Validate(false, true);
                PlayerPreservation.Require(_gameplayActive(), "The prepared animation endpoint cannot precede gameplay activation.");
                Validate(false, true);
                // Activation also requires the Animator to be enabled and its GameObject active in
                // the hierarchy, otherwise it does not advance.
                PlayerPreservation.Require(Animator.enabled && Animator.gameObject.activeInHierarchy,
                    "The replacement animation clock is not enabled.");
                _active = true;
                detail = "Animation endpoint active; competing writers remain held.";
                return true;
            }
            catch (Exception ex)
            {
                detail = Describe(ex);
                return false;
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Works in two passes so that a bad entry rejects the whole batch before anything is
        /// written. An empty span passes both loops and returns Applied. Only a ServerPublisher may
        /// call it.
        /// </summary>
        internal BoltMigrationMutationResult TryWriteAuthoritativeParameters(ReadOnlySpan<AnimationParameterWrite> writes, out string detail)
        {
            detail = "Authoritative animation write is unavailable or reentrant.";
            if (_thread != Environment.CurrentManagedThreadId || !Enter())
                return BoltMigrationMutationResult.Rejected;
            bool mutated = false;
            try
            {
                Validate(true, true);
                PlayerPreservation.Require(IsServer, "Replicas cannot submit animation parameters.");
                // Bit mask of schema indices already seen. For example, two writes to index 3: the
                // first sets seen to 8, the second finds (8 & 8) != 0 and throws.
                uint seen = 0u;
                foreach (AnimationParameterWrite write in writes)
                {
                    if (write.Name == null || !_parameterLookup.TryGetValue(write.Name, out int index))
                        throw new InvalidOperationException("Unknown authoritative animation parameter.");
                    // && binds tighter than ||: the check passes when no climb lease exists, or
                    // when the name is none of the three climb parameters.
                    PlayerPreservation.Require(_climbLease == null
                        || write.Name != "climbDirInt" && write.Name != "climbSpeed" && write.Name != "climbTypeInt",
                        "The exact climb motor owns these animation parameters.");
                    Parameter parameter = _parameters[index];
                    PlayerPreservation.Require((seen & (1u << index)) == 0 && write.Matches(parameter.Kind),
                        "Duplicate or mistyped authoritative animation parameter.");
                    seen |= 1u << index;
                    ValidateAnimationValue(parameter.Kind, write.Value);
                    // A curve-controlled parameter is rejected before any write, because the
                    // Animator drives its value from the curve.
                    if (Animator.IsParameterControlledByCurve(parameter.Hash))
                        throw new InvalidOperationException("A curve owns the requested animation parameter: " + write.Name);
                }
                foreach (AnimationParameterWrite write in writes)
                {
                    RequireInvocationCurrent();
                    Parameter parameter = _parameters[_parameterLookup[write.Name]];
                    // Set just before the first write, so Failed learns the Animator may already
                    // be partly changed.
                    mutated = true;
                    WriteParameter(parameter, write.Value);
                    // Each write is confirmed by reading the Animator back with the same hash and
                    // kind.
                    PlayerPreservation.Require(ReadAnimationParameter(Animator, parameter.Hash, parameter.Kind) == write.Value,
                        "Authoritative animation parameter readback differs.");
                }
                Validate(true, false);
                detail = "Committed server parameters applied; publish after ordinary animation evaluation.";
                return BoltMigrationMutationResult.Applied;
            }
            catch (Exception ex)
            {
                return Failed(ex, mutated, out detail);
            }
            finally
            {
                _busy = false;
            }
        }

        internal BoltMigrationMutationResult TryPublishEvaluatedState(out string detail)
        {
            return Transfer(true, out detail);
        }

        internal BoltMigrationMutationResult TryApplyReplicaState(out string detail)
        {
            return Transfer(false, out detail);
        }

        internal BoltMigrationMutationResult TryPublishTransition(ulong networkId, int layerArrayIndex, int stateHash,
            bool anyState, float normalizedTime, out string detail)
        {
            return DispatchTransition(true, networkId, layerArrayIndex, stateHash, anyState, normalizedTime, false, out detail);
        }

        internal BoltMigrationMutationResult TryApplyReplicaTransition(ulong networkId, int layerArrayIndex, int stateHash,
            bool anyState, float normalizedTime, bool instantTransition, out string detail)
        {
            return DispatchTransition(false, networkId, layerArrayIndex, stateHash, anyState, normalizedTime, instantTransition, out detail);
        }

        /// <summary>
        /// Shared by publish and replica paths. The native replicator call runs with
        /// _nativeAnimationInvocation set to this binding, and the result is verified afterwards: a
        /// publish must have been observed, and a replica layer must report the new receive hash.
        /// </summary>
        private BoltMigrationMutationResult DispatchTransition(bool publish, ulong networkId, int layerArrayIndex, int stateHash,
            bool anyState, float normalizedTime, bool instantTransition, out string detail)
        {
            detail = "Animation transition dispatch is unavailable or reentrant.";
            // A continued dispatch is a publish made while a routing continuation for this binding
            // is pending and no native invocation is in progress. It reuses the _busy flag its
            // owner already holds instead of calling Enter.
            bool continued = publish && _nativeAnimationInvocation == null
                && (_delayedAnimationInvocation?.Routing ?? false)
                && _delayedAnimationInvocation.Binding == this;
            // A continued call is rejected unless _busy is still held and no reentry was recorded;
            // any other call must win Enter.
            if (_thread != Environment.CurrentManagedThreadId
                || (continued ? !_busy || _reentered : !Enter()))
                return BoltMigrationMutationResult.Rejected;
            bool mutated = false;
            try
            {
                Validate(true, true);
                // stateHash 0 and non-finite times are refused. layerArrayIndex indexes _layers,
                // not the Animator's own layer numbers.
                PlayerPreservation.Require(IsServer == publish && networkId == _id && stateHash != 0
                    && layerArrayIndex >= 0 && layerArrayIndex < _layers.Length && float.IsFinite(normalizedTime),
                    "Animation transition identity, direction, layer or time is invalid.");
                mutated = true;
                _transitionDispatchObserved = false;
                _nativeAnimationInvocation = this;
                try
                {
                    if (publish)
                        _replicator.SendTransitionEvent(stateHash, layerArrayIndex, normalizedTime, _entity, anyState);
                    else
                        _replicator.ApplyHashToRemote(layerArrayIndex, stateHash, anyState, normalizedTime, instantTransition);
                }
                finally
                {
                    // Cleared even when the native call throws, so a later native call is not
                    // taken as belonging to this dispatch.
                    _nativeAnimationInvocation = null;
                }
                Validate(true, false);
                if (publish)
                    PlayerPreservation.Require(_transitionDispatchObserved, "The native transition send was vetoed or not observed.");
                if (!publish)
                    PlayerPreservation.Require(_layers[layerArrayIndex].Configuration.Hash_Recv == stateHash,
                        "The native replica did not accept the transition hash.");
                detail = "Exact native animation transition dispatched; remote delivery/render completion is not implied.";
                return BoltMigrationMutationResult.Applied;
            }
            catch (Exception ex)
            {
                return Failed(ex, mutated, out detail);
            }
            finally
            {
                // A continued dispatch leaves _busy set, because the continuation that admitted it
                // owns the flag and releases it in Exit.
                if (!continued)
                    _busy = false;
            }
        }

        /// <summary>
        /// Copies all schema scalars in one direction: a publish reads the Animator and writes
        /// PlayerState, a replica reads PlayerState and writes the Animator. It then runs the
        /// replicator's native update so layers follow. Values are all read and validated before
        /// any write, so a bad value aborts without mutation.
        /// </summary>
        private BoltMigrationMutationResult Transfer(bool publish, out string detail)
        {
            detail = "Animation transfer is unavailable or reentrant.";
            if (_thread != Environment.CurrentManagedThreadId || !Enter())
                return BoltMigrationMutationResult.Rejected;
            bool mutated = false;
            try
            {
                Validate(true, true);
                PlayerPreservation.Require(IsServer == publish, "Animation transfer direction does not match the bound role.");
                for (int index = 0; index < _parameters.Length; index++)
                {
                    Parameter parameter = _parameters[index];
                    _values[index] = publish
                        ? ReadAnimationParameter(Animator, parameter.Hash, parameter.Kind)
                        : parameter.Field.Read(_state);
                    ValidateAnimationValue(parameter.Kind, _values[index]);
                }
                // Layer values are validated in the same direction before any write.
                ValidateLayerValues(publish);
                for (int index = 0; index < _parameters.Length; index++)
                {
                    RequireInvocationCurrent();
                    Parameter parameter = _parameters[index];
                    mutated = true;
                    // Property-backed scalars are moved by the property's own OnSimulateAfter in
                    // both directions; only plain fields use the direct branches below.
                    if (parameter.Property is not null)
                        parameter.Property.OnSimulateAfter(_state);
                    else if (publish)
                        parameter.Field.Write(_state, _values[index]);
                    else
                        WriteParameter(parameter, _values[index]);
                    RequireInvocationCurrent();
                    // Both sides must agree with the captured value after each step. For example,
                    // if a publish read 1 from the Animator but the state field still reads 0, the
                    // transfer fails with that field's name.
                    if (parameter.Field.Read(_state) != _values[index]
                        || ReadAnimationParameter(Animator, parameter.Hash, parameter.Kind) != _values[index])
                        throw new InvalidOperationException("Native animation scalar transfer readback differs: " + parameter.Field.Name);
                }
                Validate(true, false);
                _nativeAnimationInvocation = this;
                try
                {
                    // Only a replica pulls Mecanim properties from state before LateUpdate; a
                    // publish goes straight to LateUpdate.
                    if (!publish)
                        _replicator.UpdateMecanimPropertiesFromState();
                    Validate(true, false);
                    _replicator.LateUpdate();
                }
                finally
                {
                    _nativeAnimationInvocation = null;
                }
                Validate(true, false);
                // Playback speed is checked last, after LateUpdate, and must be finite and equal
                // to the state's MecanimSpeed.
                PlayerPreservation.Require(float.IsFinite(Animator.speed) && Animator.speed == _state.MecanimSpeed,
                    "Native animation playback-speed transfer readback differs.");
                detail = publish
                    ? "Server animation scalar readback matched; native layer/event dispatch invoked."
                    : "Replica animation scalar readback matched; native layer dispatch invoked without writing the retained source rig.";
                return BoltMigrationMutationResult.Applied;
            }
            catch (Exception ex)
            {
                return Failed(ex, mutated, out detail);
            }
            finally
            {
                _busy = false;
            }
        }
    }
}
