/*
 * Snapshots a native traversal action (hang glider, golf cart seat, climb or zipline) bound to a
 * retained player rig, and later re-checks that the live game objects still match that snapshot.
 * Each public NativeBinding constructor first chains to the private one, which records the rig's
 * physics settings and every rig collider's enabled and trigger flags, then reads its
 * mode-specific components and throws if they are unusable. Matches compares the shared rig
 * snapshot first, then hands off to the climb or zipline binding, or checks the glider or cart
 * invariants, and returns false at the first mismatch.
 */
using System;
using Bolt;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Animations;

namespace Dortelio.Sons
{
    public sealed partial class PlayerClientMovement : IDisposable
    {
        public readonly partial record struct NativeModeKey : IEquatable<NativeModeKey>
        {
            /// <summary>
            /// Keys are equal only when all four fields match: the same mode and seat with a later
            /// TransitionSequence counts as a different key.
            /// </summary>
            public bool Equals(NativeModeKey other) =>
                Mode == other.Mode && TransitionSequence == other.TransitionSequence &&
                AnchorNetworkId == other.AnchorNetworkId && SeatIndex == other.SeatIndex;

            /// <summary>
            /// Outputs come in the same order as the equality fields, so callers can write var
            /// (mode, sequence, anchor, seat) = key.
            /// </summary>
            public void Deconstruct(out NativeMode Mode, out uint TransitionSequence,
                out ulong AnchorNetworkId, out int SeatIndex)
            {
                Mode = this.Mode;
                TransitionSequence = this.TransitionSequence;
                AnchorNetworkId = this.AnchorNetworkId;
                SeatIndex = this.SeatIndex;
            }
        }

        /// <summary>
        /// Carries the key together with the motion input, so the input is tied to one specific
        /// mode instance.
        /// </summary>
        public readonly record struct NativeInput(NativeModeKey Key, PlayerMotionInput Input,
            bool CartBoost, bool CartHandBrake, bool SeatSettled);

        public readonly record struct NativeState(NativeModeKey Key, PlayerMotionState Motion);

        /// <summary>
        /// Pairs a sequence number with a predicted pose and seat flag; Sent records whether this
        /// prediction has already gone out.
        /// </summary>
        private readonly record struct NativePrediction(uint Sequence, Vector3 Position,
            Quaternion Rotation, bool SeatSettled, bool Sent);

        /// <summary>
        /// Holds references read from one native action at bind time; the fields are readonly, so a
        /// changed game object is noticed by Matches rather than followed.
        /// </summary>
        private sealed class NativeBinding
        {
            internal readonly NativeModeKey Key;
            internal readonly Behaviour Action;
            internal readonly global::Sons.Gameplay.PlayerHangGliderAction Glider;
            internal readonly global::Sons.Gameplay.PlayerGolfCartAction Seat;
            internal readonly global::Sons.Gameplay.GolfCartController Cart;
            internal readonly ClimbBinding Climb;
            internal readonly ZiplineBinding Zipline;
            internal readonly Rigidbody MotionBody;
            internal readonly Collider[] Colliders;
            internal readonly Collider Obstacle;
            internal readonly ParentConstraint GuideConstraint;
            internal readonly Vector3 GuideTranslationOffset;
            private readonly Transform _guide, _glider, _seatEnd;
            private readonly global::Sons.Gameplay.GolfCartPlayerState _seatState;
            private readonly BoltEntity _driverGhost;
            private readonly IGolfCartState _driverGhostState;
            private readonly ulong _driverGhostId;
            /// <summary>
            /// Initialization frame and time are copied at bind time so that Matches can tell when
            /// the seat state has been initialized again.
            /// </summary>
            private readonly int _seatInitializedFrame;
            private readonly float _seatInitializedTime;
            private readonly RigPhysics _rigPhysics;
            private readonly RigPhysics _guidePhysics;
            private readonly Behaviour _obstacleProxy;
            /// <summary>
            /// Indexed in parallel with rig.Colliders as they stood when the binding was built.
            /// </summary>
            private readonly bool[] _colliderEnabled;
            private readonly bool[] _colliderTrigger;

            /// <summary>
            /// Driver mode reads the driver lerp factor; every other mode reads passenger A's
            /// factor, whatever the seat index. Only the cart constructor sets _seatState.
            /// </summary>
            internal float SeatLerp => Key.Mode == NativeMode.GolfCartDriver
                ? _seatState.DriverPositionLerpFactor
                : _seatState.PassengerAPositionLerpFactor;

            /// <summary>
            /// Records the glider's body, guide, obstacle and constraint, plus the constraint's
            /// first translation offset and the body's physics settings, so that Matches can demand
            /// they are unchanged.
            /// </summary>
            internal NativeBinding(NativeModeKey key, RetainedRig rig,
                global::Sons.Gameplay.PlayerHangGliderAction glider) : this(key, rig)
            {
                Action = Glider = glider;
                MotionBody = glider._rigidbody;
                _guide = glider._guideTransform; _glider = glider._hangGliderTransform;
                Obstacle = glider._obstacleCollider;
                _obstacleProxy = glider._obstacleTriggerProxy;
                GuideConstraint = glider._parentConstraint;
                GuideTranslationOffset = GuideConstraint.GetTranslationOffset(0);
                // The first argument is always true here, so the comparison in Matches depends
                // only on the body's own settings.
                _guidePhysics = new(true, MotionBody.isKinematic, MotionBody.detectCollisions,
                    MotionBody.useGravity, MotionBody.constraints, MotionBody.interpolation,
                    MotionBody.collisionDetectionMode);
                // The true argument includes inactive children; more than 16 colliders throws, and
                // the rest are copied into a managed array.
                Il2CppArrayBase<Collider> retained = MotionBody.GetComponentsInChildren<Collider>(true);
                if (retained.Length > 16) throw new InvalidOperationException("Too many native guide colliders.");
                Colliders = new Collider[retained.Length];
                for (int c = 0; c < Colliders.Length; c++) Colliders[c] = retained[c];
            }

            internal NativeBinding(NativeModeKey key, RetainedRig rig,
                global::Sons.Gameplay.PlayerGolfCartAction seat,
                global::Sons.Gameplay.GolfCartController cart) : this(key, rig)
            {
                Action = Seat = seat; Cart = cart;
                _seatState = seat._state; _seatInitializedFrame = _seatState.InitializedFrame;
                _seatInitializedTime = _seatState.InitializedTime;
                // Only the driver binds the cart's owned ghost entity; it must be alive, attached,
                // owned locally and carry an IGolfCartState, or construction throws.
                if (key.Mode == NativeMode.GolfCartDriver)
                {
                    _driverGhost = cart._ownedGolfCartGhostEntity;
                    if (!Alive(_driverGhost) || !_driverGhost.isAttached || !_driverGhost.isOwner ||
                        !_driverGhost.TryFindState<IGolfCartState>(out IGolfCartState state))
                        throw new InvalidOperationException("The original local driver ghost is unavailable.");
                    _driverGhostState = state;
                    _driverGhostId = _driverGhost.networkId.PackedValue;
                }
                Il2CppReferenceArray<Transform> ends = cart._playerLocatorEnds;
                // A seat index at or beyond the number of locator ends throws instead of binding.
                if (ends == null || key.SeatIndex >= ends.Length) throw new InvalidOperationException("Seat locator unavailable.");
                _seatEnd = ends[key.SeatIndex];
            }

            internal NativeBinding(NativeModeKey key, RetainedRig rig,
                ClimbBinding climb) : this(key, rig)
            {
                // Climb uses the rig's own animation behaviour and body; its live checks are left
                // to the climb binding.
                Action = rig.Animation; MotionBody = rig.Body; Climb = climb;
            }

            internal NativeBinding(NativeModeKey key, RetainedRig rig,
                ZiplineBinding zipline) : this(key, rig)
            {
                // Zipline moves the hook's rigidbody rather than the rig body.
                Action = zipline.Action; MotionBody = zipline.Hook._rigidbody; Zipline = zipline;
            }

            /// <summary>
            /// Starts at -1; nothing in this type updates it.
            /// </summary>
            internal int LastSeatFrame = -1;

            /// <summary>
            /// Runs before every public constructor body, so the rig snapshot exists before any
            /// mode-specific field is read.
            /// </summary>
            private NativeBinding(NativeModeKey key, RetainedRig rig)
            {
                Key = key;
                _rigPhysics = RigPhysics.Read(rig);
                _colliderEnabled = new bool[rig.Colliders.Length];
                _colliderTrigger = new bool[rig.Colliders.Length];
                for (int c = 0; c < rig.Colliders.Length; c++)
                { _colliderEnabled[c] = rig.Colliders[c].enabled; _colliderTrigger[c] = rig.Colliders[c].isTrigger; }
            }

            /// <summary>
            /// The action must still be alive, enabled, active and under the rig root, and the
            /// rig's physics and per-collider flags must equal the snapshot, before any
            /// mode-specific check runs.
            /// </summary>
            internal bool Matches(RetainedRig rig)
            {
                if (!Alive(Action) || !Action.enabled || !Action.gameObject.activeInHierarchy ||
                    !Action.transform.IsChildOf(rig.Root.transform) ||
                    _rigPhysics != RigPhysics.Read(rig)) return false;
                for (int c = 0; c < rig.Colliders.Length; c++)
                    if (!Alive(rig.Colliders[c]) || rig.Colliders[c].enabled != _colliderEnabled[c] ||
                        rig.Colliders[c].isTrigger != _colliderTrigger[c]) return false;
                // Only the success of TryRead matters here; the value it reads is discarded.
                if (Climb != null) return Climb.TryRead(rig, Key, out _);
                if (Zipline != null) return Zipline.Matches(rig, Key);
                // A glider still matches only while gliding with no obstacle hit, with the same
                // objects, a non-kinematic, unparented guide body at unit scale in the rig's
                // scene, and a constraint on the rig root that follows the guide at full weight on
                // all three axes. The offset must be finite, at most 10 units long (sqrMagnitude
                // no more than 100), and exactly equal to the stored one.
                if (Glider != null)
                {
                    return Glider._isGliding && !Glider._hasHitObstacle && Alive(_glider) && Alive(_guide) &&
                        Same(Glider._hangGliderTransform, _glider) &&
                        Same(Glider._guideTransform, _guide) && Same(Glider._rigidbody, MotionBody) &&
                        Alive(MotionBody) && !MotionBody.isKinematic &&
                        Same(MotionBody.transform, _guide) && _guide.parent == null &&
                        UnitScale(_guide.lossyScale) &&
                        MotionBody.gameObject.scene.handle == rig.Root.scene.handle &&
                        _guidePhysics == new RigPhysics(true, MotionBody.isKinematic,
                            MotionBody.detectCollisions, MotionBody.useGravity, MotionBody.constraints,
                            MotionBody.interpolation, MotionBody.collisionDetectionMode) &&
                        Alive(Obstacle) && Same(Glider._obstacleCollider, Obstacle) && Obstacle.enabled &&
                        Obstacle.gameObject.activeInHierarchy && Obstacle.transform.IsChildOf(rig.Root.transform) &&
                        Alive(_obstacleProxy) && Same(Glider._obstacleTriggerProxy, _obstacleProxy) &&
                        _obstacleProxy.enabled &&
                        Alive(GuideConstraint) && Same(Glider._parentConstraint, GuideConstraint) &&
                        Same(GuideConstraint.transform, rig.Root.transform) &&
                        GuideConstraint.enabled && GuideConstraint.constraintActive &&
                        GuideConstraint.weight == 1f && GuideConstraint.sourceCount == 1 &&
                        Same(GuideConstraint.GetSource(0).sourceTransform, _guide) &&
                        GuideConstraint.GetSource(0).weight == 1f &&
                        GuideConstraint.translationAxis == (Axis.X | Axis.Y | Axis.Z) &&
                        Finite(GuideTranslationOffset) && GuideTranslationOffset.sqrMagnitude <= 100f &&
                        Exact(GuideConstraint.GetTranslationOffset(0), GuideTranslationOffset);
                }

                // The remaining case is a cart seat: the cart entity must still carry the key's
                // anchor network id, and the seat state must be the same object, still connected
                // to this cart at this slot, with unchanged initialization frame and time.
                if (!Alive(Seat) || !Alive(Cart) || !Alive(Cart.entity) ||
                    !Cart.entity.isAttached || Cart.entity.networkId.PackedValue != Key.AnchorNetworkId ||
                    !Same(Seat._state, _seatState) || !Live(_seatState) || !_seatState.IsConnected ||
                    !Alive(_seatState.Definition) ||
                    !Same(_seatState.ConnectedGolfCartController, Cart) ||
                    _seatState.ConnectedSlotIndex != Key.SeatIndex ||
                    _seatState.InitializedFrame != _seatInitializedFrame ||
                    _seatState.InitializedTime != _seatInitializedTime ||
                    !Alive(_seatEnd) || !_seatEnd.IsChildOf(Cart.transform) ||
                    !UnitScale(Cart.transform.lossyScale)) return false;
                Il2CppReferenceArray<Transform> ends = Cart._playerLocatorEnds;
                Il2CppReferenceArray<global::Sons.Gameplay.IGolfCartAction> actions = Cart._localConnectedActions;
                Il2CppStructArray<bool> slots = Cart._isLocalConnectedSlots;
                // The lerp factor must lie between 0 and 1, and the seat's locator end must be the
                // transform bound at construction.
                if (!Range(SeatLerp, 0f, 1f) || ends == null || Key.SeatIndex >= ends.Length ||
                    !Same(ends[Key.SeatIndex], _seatEnd)) return false;
                // A driver must be the cart's local driver action, and a passenger must be the
                // local action at its seat index; in both cases the local-connected slot flag must
                // be set.
                if (!((Key.Mode == NativeMode.GolfCartDriver
                            ? Same(Cart._localPlayerDriverAction, Seat)
                            : actions != null && Key.SeatIndex < actions.Length &&
                                Same(actions[Key.SeatIndex], Seat)) && slots != null &&
                        Key.SeatIndex < slots.Length && slots[Key.SeatIndex])) return false;
                // Passengers end by checking that their slot holds the local player's entity;
                // drivers hand off to the ghost checks.
                return Key.Mode == NativeMode.GolfCartDriver
                    ? DriverGhostMatches()
                    : Same(Cart.GetConnectedSlot(Key.SeatIndex), TheForest.Utils.LocalPlayer.Entity);
            }

            /// <summary>
            /// The ghost must be alive, attached and owned, keep the bound network id, still be the
            /// cart's owned ghost, occupy the seat slot and keep the same state object. That
            /// state's slot 0 must name the local player's network id.
            /// </summary>
            private bool DriverGhostMatches()
            {
                if (!Alive(_driverGhost) || !_driverGhost.isAttached || !_driverGhost.isOwner) return false;
                if (_driverGhost.networkId.PackedValue != _driverGhostId ||
                    !Same(Cart._ownedGolfCartGhostEntity, _driverGhost) ||
                    !Same(Cart.GetConnectedSlot(Key.SeatIndex), _driverGhost) || !Live(_driverGhostState) ||
                    !Same(_driverGhost.GetState<IGolfCartState>(), _driverGhostState)) return false;
                return _driverGhostState.ConnectedSlots.GetValueNetworkId(0).PackedValue ==
                    TheForest.Utils.LocalPlayer.Entity.networkId.PackedValue;
            }
        }

        private readonly partial record struct RigPhysics : IEquatable<RigPhysics>
        {
            /// <summary>
            /// Positional constructor for the snapshot; Matches compares two snapshots with ==, so
            /// every stored field takes part.
            /// </summary>
            public RigPhysics(bool CharacterEnabled, bool Kinematic, bool Collisions, bool Gravity,
                RigidbodyConstraints Constraints, RigidbodyInterpolation Interpolation,
                CollisionDetectionMode CollisionMode)
            {
                this.CharacterEnabled = CharacterEnabled;
                this.Kinematic = Kinematic;
                this.Collisions = Collisions;
                this.Gravity = Gravity;
                this.Constraints = Constraints;
                this.Interpolation = Interpolation;
                this.CollisionMode = CollisionMode;
            }

            /// <summary>
            /// Init-only, so a snapshot cannot change after it is taken.
            /// </summary>
            public bool CharacterEnabled { get; init; }
            public bool Kinematic { get; init; }
            public bool Collisions { get; init; }
            public bool Gravity { get; init; }
            public RigidbodyConstraints Constraints { get; init; }
            public RigidbodyInterpolation Interpolation { get; init; }
        }
    }
}
