/*
 * Holds the local player's seated golf-cart rig still and later resumes it, and writes captured
 * values back onto a frozen, inactive vehicle. CartPlayerRigHold snapshots the seated action, rig
 * components, body settings and subscription lists when built, then Pause stops the animator and
 * records pose and action clocks. Restore moves those clocks forward by the paused time, and
 * Rehold moves them back. RequireCurrent runs before and after each step, so any change of
 * identity or policy throws. InPlaceRestorePoint checks binding, ownership, frozen state and
 * unchanged save and reference data, writes cart or sled values and then body values, confirms
 * them by reading back, and keeps the outcome once writes have begun.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.Animation;
using Sons.Crafting.Structures;
using Sons.Gameplay;
using Sons.Inventory;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Sons
{
    /// <summary>
    /// Restore is deliberately network-frozen/inactive before mutation; determinism and byte-level equality are not inferred.
    /// </summary>
    public static partial class VehiclePreservation
    {
        /// <summary>Holds the local player's original seated rig still and resumes its animation and action clocks.</summary>
        private sealed class CartPlayerRigHold
        {
            /// <summary>
            /// The seated action whose state clocks are paused and resumed; its pointer and
            /// instance ID also feed Owns.
            /// </summary>
            private readonly PlayerGolfCartAction _action;
            private readonly GolfCartPlayerState _state;
            private readonly Transform _root;
            private readonly Transform _parent;
            private readonly Transform _camera;
            private readonly FirstPersonCharacter _character;
            private readonly PlayerAnimatorControl _control;
            private readonly PlayerStats _stats;
            private readonly Rigidbody _body;
            private readonly Animator _animator;
            private readonly SimpleMouseRotator _mainRotator;
            private readonly SimpleMouseRotator _camRotator;
            private readonly RuntimeAnimatorController _animatorController;
            /// <summary>
            /// These snapshot flags and body settings are compared on every RequireCurrent call, so
            /// any change after construction makes the hold throw.
            /// </summary>
            private readonly bool _controlEnabled;
            private readonly bool _mainRotatorEnabled;
            private readonly bool _camRotatorEnabled;
            private readonly bool _animatorEnabled;
            private readonly bool _rootMotion;
            private readonly bool _driver;
            private readonly RigidbodyConstraints _constraints;
            private readonly RigidbodyInterpolation _interpolation;
            private readonly CollisionDetectionMode _collisionMode;
            /// <summary>
            /// Pose captured by Pause; a held check needs the root to still equal it under Unity's
            /// approximate vector and quaternion equality.
            /// </summary>
            private Vector3 _position;
            private Vector3 _scale;
            private Quaternion _rotation;
            /// <summary>
            /// Animator speed before Pause; Restore writes it back, and while attempted the live
            /// speed must be either this value or 0.
            /// </summary>
            private float _speed;
            /// <summary>
            /// Time.time at Pause; Rehold never updates it, so each later Restore measures elapsed
            /// time from the first pause.
            /// </summary>
            private float _pausedAt;
            private float _initializedTime;
            private float _driverStartTime;
            /// <summary>
            /// Resumed clocks are computed once per Restore cycle, so repeated Restore calls write
            /// the same values instead of adding the elapsed time again.
            /// </summary>
            private float _resumedInitializedTime;
            private float _resumedDriverStartTime;
            /// <summary>
            /// Set by Pause before any write; it makes the hold single-use and turns Restore and
            /// Rehold into no-ops until a pause was attempted.
            /// </summary>
            private bool _attempted;
            private bool _paused;
            /// <summary>
            /// True from the first Restore until the next Rehold; while set, RequireCurrent accepts
            /// either the original or the resumed clocks.
            /// </summary>
            private bool _restoring;
            /// <summary>
            /// Instance IDs pair with native pointers in Owns, so a new object at a reused address
            /// does not match.
            /// </summary>
            private readonly int _actionInstance;
            private readonly int _characterInstance;
            private readonly int _controlInstance;
            /// <summary>
            /// Closures that re-check captured delegate and list identity; RequireCurrent runs all
            /// of them on each call.
            /// </summary>
            private readonly List<Action> _subscriptions = new List<Action>();

            /// <summary>
            /// Adds the character and animator-control pointers to the caller's set. The final
            /// RequireCurrent(false) only passes if the character motor is already disabled,
            /// mid-action, and on a kinematic body without gravity.
            /// </summary>
            internal CartPlayerRigHold(CartOccupants occupants, VehicleRetainedOccupant seat, HashSet<IntPtr> pointers)
            {
                _action = seat.LocalPlayerAction;
                _state = _action._state;
                // Only a driver action has its DriverStartTime shifted when Restore resumes the
                // clocks.
                _driver = _action.TryCast<PlayerGolfCartDriverAction>() != null;
                BoltEntity player = LocalPlayer.Entity;
                _root = LocalPlayer.Transform;
                _camera = LocalPlayer.MainCamTr;
                _character = LocalPlayer.FpCharacter;
                _control = LocalPlayer.AnimControl;
                _stats = LocalPlayer.Stats;
                _body = LocalPlayer.Rigidbody;
                _animator = LocalPlayer.Animator;
                _mainRotator = LocalPlayer.MainRotator;
                _camRotator = LocalPlayer.CamRotator;

                IPlayerState playerState;
                // The Bolt entity's packed network ID must equal the seat's recorded player ID.
                // The action must sit under the player root, and the root must not be parented
                // under the cart entity.
                Require(
                    seat.PlayerNetworkId != 0UL &&
                    Live(player) &&
                    player.isAttached &&
                    player.networkId.PackedValue == seat.PlayerNetworkId &&
                    player.TryFindState<IPlayerState>(out playerState) &&
                    Live(_root) &&
                    _action.transform.IsChildOf(_root) &&
                    !_root.IsChildOf(occupants.Source.Entity.transform) &&
                    Live(playerState.Transform?.Simulate),
                    "A seated player hold requires its exact player ID, never the physical cart's ghost ID.");
                Require(
                    Live(_character) && Live(_control) && Live(_stats) && Live(_camera) &&
                    Live(_body) && Live(_animator) && Live(_mainRotator) && Live(_camRotator),
                    "The original seated controls, camera, body and animator are unavailable.");
                RequireExactSaveType<FirstPersonCharacter>(_character);
                RequireExactSaveType<PlayerAnimatorControl>(_control);

                // Instance IDs and pointers are taken after validation, so Owns compares against
                // components already proven live.
                _actionInstance = _action.GetInstanceID();
                _characterInstance = _character.GetInstanceID();
                _controlInstance = _control.GetInstanceID();
                // The parent is recorded so RequireCurrent can detect the player being reparented
                // while held.
                _parent = _root.parent;
                _controlEnabled = _control.enabled;
                _animatorEnabled = _animator.enabled;
                _mainRotatorEnabled = _mainRotator.enabled;
                _camRotatorEnabled = _camRotator.enabled;
                _animatorController = _animator.runtimeAnimatorController;
                _rootMotion = _animator.applyRootMotion;
                _constraints = _body.constraints;
                _interpolation = _body.interpolation;
                _collisionMode = _body.collisionDetectionMode;

                // Bounding layerCount to 1..32 also bounds the per-layer transition loop below.
                Require(
                    _animator.isInitialized &&
                    Live(_animatorController) &&
                    !_animator.hasBoundPlayables &&
                    _animator.recorderMode == AnimatorRecorderMode.Offline &&
                    !_animator.isMatchingTarget &&
                    _animator.layerCount > 0 &&
                    _animator.layerCount <= 32,
                    "The original seated animator has an unsupported playable or controller state.");
                // Any layer in mid-transition rejects the hold; the caller has to retry once
                // transitions settle.
                for (int layer = 0; layer < _animator.layerCount; layer++)
                {
                    Require(!_animator.IsInTransition(layer), "Wait for the original seat animation transition to settle.");
                }

                CaptureSubscriptions();
                pointers.Add(_character.Pointer);
                pointers.Add(_control.Pointer);
                RequireCurrent(false);
            }

            /// <summary>
            /// The death callback must contain exactly one entry that targets this action and names
            /// TriggerDisconnectOnDeath. The later check only confirms that the same delegate
            /// object is still installed.
            /// </summary>
            private void CaptureSubscriptions()
            {
                Il2CppSystem.Action death = _stats._onDeathCallback;
                Require(death != null, "The original seated death subscription is absent.");
                int matches = 0;
                foreach (Il2CppSystem.Delegate entry in death.GetInvocationList())
                {
                    if (Same(entry.Target, _action) && entry.Method?.Name == "TriggerDisconnectOnDeath")
                    {
                        matches++;
                    }
                }

                Require(matches == 1, "The original death callback must name the exact seated action once.");
                // Replacing the delegate in any way, even with an equal invocation list, fails the
                // later check because Same compares native pointers.
                _subscriptions.Add(() => Require(Same(_stats._onDeathCallback, death), "The original seated death subscription was replaced."));

                Il2CppSystem.Collections.Generic.List<IKnockDownReceiver> knockdown = _control._knockDownReceivers;
                Il2CppSystem.Collections.Generic.List<ICutsceneDisconnectReceiver> cutscene = _control._cutsceneDisconnectReceivers;
                // The count and item lambdas close over the captured list objects, while read
                // re-reads the live field. Together the later check proves the field still points
                // to that list and that its entries are unchanged.
                CaptureReceivers(() => _control._knockDownReceivers, knockdown, () => knockdown.Count, index => knockdown[index]);
                CaptureReceivers(() => _control._cutsceneDisconnectReceivers, cutscene, () => cutscene.Count, index => cutscene[index]);

                // Activator slots are recorded by pointer, with null slots as IntPtr.Zero; for
                // example [A, null] becomes [A.Pointer, Zero], and a later non-null in slot 1
                // fails.
                Il2CppReferenceArray<ILayerBehaviourActivator> activators = _action._cachedFullBodyActivators;
                Require(activators != null && activators.Length <= 32, "The original seated full-body activators are unavailable.");
                IntPtr[] entries = new IntPtr[activators.Length];
                for (int index = 0; index < entries.Length; index++)
                {
                    ILayerBehaviourActivator activator = activators[index];
                    entries[index] = activator == null ? IntPtr.Zero : activator.Pointer;
                }

                _subscriptions.Add(() =>
                {
                    Require(Same(_action._cachedFullBodyActivators, activators), "Seated full-body activators changed.");
                    for (int index = 0; index < entries.Length; index++)
                    {
                        ILayerBehaviourActivator activator = activators[index];
                        IntPtr pointer = activator == null ? IntPtr.Zero : activator.Pointer;
                        Require(pointer == entries[index], "A seated full-body activator was replaced.");
                    }
                });
            }

            /// <summary>
            /// The action must occur exactly once, so a list holding it twice gives matches == 2
            /// and throws. The closure then re-checks the live field, the count and each slot
            /// pointer.
            /// </summary>
            private void CaptureReceivers(Func<Il2CppObjectBase> read, Il2CppObjectBase list, Func<int> count, Func<int, Il2CppObjectBase> item)
            {
                Require(list != null && !list.WasCollected && count() <= 32, "Seated action receiver list is unavailable.");
                IntPtr[] entries = new IntPtr[count()];
                int matches = 0;
                for (int index = 0; index < entries.Length; index++)
                {
                    Il2CppObjectBase entry = item(index);
                    entries[index] = entry == null ? IntPtr.Zero : entry.Pointer;
                    if (entries[index] == _action.Pointer)
                    {
                        matches++;
                    }
                }

                Require(matches == 1, "A seated action receiver must occur exactly once.");
                _subscriptions.Add(() =>
                {
                    Require(Same(read(), list) && count() == entries.Length, "Seated action receiver topology changed.");
                    for (int index = 0; index < entries.Length; index++)
                    {
                        Il2CppObjectBase entry = item(index);
                        IntPtr pointer = entry == null ? IntPtr.Zero : entry.Pointer;
                        Require(pointer == entries[index], "An original seated action receiver was replaced.");
                    }
                });
            }

            /// <summary>
            /// With held false it checks only identity, motor policy, subscriptions and clock
            /// ownership, which a paused or resumed rig both pass. With held true it also demands
            /// the exact paused pose and the original clocks.
            /// </summary>
            internal void RequireCurrent(bool held)
            {
                Require(
                    Live(_action) &&
                    _action.GetInstanceID() == _actionInstance &&
                    Same(_action._state, _state) &&
                    _state.IsConnected &&
                    Same(LocalPlayer.Transform, _root) &&
                    Same(_root.parent, _parent) &&
                    Same(LocalPlayer.FpCharacter, _character) &&
                    Same(LocalPlayer.AnimControl, _control) &&
                    Same(LocalPlayer.Stats, _stats) &&
                    Same(LocalPlayer.MainCamTr, _camera) &&
                    Same(LocalPlayer.Rigidbody, _body) &&
                    Same(LocalPlayer.Animator, _animator) &&
                    Same(LocalPlayer.MainRotator, _mainRotator) &&
                    Same(LocalPlayer.CamRotator, _camRotator) &&
                    Live(_camera) && Live(_root) && Live(_character) && Live(_control) && Live(_body) &&
                    Live(_animator) && Live(_mainRotator) && Live(_camRotator) && Live(_stats),
                    "Original seated rig, camera or action identity changed.");
                // Each enabled flag and body setting must equal its construction snapshot. A
                // pending Invoke on the character, control or action also fails, because it could
                // change the rig later.
                Require(
                    !_character.enabled &&
                    _character._isInMidAction &&
                    Same(_character._rigidbody, _body) &&
                    _body.isKinematic &&
                    !_body.useGravity &&
                    _body.constraints == _constraints &&
                    _body.interpolation == _interpolation &&
                    _body.collisionDetectionMode == _collisionMode &&
                    _control.enabled == _controlEnabled &&
                    _animator.enabled == _animatorEnabled &&
                    _mainRotator.enabled == _mainRotatorEnabled &&
                    _camRotator.enabled == _camRotatorEnabled &&
                    Same(_animator.runtimeAnimatorController, _animatorController) &&
                    _animator.applyRootMotion == _rootMotion &&
                    !_character.IsInvoking() &&
                    !_control.IsInvoking() &&
                    !_action.IsInvoking(),
                    "The original native seated motor/animation policy changed or has a pending invoke.");

                foreach (Action check in _subscriptions)
                {
                    check();
                }

                // Before Pause sets _speed and the clocks this block is skipped; afterwards the
                // clocks may equal the resumed values only while a Restore cycle is active.
                if (_attempted)
                {
                    bool clocksOwned =
                        (_animator.speed == 0f || _animator.speed == _speed) &&
                        (_state.InitializedTime == _initializedTime || (_restoring && _state.InitializedTime == _resumedInitializedTime)) &&
                        (_state.DriverStartTime == _driverStartTime || (_restoring && _state.DriverStartTime == _resumedDriverStartTime));
                    Require(clocksOwned, "The original seated animation or action clocks no longer belong to this hold.");
                }

                if (held)
                {
                    Require(
                        _attempted &&
                        _paused &&
                        !_restoring &&
                        _animator.speed == 0f &&
                        _root.position == _position &&
                        _root.rotation == _rotation &&
                        _root.localScale == _scale &&
                        _state.InitializedTime == _initializedTime &&
                        _state.DriverStartTime == _driverStartTime,
                        "The held original seated pose, animation clock or action clock changed.");
                }
            }

            /// <summary>
            /// A component matches only when both its pointer and its instance ID equal those of
            /// the action, character or control; null returns false.
            /// </summary>
            internal bool Owns(Component component)
            {
                if (component is null)
                {
                    return false;
                }

                IntPtr pointer = component.Pointer;
                int instance = component.GetInstanceID();
                return (pointer == _action.Pointer && instance == _actionInstance) ||
                    (pointer == _character.Pointer && instance == _characterInstance) ||
                    (pointer == _control.Pointer && instance == _controlInstance);
            }

            /// <summary>
            /// Every captured value passes through Finite before use. _attempted is set before the
            /// animator is touched, so the catch path's Rehold is not a no-op.
            /// </summary>
            internal void Pause()
            {
                Require(!_attempted, "Original seated rig hold is single-use.");
                RequireCurrent(false);
                _speed = Finite(_animator.speed);
                _pausedAt = Finite(Time.time);
                _initializedTime = Finite(_state.InitializedTime);
                _driverStartTime = Finite(_state.DriverStartTime);
                _position = _root.position;
                _rotation = _root.rotation;
                _scale = _root.localScale;
                _attempted = true;
                try
                {
                    _animator.speed = 0f;
                    _paused = true;
                    RequireCurrent(true);
                }
                catch
                {
                    // Puts speed 0 and the original clocks back and re-validates, then rethrows
                    // the original error.
                    Rehold();
                    throw;
                }
            }

            /// <summary>
            /// Never paused means no change. For example, paused at Time.time 100, restored at
            /// 103.5, with InitializedTime 40 and DriverStartTime 60, a driver resumes at 43.5 and
            /// 63.5; a passenger gets 43.5 and keeps 60.
            /// </summary>
            internal void Restore()
            {
                if (!_attempted)
                {
                    return;
                }

                RequireCurrent(false);
                Require(_animator.speed == 0f || _animator.speed == _speed, "Original seated animation speed no longer belongs to this hold.");
                // The held check and the elapsed computation run only on the first Restore of a
                // cycle; later calls reuse the stored resumed clocks.
                if (!_restoring)
                {
                    RequireCurrent(true);
                    float elapsed = Finite(Time.time - _pausedAt);
                    Require(elapsed >= 0f, "The seated action clock moved backwards.");
                    _resumedInitializedTime = Finite(_initializedTime + elapsed);
                    _resumedDriverStartTime = _driver ? Finite(_driverStartTime + elapsed) : _driverStartTime;
                    _restoring = true;
                }

                // Each clock must still be either the original or the resumed value, so a clock
                // moved by anything else stops the write.
                Require(_state.InitializedTime == _initializedTime || _state.InitializedTime == _resumedInitializedTime, "The retained seat initialization clock changed during release.");
                Require(_state.DriverStartTime == _driverStartTime || _state.DriverStartTime == _resumedDriverStartTime, "The retained driver clock changed during release.");
                _state.InitializedTime = _resumedInitializedTime;
                _state.DriverStartTime = _resumedDriverStartTime;
                Require(_state.InitializedTime == _resumedInitializedTime && _state.DriverStartTime == _resumedDriverStartTime, "Original seated action clocks did not resume.");
                _animator.speed = _speed;
                Require(_animator.speed == _speed, "Original seated animator did not resume.");
                _paused = false;
            }

            /// <summary>
            /// Returns to speed 0 and the original clocks from either the paused or the resumed
            /// state. It clears _restoring, so the next Restore recomputes elapsed from the first
            /// pause time; paused at 100, reheld, then restored at 110 gives 10.
            /// </summary>
            internal void Rehold()
            {
                if (!_attempted)
                {
                    return;
                }

                RequireCurrent(false);
                Require(_animator.speed == 0f || _animator.speed == _speed, "The original seated animator is no longer owned by this hold.");
                Require(_state.InitializedTime == _initializedTime || (_restoring && _state.InitializedTime == _resumedInitializedTime), "The retained initialization clock cannot be held again.");
                Require(_state.DriverStartTime == _driverStartTime || (_restoring && _state.DriverStartTime == _resumedDriverStartTime), "The retained driver clock cannot be held again.");
                _animator.speed = 0f;
                _state.InitializedTime = _initializedTime;
                _state.DriverStartTime = _driverStartTime;
                _paused = true;
                _restoring = false;
                RequireCurrent(true);
            }

            /// <summary>
            /// A null right side matches only a null left side. Otherwise both wrappers must be
            /// uncollected and share one native pointer.
            /// </summary>
            private static bool Same(Il2CppObjectBase left, Il2CppObjectBase right)
            {
                if (right is null)
                {
                    return left is null;
                }

                return !(left is null) && !left.WasCollected && !right.WasCollected && left.Pointer == right.Pointer;
            }
        }

        /// <summary>Single-use restore point for captured vehicle values.</summary>
        public sealed class InPlaceRestorePoint
        {
            /// <summary>
            /// Blocker bits in this mask reject a restore if they appear in either the captured or
            /// the current capture.
            /// </summary>
            private const VehiclePreservationBlockers UnrestorableBlockers = (VehiclePreservationBlockers)0x1E00;

            private readonly Binding _binding;
            private readonly VehicleValues _values;
            /// <summary>
            /// Set just before the first write, so a restore that has started is never attempted a
            /// second time.
            /// </summary>
            private bool _consumed;
            /// <summary>
            /// Cached only on success or after writes began; a rejection before that leaves the
            /// restore point usable for a retry.
            /// </summary>
            private VehiclePreservationResult _result;

            internal InPlaceRestorePoint(Binding binding, VehicleValues values)
            {
                _binding = binding;
                _values = values;
            }

            /// <summary>Restores captured values only after the binding still matches and the vehicle is frozen and inactive.</summary>
            public VehiclePreservationResult TryRestoreKnownValues()
            {
                // This early return happens before the try block, so _busy is not cleared here.
                if (!Enter())
                {
                    return Rejected("Restore requires the selected game thread without reentry.");
                }

                bool started = false;
                try
                {
                    RequireContext();
                    // A consumed point returns its cached outcome, either the success or the
                    // unconfirmed failure.
                    if (_consumed)
                    {
                        return _result;
                    }

                    Require(_binding.Matches(), "The captured attachment is no longer current; replacement restoration is unsupported.");
                    Require(_binding.Entity.isOwner, "Only the actual owner may restore network values.");
                    Require(
                        _binding.Entity.isFrozen && !_binding.Entity.gameObject.activeInHierarchy,
                        "Restore requires frozen Bolt state and an inactive vehicle hierarchy; caller must also suspend non-Unity writers.");

                    // A fresh capture is compared against the stored snapshot so that only values
                    // the code can write differ; save identity, references and sled storage must
                    // match.
                    VehicleValues current = Capture(_binding);
                    Require(((_values.Blockers | current.Blockers) & UnrestorableBlockers) == 0, "Occupied, unqualified connection, opaque storage-token or opaque save-data state cannot be restored.");
                    Require(_values.WorldItemSave == current.WorldItemSave && _values.StructureSaveId == current.StructureSaveId, "Save identity or save data changed. Registry transfer and save replay are not supported.");
                    Require(Equal(_values.References, current.References), "A vehicle reference changed; this operation never clears, resolves away or remaps references.");
                    if (_values.LogSled != null)
                    {
                        Require(Equal(_values.LogSled.StorageSlots, current.LogSled.StorageSlots) && Equal(_values.LogSled.SlotAvailability, current.LogSled.SlotAvailability), "Sled storage changed. Rewinding counts without restoring item instances and storage callbacks is unsupported.");
                    }

                    // Every current reference must carry network ID 0; any linked network object
                    // stops the restore.
                    foreach (VehicleReference reference in current.References)
                    {
                        Require(reference.NetworkId == 0UL, "Linked occupants, ghosts, translation controllers or supporting structures require lifecycle repair.");
                    }

                    ValidateRestoreShape(_binding, _values);
                    // Last check before commit: the binding must still match and no reentry may
                    // have happened during validation.
                    Require(_binding.Matches() && !_reentered, "Binding changed before restoration.");
                    _consumed = true;
                    started = true;

                    // A non-null Cart selects the cart path; otherwise the sled state and sled
                    // values are used.
                    if (_binding.Cart != null)
                    {
                        RestoreCart(_binding.Cart, _binding.CartState, _values.GolfCart);
                    }
                    else
                    {
                        RestoreSled(_binding.SledState, _values.LogSled);
                    }

                    // The binding and reentry checks repeat between the controller and body phases
                    // and again after them. A vehicle that becomes active or unfrozen mid-write
                    // ends as an unconfirmed failure.
                    Require(_binding.Matches() && !_reentered, "Binding changed after network/controller writes.");
                    RestoreBody(_binding.Body, _values.Body);
                    Require(_binding.Matches() && !_reentered && _binding.Entity.isFrozen && !_binding.Entity.gameObject.activeInHierarchy, "Vehicle resumed or changed during restoration.");

                    // The readback must equal the writable values and keep save and reference data
                    // unchanged. No rollback follows a mismatch; the cached failure only stops
                    // replay.
                    VehicleValues after = Capture(_binding);
                    Require(
                        SameWritable(_values, after) &&
                        _values.WorldItemSave == after.WorldItemSave &&
                        _values.StructureSaveId == after.StructureSaveId &&
                        Equal(_values.References, after.References) &&
                        (after.Blockers & (VehiclePreservationBlockers.LocalConnectionObserved | VehiclePreservationBlockers.LocalConnectionUnavailable | VehiclePreservationBlockers.OpaqueStorageToken | VehiclePreservationBlockers.OpaqueSaveData)) == 0,
                        "Known-value readback or untouched save/reference invariants did not match; no rollback or replay attempted.");
                    _result = new VehiclePreservationResult(
                        true,
                        true,
                        _values.Blockers,
                        "Known network/controller/body values restored in place. Vehicle remains inactive/frozen; full migration and lifecycle restoration remain unsupported.");
                    return _result;
                }
                catch (Exception error)
                {
                    VehiclePreservationResult failed = new VehiclePreservationResult(
                        started,
                        false,
                        _values.Blockers,
                        Failure(started ? "Vehicle restoration unconfirmed; do not replay" : "Vehicle restoration rejected", error));
                    if (started)
                    {
                        _result = failed;
                    }

                    return failed;
                }
                finally
                {
                    // Runs on every exit from the try block, including the cached-result return,
                    // so the Enter gate reopens.
                    _busy = false;
                }
            }

            /// <summary>
            /// Builds a not-started, not-succeeded result carrying the captured blockers; it is
            /// never cached.
            /// </summary>
            private VehiclePreservationResult Rejected(string detail)
            {
                return new VehiclePreservationResult(false, false, _values.Blockers, detail);
            }
        }

        internal sealed partial class Binding
        {
#pragma warning disable CS0649
            /// <summary>
            /// The restore path requires this entity to be owned, frozen and inactive in the
            /// hierarchy.
            /// </summary>
            internal readonly BoltEntity Entity;
            /// <summary>
            /// Its null check decides between the cart and the sled restore paths.
            /// </summary>
            internal readonly GolfCartController Cart;
            internal readonly LogSledController Sled;
            internal readonly ScrewStructureWithStorageMobile Mobile;
            /// <summary>
            /// State and body objects that receive the restored values; CartState pairs with the
            /// cart path and SledState with the sled path.
            /// </summary>
            internal readonly GolfCartState CartState;
            internal readonly ScrewStructureWithStorageMobileState SledState;
            internal readonly Rigidbody Body;
            internal readonly WorldItemSaver Saver;
            internal readonly int Prefab;
            internal readonly int StateType;
            internal readonly ulong Id;
            private readonly Bolt.Entity _backing;
            private readonly Bolt.NetworkState _state;
            private readonly Il2CppObjectBase _socket;
            private readonly int _thread;
            private readonly bool _server;
            private readonly bool _owner;
            private readonly IntPtr _source;
            private readonly IntPtr _controller;
            private readonly WorldItemState _saveState;
            private readonly Il2CppObjectBase _saveData;
#pragma warning restore CS0649
        }
    }
}
