/*
 * Keeps one server-side writer per player rigidbody that moves that body while the player rides a
 * sled. TryEnter or TryBind validate the carrier and register the instance in the static Writers
 * map. During Update, TryUpdate steps the capsule resize for entry or exit and then applies
 * steering. During FixedUpdate, TryFixedStep applies orientation, forces, friction and terrain
 * clamping. TryBeginExit, TryUpdateTransition and TryCompleteExit then shrink the capsule back and
 * restore the captured material. Each mutating call checks Current() before and after it writes,
 * and any failure goes through Fail, which retires the instance and unregisters it.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace Dortelio.Sons;

public sealed class PlayerSledAuthority
{
    /// <summary>
    /// Keyed by the rigidbody's native pointer. TryBindCore refuses to bind while a key is present,
    /// so a body has at most one registered authority, and Retire removes the entry only when it
    /// still maps to the retiring instance.
    /// </summary>
    private static readonly Dictionary<IntPtr, PlayerSledAuthority> Writers = new();

    private readonly PlayerBridge _bridge;
    private readonly PlayerCarrier _carrier;
    private readonly BoltEntity _entity;
    private readonly Rigidbody _body;
    private readonly CapsuleCollider _capsule;
    private readonly Transform _root;
    private readonly Transform _sled;
    /// <summary>
    /// This is the collider's sharedMaterial, edited in place. Any other collider sharing this
    /// asset sees the same friction and bounce writes until TryCompleteExit restores the values
    /// captured in the constructor.
    /// </summary>
    private readonly PhysicMaterial _material;
    private readonly PlayerSledProfile _profile;
    private readonly int _entityId;
    private readonly int _sledId;

    public PlayerSledPhase Phase { get; private set; } = PlayerSledPhase.Riding;
    public PlayerSledState State { get; private set; }
    /// <summary>
    /// An absolute Time.time value. State.StopTimeRemaining holds the relative form, and
    /// TryCaptureState, TryReadMotorState and TryFixedStep convert between the two.
    /// </summary>
    private float _stopDeadline;
    /// <summary>
    /// The expected radius, height and center are what Current() compares the live capsule against,
    /// so a write from anywhere else invalidates the binding. Radius is always compared; height and
    /// center are compared only while _tracksGeometry is set.
    /// </summary>
    private float _expectedRadius;
    /// <summary>
    /// Fraction from 0 to 1 of the entry or exit capsule resize. The constructor sets it to 1,
    /// meaning no resize is pending.
    /// </summary>
    private float _capsuleProgress;
    private float _expectedHeight;
    private Vector3 _expectedCenter;
    private bool _tracksGeometry;
    /// <summary>
    /// The non-riding endpoints of the capsule resize: the standing values on entry, and standing
    /// or crouching values on exit depending on remainCrouched.
    /// </summary>
    private float _standingHeight;
    private float _standingCenterY;
    private readonly float _staticFriction;
    private readonly float _dynamicFriction;
    private readonly float _bounciness;
    private readonly PhysicMaterialCombine _frictionCombine;
    private readonly PhysicMaterialCombine _bounceCombine;
    public bool StopRequested { get; private set; }
    public bool IsRetired => _retired;
    public string? FailureReason { get; private set; }
    private bool _retired;
    /// <summary>
    /// The thread that built the instance. Every public operation except the static factories
    /// returns false or does nothing when it is called from another thread.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;
    /// <summary>
    /// The motor gate checked by TryUpdate. An instance bound through TryBind has no geometry
    /// tracking, so it also requires the capsule to already sit at the profile's primary height and
    /// center.
    /// </summary>
    public bool IsCurrentForMotor
    {
        get
        {
            if (_retired || Environment.CurrentManagedThreadId != _thread)
                return false;
            try
            {
                return Current() &&
                       (_tracksGeometry ||
                        (_capsule.height == _profile.PrimaryHeight &&
                         _capsule.center.Equals(new Vector3(0f, _profile.PrimaryCenterY, 0f))));
            }
            catch
            {
                return false;
            }
        }
    }
    /// <summary>
    /// NaN makes the first "timestamp &lt;= last" test false, so the first call passes. After that
    /// each timestamp must strictly increase, which allows one physics step, one steering step and
    /// one transition step per distinct clock value.
    /// </summary>
    private double _lastPhysicsTime = double.NaN;
    private double _lastSteeringTime = double.NaN;
    private double _lastTransitionTime = double.NaN;

    /// <summary>
    /// Reads every reference from the carrier once, so Current() can later detect a swapped body,
    /// collider or transform. It also snapshots the material so it can be restored on exit.
    /// </summary>
    private PlayerSledAuthority(PlayerBridge bridge, PlayerCarrier carrier, Transform sledTransform, PlayerSledProfile profile, PlayerSledState state)
    {
        _bridge = bridge;
        _carrier = carrier;
        _entity = carrier.Entity;
        _entityId = _entity.GetInstanceID();
        _body = carrier.Body;
        _capsule = carrier.PrimaryCollider;
        _material = _capsule.sharedMaterial!;
        _expectedRadius = _capsule.radius;
        _expectedHeight = _capsule.height;
        _expectedCenter = _capsule.center;
        _capsuleProgress = 1f;
        _staticFriction = _material.staticFriction;
        _dynamicFriction = _material.dynamicFriction;
        _bounciness = _material.bounciness;
        _frictionCombine = _material.frictionCombine;
        _bounceCombine = _material.bounceCombine;
        _root = _body.transform;
        _sled = sledTransform;
        _sledId = sledTransform.GetInstanceID();
        _profile = profile;
        State = state;
        // For example, StopTimeRemaining 0.5 at Time.time 100 gives a deadline of 100.5.
        _stopDeadline = Time.time + state.StopTimeRemaining;
    }

    /// <summary>
    /// Binds straight into the Riding phase. Because entering is false, the capsule radius must
    /// already equal profile.PlayerColliderRadius.
    /// </summary>
    public static bool TryBind(PlayerBridge bridge, PlayerCarrier carrier, Transform sledTransform,
        PlayerSledProfile profile, PlayerSledState state, out PlayerSledAuthority? authority, out string detail)
    {
        return TryBindCore(
            bridge,
            carrier,
            sledTransform,
            profile,
            state,
            false,
            out authority,
            out detail);
    }

    /// <summary>
    /// Shared by TryBind and TryEnter. It refuses to run inside a fixed step, so binding happens on
    /// the Update side. The sled must be a strict descendant of the body's transform, because
    /// steering rotates the root around the sled. When entering, the radius check is skipped
    /// because TryEnter sets the radius right after binding.
    /// </summary>
    private static bool TryBindCore(PlayerBridge bridge, PlayerCarrier carrier, Transform sledTransform,
        PlayerSledProfile profile, PlayerSledState state, bool entering, out PlayerSledAuthority? authority, out string detail)
    {
        authority = null;
        detail = "An admitted rider, active carrier and exclusive movement routing are required.";
        if (!Dortelio.Loader.GameBuild.IsRecognized || bridge?.IsServer != true || !bridge.IsGameplayActive ||
            carrier is not { IsCurrentForMotor: true, IsPhysicsActive: true } ||
            !PlayerSled.Valid(profile) || !PlayerSled.Valid(state) || Time.inFixedTimeStep)
            return false;
        try
        {
            if (!PlayerSled.Alive(carrier.Body) || !PlayerSled.Alive(carrier.PrimaryCollider) || !PlayerSled.Alive(sledTransform) ||
                !PlayerSled.Alive(carrier.PrimaryCollider.sharedMaterial) || PlayerSled.Same(sledTransform, carrier.Body.transform) ||
                !sledTransform.IsChildOf(carrier.Body.transform) ||
                (!entering &&
                 carrier.PrimaryCollider.radius != profile.PlayerColliderRadius) || Writers.ContainsKey(carrier.Body.Pointer))
                return false;
            // The candidate is checked for currency and finite snapshot values before it
            // subscribes to bridge.Retired or enters Writers. A rejected candidate therefore
            // leaves no handler and no map entry behind.
            var candidate = new PlayerSledAuthority(bridge, carrier, sledTransform, profile, state);
            if (!candidate.Current() || !float.IsFinite(candidate._stopDeadline) || !float.IsFinite(candidate._staticFriction) ||
                !float.IsFinite(candidate._dynamicFriction) || !float.IsFinite(candidate._bounciness))
                return false;
            bridge.Retired += candidate.Retire;
            Writers.Add(carrier.Body.Pointer, candidate);
            authority = candidate;
            detail = "Riding writer bound; no camera or native controller was invoked.";
            return true;
        }
        catch (Exception exception)
        {
            detail = "Sled binding failed (" + exception.GetType().Name + ").";
            return false;
        }
    }

    /// <summary>
    /// Entry requires the profile's primary height and center to equal the crouching geometry, and
    /// its radius to equal RidingRadius. The animation must carry the shell-ride tag and must not
    /// already be in the shell-ride-to-idle state.
    /// </summary>
    public static bool TryEnter(PlayerBridge bridge, PlayerCarrier carrier, Transform sledTransform,
        PlayerSledProfile profile, PlayerNativeCapsuleProfile geometry, PlayerSledState previousState,
        PlayerSledEnvironment environment, out PlayerSledAuthority? authority, out string detail)
    {
        authority = null;
        detail = "A server-admitted shell-ride entry with an exclusive single-capsule motor is required.";
        if (!ValidGeometry(geometry) || !PlayerSled.Valid(environment) || !PlayerSled.Valid(previousState) ||
            profile.PlayerColliderRadius != PlayerSled.RidingRadius || profile.PrimaryHeight != geometry.CrouchingHeight ||
            profile.PrimaryCenterY != geometry.CrouchingCenter.y ||
            environment.BaseStateTagHash != global::Sons.Animation.AnimationHashes.shellRideHash ||
            environment.BaseStateShortNameHash == global::Sons.Animation.AnimationHashes.shellRideToIdleHash)
            return false;
        try
        {
            if (carrier is null || !PlayerSled.Alive(carrier.Body) || !PlayerSled.Alive(carrier.PrimaryCollider) ||
                carrier.PrimaryCollider.radius != geometry.Radius ||
                !PlayerSled.Finite(carrier.Body.position))
                return false;
            // The entry state clears ForceStop and grants a 0.5 second stop grace.
            // StartedBelowTerrain records whether terrain lies above the body; for example,
            // terrain 10.2 against body y 10.0 gives true, and the terrain lift in later steps is
            // then skipped.
            var entryState = previousState with
            {
                ForceStop = false,
                StopTimeRemaining = 0.5f,
                StartedBelowTerrain = environment.TerrainSurfaceHeight > carrier.Body.position.y
            };
            if (!TryBindCore(bridge, carrier, sledTransform, profile, entryState, true, out authority, out detail))
                return false;
            // These fields are set after binding. _expectedRadius is updated before the collider
            // radius changes, so the following Current() check compares against the new value.
            authority!._standingHeight = geometry.StandingHeight;
            authority._standingCenterY = geometry.StandingCenter.y;
            authority.Phase = PlayerSledPhase.Entering;
            authority._tracksGeometry = true;
            authority._capsuleProgress = 0f;
            authority._expectedRadius = PlayerSled.RidingRadius;
            authority._capsule.radius = PlayerSled.RidingRadius;
            if (!authority.Current())
                return authority.Fail("Sled entry lost its carrier after changing radius.", out detail);
            detail = "Server sled entry started; advance capsule transition during Update and riding physics during FixedUpdate.";
            return true;
        }
        catch (Exception exception)
        {
            detail = "Sled entry failed (" + exception.GetType().Name + ").";
            // If binding had already succeeded, Fail retires the authority and returns false.
            // Otherwise no instance exists and the result is simply false.
            return authority?.Fail(detail, out detail) ?? false;
        }
    }

    /// <summary>
    /// Both centers must lie on the capsule's vertical axis. The crouching height must be at least
    /// twice the larger of the native and riding radii, so a capsule at either radius has a height
    /// no smaller than its diameter. Standing may not be shorter than crouching.
    /// </summary>
    private static bool ValidGeometry(PlayerNativeCapsuleProfile profile) =>
        float.IsFinite(profile.Radius) && profile.Radius > 0f &&
        float.IsFinite(profile.StandingHeight) && float.IsFinite(profile.CrouchingHeight) &&
        profile.StandingHeight >= profile.CrouchingHeight &&
        profile.CrouchingHeight >= 2f * MathF.Max(profile.Radius, PlayerSled.RidingRadius) &&
        PlayerSled.Finite(profile.StandingCenter) && PlayerSled.Finite(profile.CrouchingCenter) &&
        profile.StandingCenter.x == 0f && profile.StandingCenter.z == 0f &&
        profile.CrouchingCenter.x == 0f && profile.CrouchingCenter.z == 0f;


    /// <summary>
    /// Only available in the Riding phase. The remaining stop time is computed from the absolute
    /// deadline, so it can be negative once the deadline has passed; PlayerSled.Valid decides
    /// whether that state is accepted.
    /// </summary>
    public bool TryCaptureState(out PlayerSledState state)
    {
        state = default;
        if (_retired || Environment.CurrentManagedThreadId != _thread || Phase != PlayerSledPhase.Riding)
            return false;
        try
        {
            if (!Current())
                return false;
            var captured = State with { StopTimeRemaining = _stopDeadline - Time.time };
            if (!PlayerSled.Valid(captured))
                return false;
            state = captured;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Allowed while entering or riding. The ForceStop flag makes TryFixedStep set canPropel to
    /// false, which drops both the dry force and the water velocity flattening.
    /// </summary>
    public bool TryRequestStop()
    {
        if (_retired || Environment.CurrentManagedThreadId != _thread ||
            Phase is PlayerSledPhase.Exiting or PlayerSledPhase.Exited)
            return false;
        try
        {
            if (!Current())
                return false;
            State = State with { ForceStop = true };
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Update-only and limited to one call per Time.timeAsDouble value. The turn is applied by
    /// rotating the body's root transform about world up through the sled's position, so the root
    /// swings around the sled pivot.
    /// </summary>
    public bool TryUpdateSteering(float horizontal, out string detail)
    {
        detail = "Sled steering requires a current server actor and a fresh Update boundary.";
        if (_retired || Environment.CurrentManagedThreadId != _thread || Time.inFixedTimeStep ||
            Phase is PlayerSledPhase.Exiting or PlayerSledPhase.Exited)
            return false;
        try
        {
            double timestamp = Time.timeAsDouble;
            if (!Current() || !double.IsFinite(timestamp) || timestamp <= _lastSteeringTime ||
                !PlayerSled.TryAdvanceSteering(State, horizontal, Time.deltaTime, out var nextState, out var rotation))
                return false;
            var center = _sled.position;
            if (!PlayerSled.Finite(center))
                return false;
            // The timestamp is recorded before any pose write. A step that fails after this point
            // is therefore not retried within the same frame.
            _lastSteeringTime = timestamp;
            if (rotation != 0f)
                _root.RotateAround(center, Vector3.up, rotation);
            State = nextState;
            if (!Current() || !PlayerSled.Finite(_root.position) || !PlayerSled.Finite(_root.rotation))
                return Fail("Sled steering changed an invalid actor binding or pose.", out detail);
            detail = "Actor-local sled steering applied.";
            return true;
        }
        catch (Exception exception)
        {
            return Fail("Sled steering failed (" + exception.GetType().Name + ").", out detail);
        }
    }

    /// <summary>
    /// Physics-side step. It is also accepted in the Entering phase, and on every step it sets the
    /// capsule to the primary height and center. Every derived value is computed and checked for
    /// finiteness before the first write, so a rejected step changes nothing.
    /// </summary>
    public bool TryFixedStep(PlayerSledEnvironment environment, out string detail)
    {
        detail = "A current riding actor and qualified per-actor environment are required.";
        if (_retired || Environment.CurrentManagedThreadId != _thread || !Time.inFixedTimeStep ||
            Phase is PlayerSledPhase.Exiting or PlayerSledPhase.Exited || !PlayerSled.Valid(environment) ||
            environment.BaseStateTagHash != global::Sons.Animation.AnimationHashes.shellRideHash ||
            environment.BaseStateShortNameHash == global::Sons.Animation.AnimationHashes.shellRideToIdleHash)
            return false;
        try
        {
            double timestamp = Time.fixedTimeAsDouble;
            float delta = Time.deltaTime;
            if (!Current() || !double.IsFinite(timestamp) || timestamp <= _lastPhysicsTime ||
                !float.IsFinite(delta) || delta <= 0f || !float.IsFinite(Time.time))
                return false;
            var sledPosition = _sled.position;
            var rootPosition = _root.position;
            var velocity = _body.velocity;
            var currentRotation = _sled.rotation;
            if (!PlayerSled.Finite(sledPosition) || !PlayerSled.Finite(rootPosition) || !PlayerSled.Finite(velocity) ||
                !PlayerSled.Finite(currentRotation))
                return false;
            Vector3 normal = Vector3.up;
            float slope = 0f;
            // The ray starts 0.5 above the sled and travels 2, so it finds ground up to 1.5 below
            // the sled. The slope is the angle between the ground normal and the root's forward,
            // minus 90, divided by 30, clamped to [-1, 1]. Flat ground gives 0. Facing up a 15
            // degree incline gives (105 - 90) / 30 = 0.5, and facing down it gives -0.5.
            if (Physics.Raycast(sledPosition + Vector3.up * 0.5f, Vector3.down, out var hit, 2f, _profile.GroundLayerMask, QueryTriggerInteraction.Ignore))
            {
                normal = hit.normal;
                if (!PlayerSled.Finite(normal) || normal.sqrMagnitude < 0.0001f)
                    return false;
                slope = Mathf.Clamp((Vector3.Angle(normal, _root.forward) - 90f) / 30f, -1f, 1f);
            }
            // In water the sled aligns to world up regardless of the hit.
            if (environment.InWater)
                normal = Vector3.up;
            // The cross product of the sled's right axis and the surface normal gives a forward
            // vector lying in the surface. The rotation then moves a fraction delta * 5 toward it
            // each step; with delta 0.02 that is 0.1.
            var orientationForward = Vector3.Cross(_sled.right, normal);
            if (!PlayerSled.Finite(orientationForward) || orientationForward.sqrMagnitude < 0.0001f)
                return false;
            var rotation = Quaternion.Lerp(currentRotation, Quaternion.LookRotation(orientationForward, normal), delta * 5f);
            var force = Vector3.zero;
            // Propulsion requires the actor to be between 1 below and 0.6 above the terrain, and
            // no forced stop.
            bool canPropel = environment.HeightFromTerrain < 0.6f && environment.HeightFromTerrain > -1f && !State.ForceStop;
            bool dry = canPropel && !environment.InWater;
            if (dry)
                force = PlayerSled.DryForce(velocity, rotation * Vector3.forward, rotation * Vector3.right, normal, slope);
            // If the squared movement speed is at least 0.64 (a speed of about 0.8), the deadline
            // is pushed to now + 0.6. Otherwise it stays, so the rider gets 0.6 seconds of slow
            // motion before StopRequested latches.
            float nextStopDeadline = environment.SpeedSquaredFromDeltaPosition >= 0.64000005f ? Time.time + 0.6f : _stopDeadline;
            float friction = environment.InSnow ? 0.15f : 0.4f;
            // Friction eases toward 0.15 on snow or 0.4 elsewhere at a rate of delta * 0.5 per
            // step. For example, 0.6 toward 0.4 with delta 0.02 gives 0.598.
            float nextStaticFriction = Mathf.Lerp(_material.staticFriction, friction, delta * 0.5f);
            float nextDynamicFriction = Mathf.Lerp(_material.dynamicFriction, friction, delta * 0.5f);
            bool jumping = environment.JumpingTimer > 3f;
            if (!PlayerSled.Finite(force) || !PlayerSled.Finite(rotation) || !float.IsFinite(nextStopDeadline) ||
                !float.IsFinite(nextStaticFriction) || !float.IsFinite(nextDynamicFriction))
                return false;
            _lastPhysicsTime = timestamp;
            _sled.rotation = rotation;
            _expectedHeight = _profile.PrimaryHeight;
            _expectedCenter = new Vector3(0f, _profile.PrimaryCenterY, 0f);
            _capsule.height = _profile.PrimaryHeight;
            _capsule.center = _expectedCenter;
            _material.staticFriction = nextStaticFriction;
            _material.dynamicFriction = nextDynamicFriction;
            _material.frictionCombine = PhysicMaterialCombine.Multiply;
            // When the jumping timer exceeds 3, bounce is zeroed and multiplied. Otherwise the
            // material bounces at 0.9 with averaging.
            _material.bounceCombine = jumping ? PhysicMaterialCombine.Multiply : PhysicMaterialCombine.Average;
            _material.bounciness = jumping ? 0f : 0.9f;
            if (dry)
                _body.AddForce(force, ForceMode.Force);
            else if (canPropel && environment.InWater)
                _body.velocity = new Vector3(velocity.x, 0f, velocity.z);
            _body.useGravity = !environment.InWater;
            // Lifts the root onto the terrain surface when it has sunk below it, unless the ride
            // began below terrain.
            if (!State.StartedBelowTerrain && environment.TerrainSurfaceHeight > rootPosition.y)
                _root.position = new Vector3(rootPosition.x, environment.TerrainSurfaceHeight, rootPosition.z);
            _stopDeadline = nextStopDeadline;
            // This latch only ever turns on. Nothing in this class clears StopRequested, and
            // TryBeginExit also sets it.
            StopRequested |= Time.time > nextStopDeadline;
            State = State with { StopTimeRemaining = nextStopDeadline - Time.time };
            if (!Current() || !PlayerSled.Finite(_root.position) || !PlayerSled.Finite(_sled.rotation))
                return Fail("Sled physics changed an invalid actor binding or pose.", out detail);
            detail = environment.InWater ? "Wet actor-local sled motion applied." : "Dry actor-local sled motion applied.";
            return true;
        }
        catch (Exception exception)
        {
            return Fail("Sled physics failed (" + exception.GetType().Name + ").", out detail);
        }
    }

    /// <summary>
    /// Every public operation checks this before touching the body and again after writing. It
    /// requires the bridge to still target this exact entity, every cached reference to match the
    /// carrier, the capsule to match the expected geometry, and the body to be a live, colliding,
    /// non-kinematic member of the default, auto-simulated physics scene.
    /// </summary>
    private bool Current()
    {
        return !_retired && _bridge.IsServer && _bridge.IsGameplayActive &&
               _carrier.IsCurrentForMotor && _carrier.IsPhysicsActive &&
               _bridge.TryReadCurrentTarget(out BoltEntity? current) && PlayerSled.Same(current, _entity) &&
               _entity.GetInstanceID() == _entityId && PlayerSled.Same(_carrier.Body, _body) &&
               PlayerSled.Same(_carrier.PrimaryCollider, _capsule) &&
               PlayerSled.Same(_carrier.Body.transform, _root) && PlayerSled.Same(_capsule.attachedRigidbody, _body) &&
               PlayerSled.Same(_capsule.sharedMaterial, _material) && _capsule.radius == _expectedRadius &&
               (!_tracksGeometry ||
                (_capsule.height == _expectedHeight && _capsule.center.Equals(_expectedCenter))) &&
               PlayerSled.Alive(_sled) && _sled.GetInstanceID() == _sledId && _sled.IsChildOf(_root) &&
               _entity.gameObject.activeInHierarchy && _capsule.enabled && !_capsule.isTrigger &&
               !_body.isKinematic && _body.detectCollisions && Physics.autoSimulation &&
               _entity.gameObject.scene.GetPhysicsScene() == Physics.defaultPhysicsScene;
    }

    /// <summary>
    /// Stores the reason for FailureReason and retires the instance. It returns false so callers
    /// can return its result directly.
    /// </summary>
    private bool Fail(string reason, out string detail)
    {
        detail = FailureReason = reason;
        Retire();
        return false;
    }

    /// <summary>
    /// Also subscribed to bridge.Retired. It is idempotent and ignored on foreign threads. It does
    /// not restore the capsule, gravity or material; only TryCompleteExit restores the material.
    /// </summary>
    public void Retire()
    {
        if (_retired || Environment.CurrentManagedThreadId != _thread)
            return;
        _retired = true;
        _bridge.Retired -= Retire;
        if (Writers.TryGetValue(_body.Pointer, out var active) && ReferenceEquals(active, this))
            Writers.Remove(_body.Pointer);
    }

    /// <summary>
    /// Accepted only once the animation has left the shell-ride tag or reached the
    /// shell-ride-to-idle state. The crouching geometry must still match the riding profile.
    /// </summary>
    public bool TryBeginExit(PlayerNativeCapsuleProfile geometry, bool remainCrouched,
        PlayerSledEnvironment environment, out string detail)
    {
        detail = "An admitted exit animation and clearance-approved return capsule are required.";
        if (_retired || Environment.CurrentManagedThreadId != _thread || Time.inFixedTimeStep ||
            Phase is PlayerSledPhase.Exiting or PlayerSledPhase.Exited ||
            !ValidGeometry(geometry) || !PlayerSled.Valid(environment) ||
            geometry.CrouchingHeight != _profile.PrimaryHeight ||
            geometry.CrouchingCenter.y != _profile.PrimaryCenterY ||
            (environment.BaseStateTagHash == global::Sons.Animation.AnimationHashes.shellRideHash &&
             environment.BaseStateShortNameHash != global::Sons.Animation.AnimationHashes.shellRideToIdleHash))
            return false;
        try
        {
            if (!Current())
                return false;
            // The exit endpoint is either crouching or standing, depending on remainCrouched.
            _standingHeight = remainCrouched ? geometry.CrouchingHeight : geometry.StandingHeight;
            _standingCenterY = remainCrouched ? geometry.CrouchingCenter.y : geometry.StandingCenter.y;
            _capsuleProgress = 0f;
            // Starts tracking from the capsule's current height and center so the Current() check
            // passes. The Exiting phase then blocks TryFixedStep and steering, which stops further
            // forces on the body.
            _expectedHeight = _capsule.height;
            _expectedCenter = _capsule.center;
            _tracksGeometry = true;
            Phase = PlayerSledPhase.Exiting;
            StopRequested = true;
            _expectedRadius = geometry.Radius;
            _capsule.radius = geometry.Radius;
            _body.useGravity = true;
            if (!Current())
                return Fail("Sled exit lost its carrier after restoring radius/gravity.", out detail);
            detail = "Server sled exit started; body forces stopped, original client finalization remains external.";
            return true;
        }
        catch (Exception exception)
        {
            return Fail("Sled exit failed (" + exception.GetType().Name + ").", out detail);
        }
    }

    /// <summary>
    /// Shared by entry and exit. Progress advances by delta / CapsuleTransitionSeconds and is
    /// capped at 1. SmoothStep runs from 0 to 1 on entry and from 1 to 0 on exit, and that alpha
    /// blends between the standing endpoint and the primary riding values. At progress 0.5 the
    /// capsule is halfway in either direction.
    /// </summary>
    public bool TryUpdateTransition(PlayerSledEnvironment environment, out string detail)
    {
        detail = "A current entry/exit capsule transition and fresh Update are required.";
        if (_retired || Environment.CurrentManagedThreadId != _thread || Time.inFixedTimeStep ||
            Phase is not (PlayerSledPhase.Entering or PlayerSledPhase.Exiting) ||
            !PlayerSled.Valid(environment))
            return false;
        try
        {
            double timestamp = Time.timeAsDouble;
            float delta = Time.deltaTime;
            if (!Current() || !double.IsFinite(timestamp) || timestamp <= _lastTransitionTime ||
                !float.IsFinite(delta) || delta <= 0f)
                return false;
            float progress = Mathf.Min(1f, _capsuleProgress + delta / PlayerSled.CapsuleTransitionSeconds);
            bool entering = Phase == PlayerSledPhase.Entering;
            float alpha = Mathf.SmoothStep(entering ? 0f : 1f, entering ? 1f : 0f, progress);
            float height = Mathf.Lerp(_standingHeight, _profile.PrimaryHeight, alpha);
            float centerY = Mathf.Lerp(_standingCenterY, _profile.PrimaryCenterY, alpha);
            var rootPosition = _root.position;
            if (!PlayerSled.Finite(rootPosition) || !float.IsFinite(height) || !float.IsFinite(centerY))
                return false;
            // Like the other steps, this one is time-gated. The timestamp is recorded only after
            // every computed value passes its checks.
            _lastTransitionTime = timestamp;
            _expectedHeight = height;
            _expectedCenter = new Vector3(0f, centerY, 0f);
            _capsule.height = height;
            _capsule.center = _expectedCenter;
            if (!State.StartedBelowTerrain && environment.TerrainSurfaceHeight > rootPosition.y)
                _root.position = new Vector3(rootPosition.x, environment.TerrainSurfaceHeight, rootPosition.z);
            _capsuleProgress = progress;
            if (!Current() || !PlayerSled.Finite(_root.position))
                return Fail("Sled capsule transition lost its binding or pose.", out detail);
            // Mathf.Min makes progress land exactly on 1, so entry switches to Riding in that
            // Update. An exit remains in Exiting until TryCompleteExit is called.
            if (progress == 1f && entering)
                Phase = PlayerSledPhase.Riding;
            detail = "Server sled capsule transition advanced.";
            return true;
        }
        catch (Exception exception)
        {
            return Fail("Sled capsule transition failed (" + exception.GetType().Name + ").", out detail);
        }
    }

    /// <summary>
    /// Requires a finished exit resize. It writes back the friction, bounce and combine modes
    /// captured at construction and leaves the instance registered and not retired, so it still
    /// occupies the body's Writers entry until Retire runs.
    /// </summary>
    public bool TryCompleteExit(out string detail)
    {
        detail = "The capsule exit must finish before restoring ground material.";
        if (_retired || Environment.CurrentManagedThreadId != _thread || Time.inFixedTimeStep ||
            Phase != PlayerSledPhase.Exiting || _capsuleProgress != 1f)
            return false;
        try
        {
            if (!Current())
                return false;
            _material.staticFriction = _staticFriction;
            _material.dynamicFriction = _dynamicFriction;
            _material.bounciness = _bounciness;
            _material.frictionCombine = _frictionCombine;
            _material.bounceCombine = _bounceCombine;
            _body.useGravity = true;
            if (!Current())
                return Fail("Sled completion lost its binding.", out detail);
            Phase = PlayerSledPhase.Exited;
            detail = "Server sled body exit completed; no ground writer or client controller was enabled.";
            return true;
        }
        catch (Exception exception)
        {
            return Fail("Sled completion failed (" + exception.GetType().Name + ").", out detail);
        }
    }

    /// <summary>
    /// Works in every phase, including Exited, and reports the phase and resize progress alongside
    /// the state with its stop time made relative.
    /// </summary>
    public bool TryReadMotorState(out PlayerSledMotorState state)
    {
        state = default;
        if (_retired || Environment.CurrentManagedThreadId != _thread)
            return false;
        try
        {
            if (!Current())
                return false;
            var captured = State with { StopTimeRemaining = _stopDeadline - Time.time };
            if (!PlayerSled.Valid(captured))
                return false;
            state = new PlayerSledMotorState(captured, Phase, _capsuleProgress);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Update-side entry point. The horizontal input must lie within [-1, 1]. During entry, the
    /// transition step runs and steering is then applied in the same frame; during exit, only the
    /// transition runs.
    /// </summary>
    public bool TryUpdate(float horizontal, PlayerSledEnvironment environment, out string detail)
    {
        detail = "A current sled motor and finite horizontal intent are required.";
        if (!IsCurrentForMotor || !float.IsFinite(horizontal) || MathF.Abs(horizontal) > 1f ||
            !PlayerSled.Valid(environment) || Time.inFixedTimeStep || Phase == PlayerSledPhase.Exited)
            return false;
        if (Phase is PlayerSledPhase.Entering or PlayerSledPhase.Exiting)
        {
            if (!TryUpdateTransition(environment, out detail))
                return false;
            if (Phase == PlayerSledPhase.Exiting)
                return true;
        }

        return TryUpdateSteering(horizontal, out detail);
    }
}
