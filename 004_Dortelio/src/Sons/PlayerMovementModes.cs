/*
 * Decides on the server, once per fixed physics step, whether one networked player carrier is in
 * Ground or Swim mode, and in Swim mode queues steering, dive and buoyancy forces on its
 * rigidbody. An instance is built either from settings, where water comes from ServerWorld
 * coverage, terrain, ocean and volume queries, or from a native water-contact continuation, whose
 * per-frame samples replace those queries. Each public entry point first checks Current(), which
 * ties the instance to its creating thread, the same entity and root, an upright unit-scale pose
 * and the default physics scene. Failures and exceptions during a step go through Stop, which
 * disables the instance for good. A step runs in order: resolve the mode (TryResolveMode, or
 * ResolveOrderedSwimming for native water), optionally CommitResolvedSwimmingEntry, then
 * TryStepSwim, which needs the same fixed time as the resolve and applies forces at most once per
 * step.
 */
using System;
using Dortelio.Loader;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Instances are single-use: once Stop or Dispose sets _disposed nothing clears it, so a retired
/// binding must be replaced by creating a new one.
/// </summary>
public sealed class PlayerMovementModes : IDisposable
{
    private readonly PlayerBridge _bridge;
    private readonly BoltEntity _entity;
    private readonly Transform _root;
    /// <summary>
    /// The field initializer runs during construction, so this records the constructing thread;
    /// Current, Dispose and TryBindSwimmingTransitionOwner refuse work from any other thread.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;
    /// <summary>
    /// Entity id, root id and scene handle are captured once so Current can detect a replaced
    /// object, a different transform or a move to another scene, even when the reference still
    /// looks alive.
    /// </summary>
    private readonly int _entityId;
    private readonly int _rootId;
    private readonly int _scene;
    private readonly PlayerMovementModeSettings _settings;
    /// <summary>
    /// Non-null only for instances built by TryBindNativeWater; its presence switches water
    /// observation, underwater tracking and swimming entry to the native path everywhere below.
    /// </summary>
    private readonly PlayerWaterContactAuthority.ServerContinuation? _waterContacts;
    /// <summary>
    /// Taken from the continuation's carrier at construction; NativeWaterCurrent later requires the
    /// carrier to still hold this exact object.
    /// </summary>
    private readonly PlayerWaterConfiguration? _nativeWaterConfiguration;
    /// <summary>
    /// Set only by TryActivateWaterObservation after a dry enrollment; in native mode no resolve
    /// runs until it is true.
    /// </summary>
    private bool _nativeWaterReady;
    /// <summary>
    /// Latched underwater flag; updated from water samples in native mode or on swimming entry, and
    /// cleared by LeaveSwimming.
    /// </summary>
    private bool _underwater;
    private PlayerMovementMode _mode;
    /// <summary>
    /// Hysteresis latch: set on entering Swim and cleared when the carrier rises past the exit
    /// offset, so a carrier still inside the band cannot re-trigger entry every step.
    /// </summary>
    private bool _waterBlocked;
    private bool _wasInWater;
    private bool _swimmingUnderwater;
    /// <summary>
    /// NaN means no exit timer is running; otherwise the fixed time at which the carrier left the
    /// swim band while neither grounded nor jumping.
    /// </summary>
    private double _exitStarted = double.NaN;
    /// <summary>
    /// Fixed time of the last successful resolve; TryStepSwim only runs when the current fixed time
    /// equals it.
    /// </summary>
    private double _lastResolvedTime = double.NaN;
    /// <summary>
    /// Fixed time at which swim forces were last applied; a second resolve or force step in that
    /// same step is refused.
    /// </summary>
    private double _lastAppliedTime = double.NaN;
    /// <summary>
    /// Fixed time at which an accepted native swimming entry became Ready;
    /// CommitResolvedSwimmingEntry accepts the commit only in that same step.
    /// </summary>
    private double _swimmingEntryReadyTime = double.NaN;
    /// <summary>
    /// Observation from the latest resolve, reused by TryStepSwim and TryQueueForces; cleared on a
    /// failed observation or Stop so a stale snapshot cannot be used.
    /// </summary>
    private WaterObservation? _water;
    private PlayerMovementModeState _state;
    private bool _disposed;
    private SwimBodyBinding? _swimBinding;
    private Collider? _stepHelperCollider;
    /// <summary>
    /// Motor that settles and commits native swimming entries; bound once through
    /// TryBindSwimmingTransitionOwner and never replaced.
    /// </summary>
    private PlayerGroundMovement? _swimmingTransitionOwner;
    /// <summary>
    /// Entry accepted by the owner but not yet committed; while set, later resolves keep feeding
    /// its original sample and pose instead of a fresh one.
    /// </summary>
    private PlayerWaterTransition? _acceptedSwimmingEntry;

    private PlayerMovementModes(
        PlayerBridge bridge,
        BoltEntity entity,
        PlayerMovementModeSettings settings,
        PlayerWaterContactAuthority.ServerContinuation? waterContacts = null)
    {
        _bridge = bridge;
        _entity = entity;
        _root = entity.transform;
        _entityId = entity.GetInstanceID();
        _rootId = _root.GetInstanceID();
        _scene = entity.gameObject.scene.handle;
        _settings = settings;
        _waterContacts = waterContacts;
        _nativeWaterConfiguration = waterContacts?.Carrier.RestoredSurvival.Water;
    }

    /// <summary>
    /// Each offset prefers the native configuration and falls back to settings; native instances
    /// are built with default settings, so the fallback applies only to settings-built instances.
    /// </summary>
    private float WaterlineOffset => _nativeWaterConfiguration?.WaterlineOffset
        ?? _settings.WaterlineOffset;
    private float SwimEnterOffset => _nativeWaterConfiguration?.SwimEnterOffset
        ?? _settings.SwimEnterOffset;
    private float SwimExitOffset => _nativeWaterConfiguration?.SwimExitOffset
        ?? _settings.SwimExitOffset;
    private float DisableSwimmingAfter => _nativeWaterConfiguration?.ForceDisableSwimmingAfter
        ?? _settings.ForceDisableSwimmingAfter;

    public bool IsDisposed => _disposed;
    public PlayerMovementMode Mode => _mode;
    public string? StopReason { get; private set; }

    /// <summary>
    /// Builds a settings-driven instance after validating the settings, the current bridge target
    /// and one fresh water observation; returns false with a reason in detail for every rejection.
    /// </summary>
    public static bool TryCreate(
        PlayerBridge bridge,
        PlayerMovementModeSettings settings,
        out PlayerMovementModes? modes,
        out string detail)
    {
        modes = null;
        detail = "A completed server bridge and native server-owned water profile are required.";
        if (!PlayerRoles.IsAvailable || !GameBuild.IsRecognized || bridge?.IsServer != true ||
            !Valid(settings)) return false;
        try
        {
            if (!bridge.TryReadCurrentTarget(out var entity)) return false;
            var candidate = new PlayerMovementModes(bridge, entity, settings);
            if (!candidate.Current() || !candidate.TryObserveWater(out var water, out detail))
                return false;
            // Refuses to start if the carrier already sits in the swim band, because the latches
            // begin in the Ground state. Example: y 9.8, exit offset 0.5, surface 10.5 gives 10.3
            // <= 10.5, so creation fails.
            if (water.Height is { } surface && water.Position.y + settings.SwimExitOffset <= surface)
            {
                detail = "Start at a dry ground boundary; existing swim and water-jump history is not captured by this API.";
                return false;
            }
            // Retiring the bridge disposes the instance; Stop removes this handler again.
            bridge.Retired += candidate.Dispose;
            modes = candidate;
            detail = "Ground/Swim admission bound to the server carrier; no native client writer was changed.";
            return true;
        }
        catch (Exception exception)
        {
            detail = "Movement-mode creation failed (" + exception.GetType().Name + ").";
            return false;
        }
    }

    /// <summary>
    /// Advances the Ground/Swim state machine for the current fixed step from one fresh water
    /// observation and the caller's grounded and jumping flags; on success the new state is also
    /// kept in _state for TryStepSwim.
    /// </summary>
    public bool TryResolveMode(
        bool serverGrounded,
        bool serverJumping,
        out PlayerMovementModeState state,
        out string detail)
    {
        state = default;
        detail = "A current server carrier and fixed-step water observation are required.";
        // Native-backed instances must first pass TryActivateWaterObservation before any resolve.
        if (!Current() || (_waterContacts != null && !_nativeWaterReady)) return false;
        try
        {
            var now = Time.fixedTimeAsDouble;
            // Time that is not finite, runs backwards or is read outside a fixed step stops the
            // instance for good rather than just failing this call.
            if (!double.IsFinite(now) || (!double.IsNaN(_lastResolvedTime) && now < _lastResolvedTime) ||
                !Time.inFixedTimeStep)
                return Stop("Movement-mode resolution requires monotonic native fixed-step time.", out detail);
            // Once TryStepSwim has applied forces in this step, the mode must not change under
            // them.
            if (now == _lastAppliedTime)
            {
                detail = "This fixed step has already applied swim forces.";
                return false;
            }
            if (!TryObserveWater(out var water, out detail))
            {
                // Dropping the old observation makes a later TryStepSwim in this step fail
                // WaterCurrent instead of acting on stale water.
                _water = null;
                return false;
            }
            var previousMode = _mode;
            var inWater = water.InWater;
            // An expired exit timer forces Ground before the band checks, so a carrier that stayed
            // just above the swim band for longer than DisableSwimmingAfter stops swimming.
            if (!double.IsNaN(_exitStarted) && now - _exitStarted > DisableSwimmingAfter) LeaveSwimming();
            // Entry band: position plus enter offset below the surface. Height is read whenever
            // InWater is true; in settings mode InWater is defined as Height being present.
            // Example: enter 0.4, surface 10, y 9.5 gives 9.9 < 10, so the carrier is inside the
            // band.
            if (inWater && water.Position.y + SwimEnterOffset < water.Height!.Value)
            {
                // Only the first step in the band switches to Swim and cancels any exit timer;
                // later steps keep the latch.
                if (!_waterBlocked)
                {
                    _mode = PlayerMovementMode.Swim;
                    _waterBlocked = true;
                    _exitStarted = double.NaN;
                }

                _wasInWater = true;
                // The latched underwater flag is only maintained in native mode; settings mode
                // recomputes it below from this frame's sample.
                if (_waterContacts != null)
                    _underwater = water.Position.y + WaterlineOffset - water.Height.Value < 0f;
            }
            else if (!inWater || water.Position.y + SwimExitOffset > water.Height!.Value)
            {
                if (_waterBlocked)
                {
                    // Grounded or jumping out of water returns to Ground at once; otherwise only
                    // the exit timer starts and the mode stays Swim until re-entry or timeout.
                    if ((serverGrounded || serverJumping) && (_wasInWater || inWater)) LeaveSwimming();
                    else _exitStarted = now;
                    _waterBlocked = false;
                }
            }

            // Underwater means the waterline point is below the surface: the latched value in
            // native mode, this sample in settings mode.
            var localUnderwater = _waterContacts != null
                ? _underwater
                : inWater && water.Position.y + WaterlineOffset < water.Height!.Value;
            // Leaving Swim also drops the swimming-underwater latch that TryQueueForces maintains.
            if (_mode != PlayerMovementMode.Swim) _swimmingUnderwater = false;
            _water = water;
            _lastResolvedTime = now;
            // Velocity and speed are filled with zero here; TryQueueForces replaces them after
            // applying forces.
            _state = new PlayerMovementModeState(
                _mode,
                localUnderwater,
                _swimmingUnderwater,
                previousMode != _mode,
                serverGrounded,
                serverJumping,
                water.Position,
                Vector3.zero,
                water.Height,
                water.SurfaceVelocity,
                0f,
                Time.frameCount,
                now);
            state = _state;
            detail = "Server water observation selected " + _mode + ".";
            return true;
        }
        catch (Exception exception)
        {
            return Stop("Movement-mode resolution failed (" + exception.GetType().Name + ").", out detail);
        }
    }

    /// <summary>
    /// Resets every swim latch and the exit timer to a plain Ground state; physics settings such as
    /// useGravity are not touched.
    /// </summary>
    private void LeaveSwimming()
    {
        _mode = PlayerMovementMode.Ground;
        _waterBlocked = false;
        _wasInWater = false;
        _swimmingUnderwater = false;
        _underwater = false;
        _exitStarted = double.NaN;
    }

    /// <summary>
    /// Liveness and pose gate used before and after nearly every read or write; an exception inside
    /// the checks counts as not current instead of stopping the instance.
    /// </summary>
    private bool Current()
    {
        // Wrong thread, disposed or missing player roles fail without touching any Unity object.
        if (Environment.CurrentManagedThreadId != _thread || _disposed || !PlayerRoles.IsAvailable) return false;
        try
        {
            // Besides identity checks, requires an unparented, active, unit-scale, upright root in
            // the default physics scene with automatic simulation on, which the force code relies
            // on.
            return _bridge.IsServer &&
                   _bridge.TryReadCurrentTarget(out var current) &&
                   Alive(_entity) &&
                   Alive(_root) &&
                   Same(_entity, current) &&
                   _entity.GetInstanceID() == _entityId &&
                   _root.GetInstanceID() == _rootId &&
                   PlayerRoles.IsCurrentCarrier(current) &&
                   Same(current.transform, _root) &&
                   _root.parent == null &&
                   current.gameObject.scene.handle == _scene &&
                   current.gameObject.activeInHierarchy &&
                   UnitScale(_root.lossyScale) &&
                   Upright(_root.up) &&
                   current.gameObject.scene.GetPhysicsScene() == Physics.defaultPhysicsScene &&
                   Physics.autoSimulation;
        }
        catch { return false; }
    }

    /// <summary>
    /// Permanent shutdown: records the reason, marks the instance disposed, drops the water
    /// snapshot and swim binding, and unsubscribes from bridge retirement. Always returns false so
    /// callers can write return Stop(...).
    /// </summary>
    private bool Stop(string reason, out string detail)
    {
        detail = StopReason = reason;
        _disposed = true;
        _water = null;
        _swimBinding = null;
        _stepHelperCollider = null;
        _bridge.Retired -= Dispose;
        return false;
    }

    /// <summary>
    /// Ignored from another thread or when already stopped, so the first StopReason is kept.
    /// </summary>
    public void Dispose()
    {
        if (Environment.CurrentManagedThreadId != _thread || _disposed) return;
        Stop("Movement-mode binding retired.", out _);
    }

    /// <summary>
    /// Rejects a zero water mask, an empty required tag (null is allowed), unknown ocean modes,
    /// offsets outside ±10, an enter offset below the exit offset, which would invert the deadband,
    /// and a forced-exit delay outside 0 to 60 seconds.
    /// </summary>
    private static bool Valid(PlayerMovementModeSettings s) =>
        s.WaterLayerMask != 0 && s.RequiredWaterTag is not { Length: 0 } &&
        s.OceanMode is OceanWaterMode.Include or OceanWaterMode.Ignore or
            OceanWaterMode.IgnoreBelowTerrain &&
        float.IsFinite(s.MinimumOceanSpatialLength) && s.MinimumOceanSpatialLength >= 0 &&
        float.IsFinite(s.WaterlineOffset) && MathF.Abs(s.WaterlineOffset) <= 10f &&
        float.IsFinite(s.SwimEnterOffset) && MathF.Abs(s.SwimEnterOffset) <= 10f &&
        float.IsFinite(s.SwimExitOffset) && MathF.Abs(s.SwimExitOffset) <= 10f &&
        s.SwimEnterOffset >= s.SwimExitOffset &&
        float.IsFinite(s.ForceDisableSwimmingAfter) && s.ForceDisableSwimmingAfter >= 0f &&
        s.ForceDisableSwimmingAfter <= 60f;

    /// <summary>
    /// Live means the managed wrapper is not collected, its native pointer is set and Unity's
    /// overloaded != null still sees the object.
    /// </summary>
    private static bool Alive(UnityEngine.Object? value) =>
        value is not null && !value.WasCollected && value.Pointer != IntPtr.Zero && value != null;

    /// <summary>
    /// Two objects count as the same only if both are live and share both native pointer and
    /// instance id.
    /// </summary>
    private static bool Same(UnityEngine.Object? a, UnityEngine.Object? b) =>
        Alive(a) && Alive(b) && a!.Pointer == b!.Pointer && a.GetInstanceID() == b.GetInstanceID();

    private static bool Finite(Vector3 v) =>
        float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);

    /// <summary>
    /// Each scale axis must be within 0.0001 of 1.
    /// </summary>
    private static bool UnitScale(Vector3 v) =>
        Finite(v) && MathF.Abs(v.x - 1f) < .0001f && MathF.Abs(v.y - 1f) < .0001f &&
        MathF.Abs(v.z - 1f) < .0001f;

    /// <summary>
    /// A dot product above 0.9999 allows a tilt of under about 0.81 degrees from world up.
    /// </summary>
    private static bool Upright(Vector3 v) =>
        Finite(v) && Vector3.Dot(v, Vector3.up) > .9999f;

    /// <summary>
    /// Pairs a component with the instance id seen at capture, so a destroyed or replaced component
    /// at the same slot is caught.
    /// </summary>
    private readonly record struct BoundComponent<T>(T Value, int InstanceId) where T : Component
    {
        /// <summary>
        /// False once the component is destroyed or its id no longer matches the captured one.
        /// </summary>
        internal bool IsCurrent => Alive(Value) && Value.GetInstanceID() == InstanceId;
    }

    /// <summary>
    /// Snapshot of every rigidbody, FirstPersonCharacter, collider and CharacterController under
    /// the entity, inactive ones included, used to prove the carrier's component layout has not
    /// changed since enrollment.
    /// </summary>
    private sealed class SwimBodyBinding
    {
        /// <summary>
        /// Buffers are reused by RefreshTopology so each check refills the same lists rather than
        /// allocating new ones.
        /// </summary>
        private readonly Il2CppSystem.Collections.Generic.List<Rigidbody> _bodyBuffer = new(1);
        private readonly Il2CppSystem.Collections.Generic.List<FirstPersonCharacter> _characterBuffer = new(1);
        private readonly Il2CppSystem.Collections.Generic.List<Collider> _colliderBuffer = new(16);
        private readonly Il2CppSystem.Collections.Generic.List<CharacterController> _controllerBuffer = new(1);
        private readonly BoltEntity _entity;
        private readonly Rigidbody _body;
        private readonly BoundComponent<Rigidbody>[] _bodies;
        private readonly BoundComponent<FirstPersonCharacter>[] _characters;
        internal readonly BoundComponent<Collider>[] Colliders;
        internal readonly BoundComponent<CharacterController>[] Controllers;

        internal SwimBodyBinding(BoltEntity entity, Rigidbody body)
        {
            _entity = entity;
            _body = body;
            entity.GetComponentsInChildren(true, _bodyBuffer);
            entity.GetComponentsInChildren(true, _characterBuffer);
            entity.GetComponentsInChildren(true, _colliderBuffer);
            entity.GetComponentsInChildren(true, _controllerBuffer);
            // Capture limits: exactly one rigidbody allowed, up to 16 characters, 128 colliders
            // and 16 controllers; exceeding any limit throws.
            _bodies = Capture(_bodyBuffer, 1);
            _characters = Capture(_characterBuffer, 16);
            Colliders = Capture(_colliderBuffer, 128);
            Controllers = Capture(_controllerBuffer, 16);
            // The single rigidbody must be the given body, and at least one collider must exist;
            // otherwise enrollment throws.
            if (_bodies.Length != 1 || !Same(_bodies[0].Value, body) || Colliders.Length == 0)
                throw new InvalidOperationException("The carrier does not have one exclusive swim body.");
        }

        /// <summary>
        /// Re-queries all four component kinds and compares count, order and identity with the
        /// snapshot; any added, removed, reordered or replaced component fails.
        /// </summary>
        internal bool RefreshTopology()
        {
            _entity.GetComponentsInChildren(true, _bodyBuffer);
            _entity.GetComponentsInChildren(true, _characterBuffer);
            _entity.GetComponentsInChildren(true, _colliderBuffer);
            _entity.GetComponentsInChildren(true, _controllerBuffer);
            return MatchesList(_bodyBuffer, _bodies) && MatchesList(_characterBuffer, _characters) &&
                   MatchesList(_colliderBuffer, Colliders) && MatchesList(_controllerBuffer, Controllers);
        }

        /// <summary>
        /// Checks the body is the enrolled one on the entity's own GameObject, every
        /// FirstPersonCharacter is disabled, and every enrolled collider and controller is still
        /// under the entity.
        /// </summary>
        internal bool Matches(Rigidbody body)
        {
            if (!Same(body, _body) || !Same(body.gameObject, _entity.gameObject) ||
                !_bodies[0].IsCurrent) return false;
            foreach (var slot in _characters)
                if (!slot.IsCurrent || slot.Value.enabled || !slot.Value.transform.IsChildOf(_entity.transform))
                    return false;
            foreach (var slot in Colliders)
                if (!slot.IsCurrent || !slot.Value.transform.IsChildOf(_entity.transform)) return false;
            foreach (var slot in Controllers)
                if (!slot.IsCurrent || !slot.Value.transform.IsChildOf(_entity.transform)) return false;
            return true;
        }

        /// <summary>
        /// Throws if the list exceeds the maximum or holds a dead component, so a snapshot never
        /// contains unusable entries.
        /// </summary>
        private static BoundComponent<T>[] Capture<T>(
            Il2CppSystem.Collections.Generic.List<T> values,
            int maximum) where T : Component
        {
            if (values.Count > maximum) throw new InvalidOperationException("Swim topology exceeds its bounded profile.");
            var captured = new BoundComponent<T>[values.Count];
            for (var i = 0; i < captured.Length; i++)
            {
                var value = values[i];
                if (!Alive(value)) throw new InvalidOperationException("An enrolled swim component is not live.");
                captured[i] = new BoundComponent<T>(value, value.GetInstanceID());
            }

            return captured;
        }

        private static bool MatchesList<T>(
            Il2CppSystem.Collections.Generic.List<T> values,
            BoundComponent<T>[] slots) where T : Component
        {
            // A count mismatch fails before any slot is compared.
            if (values.Count != slots.Length) return false;
            for (var i = 0; i < slots.Length; i++)
                if (!slots[i].IsCurrent || !Same(values[i], slots[i].Value)) return false;
            return true;
        }
    }

    /// <summary>
    /// First successful call enrolls the body and optional step-helper collider; later calls only
    /// verify against that enrollment. Returns false, keeping no binding, if enrollment throws.
    /// </summary>
    internal bool TryBindSwimBody(Rigidbody body, out string detail, Collider? stepHelperCollider = null)
    {
        detail = "One exact carrier body and bounded collider/controller topology are required.";
        if (!Current() || !Alive(body) || !Same(body.gameObject, _entity.gameObject)) return false;
        try
        {
            if (_swimBinding == null)
            {
                // A step helper must be live, attached to this body, disabled and not a trigger
                // when enrolled.
                if (stepHelperCollider != null &&
                    (!Alive(stepHelperCollider) || !Same(stepHelperCollider.attachedRigidbody, body) ||
                     stepHelperCollider.enabled || stepHelperCollider.isTrigger))
                    return false;
                _swimBinding = new SwimBodyBinding(_entity, body);
                _stepHelperCollider = stepHelperCollider;
            }
            else if (stepHelperCollider != null && !Same(stepHelperCollider, _stepHelperCollider))
            {
                return false;
            }
            // Verifies identity before layout, so a body swapped since enrollment fails without a
            // re-query.
            return _swimBinding.Matches(body) && _swimBinding.RefreshTopology();
        }
        catch (Exception exception)
        {
            detail = "Swim body enrollment failed (" + exception.GetType().Name + ").";
            return false;
        }
    }

    /// <summary>
    /// Fails when no body has been enrolled yet, not only when the layout changed.
    /// </summary>
    internal bool RefreshSwimBodyTopology(out string detail)
    {
        detail = "The enrolled swim body topology changed.";
        return Current() && _swimBinding != null && _swimBinding.RefreshTopology();
    }

    /// <summary>
    /// Every enabled solid collider must be either the expected solid or the enrolled step helper;
    /// triggers and disabled colliders are ignored. Current() is not checked here.
    /// </summary>
    internal bool BoundSwimBodyCurrent(Rigidbody body, Collider expectedSolid)
    {
        if (_swimBinding == null || !_swimBinding.Matches(body)) return false;
        foreach (var slot in _swimBinding.Colliders)
        {
            if (slot.Value.enabled && !slot.Value.isTrigger &&
                !Same(slot.Value, expectedSolid) && !Same(slot.Value, _stepHelperCollider)) return false;
        }

        return true;
    }

    /// <summary>
    /// Applies one step of swim forces, only in Swim mode and only in the fixed step already
    /// resolved by TryResolveMode or ResolveOrderedSwimming.
    /// </summary>
    public bool TryStepSwim(
        Rigidbody serverBody,
        PlayerMovementModeInput input,
        PlayerSwimDynamics dynamics,
        out PlayerMovementModeState state,
        out string detail)
    {
        state = default;
        detail = "Resolve the current server Swim mode and provide an exclusive dynamic carrier body.";
        if (!Current() || _mode != PlayerMovementMode.Swim) return false;
        try
        {
            var now = Time.fixedTimeAsDouble;
            var delta = Time.fixedDeltaTime;
            // Fixed step between 0 and 0.1 seconds, resolved at this exact time and not yet
            // applied; input and dynamics must pass their bound checks.
            if (!Time.inFixedTimeStep || now != _lastResolvedTime || now == _lastAppliedTime ||
                !float.IsFinite(delta) || delta <= 0f || delta > .1f ||
                !Valid(input) || !ValidDynamics(dynamics)) return false;
            // The first swim step enrolls the body lazily if no binding exists yet.
            if (_swimBinding == null && !TryBindSwimBody(serverBody, out detail)) return false;
            if (!RefreshSwimBodyTopology(out detail) || !BodyCurrent(serverBody) ||
                !WaterCurrent(_water, out detail)) return false;
            // Jumping at the surface is refused outright; jump input while underwater is allowed
            // through.
            if (input.Jump && !_state.IsUnderwater)
            {
                detail = "Surface water-jump contact, edge multiplier and cooldown authority are not bound.";
                return false;
            }
            // _lastAppliedTime is set only after forces were queued, so a failed attempt can be
            // retried within the same step.
            if (!TryQueueForces(serverBody, input, dynamics, now, delta, out state, ref detail)) return false;
            _lastAppliedTime = now;
            detail = "Native swim steering, dive and damping forces queued on the server body.";
            return true;
        }
        catch (Exception exception)
        {
            return Stop("Swim force application failed (" + exception.GetType().Name + ").", out detail);
        }
    }

    /// <summary>
    /// Computes steering, velocity clamps, dive and buoyancy from the body's velocity and mass read
    /// at entry, checks every value, then writes gravity, forces and velocity in a fixed order.
    /// </summary>
    private bool TryQueueForces(
        Rigidbody body,
        PlayerMovementModeInput input,
        PlayerSwimDynamics dynamics,
        double now,
        float delta,
        out PlayerMovementModeState state,
        ref string detail)
    {
        state = default;
        var velocity = body.velocity;
        var mass = body.mass;
        if (!Finite(velocity) || !float.IsFinite(velocity.sqrMagnitude) || !float.IsFinite(mass) || mass <= 0f)
        {
            detail = "The actual carrier mass or velocity is invalid.";
            return false;
        }

        // The 2D move input maps x to local x and y to local forward z; vertical motion comes only
        // from the dive and up forces.
        var move = new Vector3(input.Move.x, 0f, input.Move.y);
        // Input below 0.1 magnitude is a dead zone; the clamp then caps diagonals, since two axes
        // of 1 would give about 1.41, to 1.1.
        if (move.magnitude < .1f) move = Vector3.zero;
        move = Vector3.ClampMagnitude(move, 1.1f);
        // Velocity change needed to reach the desired world-space velocity, found by rotating
        // local input with the root and subtracting current velocity.
        var target = _root.TransformDirection(move) * dynamics.CurrentSpeed - velocity;
        // Each horizontal axis is clamped to ±MaximumVelocityChange and then scaled by
        // EffectiveInputClamp; e.g. change 5 with target x 8 gives 5 × clamp. The vertical part is
        // dropped.
        target.x = Mathf.Clamp(target.x, -dynamics.MaximumVelocityChange, dynamics.MaximumVelocityChange) *
                   dynamics.EffectiveInputClamp;
        target.y = 0f;
        target.z = Mathf.Clamp(target.z, -dynamics.MaximumVelocityChange, dynamics.MaximumVelocityChange) *
                   dynamics.EffectiveInputClamp;
        // Grounded uses the full change as an acceleration; swimming blends from zero toward the
        // change times the swim multiplier by delta × 8, i.e. t 0.16 at a 0.02 second step,
        // applied as a velocity change.
        var movement = _state.ServerGrounded
            ? target
            : Vector3.Slerp(Vector3.zero, target * dynamics.SwimSpeedMultiplier, delta * 8f);
        // Free swimming caps speed to CurrentSpeed; grounded or jump-timer states keep the raw
        // velocity. Both are then capped by MaximumVelocity.
        var currentVelocity = _state.ServerGrounded || dynamics.SwimmingJumpTimerRunning
            ? velocity
            : Vector3.ClampMagnitude(velocity, dynamics.CurrentSpeed);
        var clampedVelocity = Vector3.ClampMagnitude(currentVelocity, dynamics.MaximumVelocity);
        var diveVelocity = clampedVelocity;
        var direction = move.normalized;
        // Pitch ratio is look pitch over 45 degrees clamped to ±1, and zero with no move input.
        // Example: 30 degrees gives 0.667, rotation speed 0.667 × 13.5 = 9 and rotation amount
        // 0.333.
        var pitch = Mathf.Clamp(input.LookPitchDegrees / 45f, -1f, 1f) * direction.magnitude;
        var rotationSpeed = pitch * (pitch > 0f ? 13.5f : 18f);
        var rotationAmount = 1f - MathF.Abs(pitch);
        var downForce = 0f;
        // Diving only applies underwater above 0.05 speed; backward input flips the sign. Example:
        // mass 80 with rotation speed 9 gives a vertical force of -720.
        if (_state.IsUnderwater && diveVelocity.magnitude > .05)
        {
            if (direction.z < 0f) rotationSpeed = -rotationSpeed;
            downForce = -mass * rotationSpeed;
            diveVelocity = Vector3.ClampMagnitude(diveVelocity, dynamics.MaximumDiveVelocity);
        }

        // Opposes vertical velocity, scaled by DefaultMass and by the rotation amount when there
        // is input; e.g. y velocity -0.5, DefaultMass 1 and no input gives 25. Nothing is applied
        // while the jump timer runs.
        var upForce = dynamics.SwimmingJumpTimerRunning
            ? 0f
            : -diveVelocity.y * 50f * dynamics.DefaultMass * (direction.magnitude < .1f ? 1f : rotationAmount);
        // Becomes underwater when already so, or when the pitch ratio exceeds 0.65 (over 29.25
        // degrees) with forward input.
        var nextUnderwater = _state.IsUnderwater ||
                             (input.LookPitchDegrees / 45f > .65f && input.Move.y > 0f);
        var nextSwimmingUnderwater = _swimmingUnderwater;
        // Null leaves useGravity unchanged; false while underwater, true once the latched
        // swimmer's waterline rises above the surface.
        bool? gravity = null;
        if (nextUnderwater)
        {
            nextSwimmingUnderwater = true;
            gravity = false;
        }
        else if (nextSwimmingUnderwater && _water!.Height is { } surface &&
                 _water.Position.y + WaterlineOffset > surface)
        {
            nextSwimmingUnderwater = false;
            gravity = true;
        }

        // All values and the pose are validated before the first write, so a rejection here leaves
        // the body untouched.
        if (!Finite(movement) || !Finite(diveVelocity) ||
            !float.IsFinite(downForce) || !float.IsFinite(upForce) ||
            !Current() || !BodyCurrent(body)) return false;

        if (gravity is { } value)
            body.useGravity = value;
        // The three velocity writes below end at diveVelocity; AddForce only queues forces for the
        // next simulation step, so the movement, down and up forces act on top of the final
        // velocity. Equal values are skipped to avoid needless writes.
        body.AddForce(movement, _state.ServerGrounded ? ForceMode.Acceleration : ForceMode.VelocityChange);
        if (!body.velocity.Equals(currentVelocity)) body.velocity = currentVelocity;
        if (!body.velocity.Equals(clampedVelocity)) body.velocity = clampedVelocity;
        if (downForce != 0f) body.AddForce(new Vector3(0f, downForce, 0f));
        if (!body.velocity.Equals(diveVelocity)) body.velocity = diveVelocity;
        if (upForce != 0f) body.AddForce(new Vector3(0f, upForce, 0f));
        // A carrier change after partial writes cannot be undone, so the instance stops
        // permanently instead of just failing.
        if (!Current() || !BodyCurrent(body))
        {
            return Stop("Carrier changed while applying swim forces.", out detail);
        }
        // The swimming-underwater latch is committed only after every write succeeded.
        _swimmingUnderwater = nextSwimmingUnderwater;

        // Reported speed factor: grounded 1 or 0.8, swimming 1.2 or 1 depending on sprint; e.g.
        // SwimSpeed 4 while sprinting in water reports 4.8.
        var running = input.Sprint && dynamics.RunningAllowed;
        var speedMultiplier = _state.ServerGrounded
            ? running ? 1f : .8f
            : running ? 1.2f : 1f;
        // Velocity is read back after the writes, so the state reflects what was actually set on
        // the body.
        _state = _state with
        {
            SwimmingUnderwater = nextSwimmingUnderwater,
            Velocity = body.velocity,
            CurrentSpeed = dynamics.SwimSpeed * speedMultiplier
        };
        state = _state;
        return true;
    }

    /// <summary>
    /// Requires a non-kinematic, collision-enabled body on the root that matches the binding, every
    /// CharacterController disabled, and every enabled solid collider attached to this body, with
    /// at least one such collider.
    /// </summary>
    private bool BodyCurrent(Rigidbody body)
    {
        if (!Alive(body) || !Same(body.gameObject, _entity.gameObject) || body.isKinematic ||
            !body.detectCollisions || !Same(body.transform, _root) ||
            _swimBinding == null || !_swimBinding.Matches(body)) return false;
        foreach (var controller in _swimBinding.Controllers)
            if (controller.Value.enabled) return false;
        var foundSolid = false;
        foreach (var slot in _swimBinding.Colliders)
        {
            var collider = slot.Value;
            if (!collider.enabled || collider.isTrigger) continue;
            if (!Same(collider.attachedRigidbody, body)) return false;
            foundSolid = true;
        }

        return foundSolid;
    }

    /// <summary>
    /// Each move axis must stay within ±1 and look pitch within ±90 degrees; NaN and infinities
    /// fail.
    /// </summary>
    private static bool Valid(PlayerMovementModeInput input) =>
        float.IsFinite(input.Move.x) && float.IsFinite(input.Move.y) &&
        MathF.Abs(input.Move.x) <= 1f && MathF.Abs(input.Move.y) <= 1f &&
        float.IsFinite(input.LookPitchDegrees) && MathF.Abs(input.LookPitchDegrees) <= 90f;

    /// <summary>
    /// Every dynamics value must be finite and inside its range; the water-jump block is optional
    /// but checked when present.
    /// </summary>
    internal static bool ValidDynamics(PlayerSwimDynamics d) =>
        Bounded(d.CurrentSpeed, 0f, 1200f) &&
        Bounded(d.SwimSpeed, 0f, 1000f) &&
        Bounded(d.SwimSpeedMultiplier, 0f, 100f) &&
        Bounded(d.MaximumVelocityChange, 0f, 1000f) &&
        Bounded(d.EffectiveInputClamp, 0f, 100f) &&
        Bounded(d.DefaultMass, .001f, 100000f) &&
        Bounded(d.MaximumVelocity, 0f, 1000f) &&
        Bounded(d.MaximumDiveVelocity, 0f, 1000f) &&
        (d.WaterJump is not { } j || ValidJumpDynamics(j));

    private static bool ValidJumpDynamics(PlayerSwimJumpDynamics j) =>
        Bounded(j.JumpHeight, 0f, 1000f) &&
        Bounded(j.Gravity, .001f, 1000f) &&
        Bounded(j.EdgeMultiplier, 0f, 100f) &&
        Bounded(j.TimerInterval, 0f, 60f) &&
        Bounded(j.JumpMultiplier, 0f, 100f);

    /// <summary>
    /// The IsFinite check makes NaN fail, since NaN comparisons alone would also be false.
    /// </summary>
    private static bool Bounded(float value, float minimum, float maximum) =>
        float.IsFinite(value) && value >= minimum && value <= maximum;

    /// <summary>Prepares a not-yet-active motor to receive its exact held water owner.</summary>
    public static bool TryPrepare(
        PlayerBridge bridge,
        PlayerWaterContactAuthority.ServerContinuation waterContacts,
        out PlayerMovementModes? modes,
        out string detail)
    {
        // The continuation must be held but not yet active, with carrier physics inactive and
        // outside a fixed step; the returned instance observes nothing until
        // TryActivateWaterObservation succeeds.
        modes = null;
        detail = "A held exact-actor native water continuation and restored movement configuration are required.";
        if (waterContacts == null || waterContacts.IsActive || waterContacts.Carrier.IsPhysicsActive ||
            Time.inFixedTimeStep)
            return false;
        return TryBindNativeWater(bridge, waterContacts, out modes, out detail);
    }

    /// <summary>
    /// Binds and immediately activates a native instance; on activation failure the candidate is
    /// disposed, which also unsubscribes it from bridge retirement.
    /// </summary>
    public static bool TryCreate(
        PlayerBridge bridge,
        PlayerWaterContactAuthority.ServerContinuation waterContacts,
        out PlayerMovementModes? modes,
        out string detail)
    {
        modes = null;
        if (!TryBindNativeWater(bridge, waterContacts, out var candidate, out detail)) return false;
        if (!candidate!.TryActivateWaterObservation(out detail))
        {
            candidate.Dispose();
            return false;
        }
        modes = candidate;
        return true;
    }

    /// <summary>
    /// Shared by TryPrepare and the native TryCreate: the bridge target must be the continuation's
    /// carrier, and the carrier's restored water configuration must validate native movement for
    /// this bridge and continuation.
    /// </summary>
    private static bool TryBindNativeWater(
        PlayerBridge bridge,
        PlayerWaterContactAuthority.ServerContinuation waterContacts,
        out PlayerMovementModes? modes,
        out string detail)
    {
        modes = null;
        detail = "The native water continuation does not belong to this exact restored server carrier.";
        if (!PlayerRoles.IsAvailable || !GameBuild.IsRecognized || bridge?.IsServer != true ||
            waterContacts == null || Time.inFixedTimeStep) return false;
        try
        {
            // Exceptions raised here or in the validation below are caught and reported as a
            // binding failure.
            waterContacts.RequireCurrent();
            var carrier = waterContacts.Carrier;
            if (!bridge.TryReadCurrentTarget(out var entity) || !Same(entity, carrier.Entity) ||
                carrier.RestoredSurvival.Water == null ||
                !carrier.RestoredSurvival.Water.TryValidateNativeMovement(
                    bridge, carrier, waterContacts, out detail)) return false;
            // Default settings leave every settings field at zero and are not run through Valid;
            // the offsets come from the native configuration instead.
            var candidate = new PlayerMovementModes(
                bridge,
                entity,
                default(PlayerMovementModeSettings),
                waterContacts);
            // A candidate that fails here is dropped before subscribing to retirement, so nothing
            // references it.
            if (!candidate.NativeWaterCurrent()) return false;
            bridge.Retired += candidate.Dispose;
            modes = candidate;
            detail = "Exact native water owner bound; no held cache was sampled or dry state inferred.";
            return true;
        }
        catch (Exception exception)
        {
            detail = "Native movement water binding failed (" + exception.GetType().Name + ").";
            return false;
        }
    }

    /// <summary>
    /// One-time switch to native observation: requires an active continuation and physics, outside
    /// a fixed step, and one dry observation.
    /// </summary>
    public bool TryActivateWaterObservation(out string detail)
    {
        detail = "Activate the exact carrier physics and native water owner before observing movement water.";
        if (_waterContacts == null || _nativeWaterReady || Time.inFixedTimeStep ||
            !_waterContacts.IsActive || !_waterContacts.Carrier.IsPhysicsActive) return false;
        try
        {
            // Require one coherent dry enrollment before the movement hooks become actor truth.
            if (!TryObserveWater(out var observation, out detail)) return false;
            // Same dry-boundary rule as the settings TryCreate, using the native exit offset.
            if (observation!.InWater && observation.Position.y + SwimExitOffset <=
                observation.Height!.Value)
            {
                detail = "Existing swim/deadband history cannot be reseeded as a settled ground enrollment.";
                return false;
            }

            _nativeWaterReady = true;
            detail = "Active native contact/cache observation qualified the settled movement boundary.";
            return true;
        }
        catch (Exception exception)
        {
            detail = "Native movement water activation failed (" + exception.GetType().Name + ").";
            return false;
        }
    }

    /// <summary>
    /// Fails once the continuation reports a failure, its carrier changes, or the carrier's water
    /// configuration is no longer the exact object captured at construction.
    /// </summary>
    private bool NativeWaterCurrent()
    {
        if (!Current() || _waterContacts == null || _waterContacts.FailureReason != null ||
            _nativeWaterConfiguration == null) return false;
        return Same(_waterContacts.Carrier.Entity, _entity) &&
               ReferenceEquals(_nativeWaterConfiguration, _waterContacts.Carrier.RestoredSurvival.Water);
    }

    /// <summary>Reads only the exact activated continuation's actor-local Movement state; no fallback exists.</summary>
    internal bool TryReadNativeWaterState(
        PlayerWaterContactAuthority.ServerContinuation? contacts,
        out bool underwater,
        out bool swimming,
        out string detail)
    {
        // Returns the latched underwater flag and current mode, not a fresh sample; the caller
        // must pass the same continuation reference this instance was built with.
        underwater = swimming = false;
        detail = "The exact activated movement water continuation is required for native state reads.";
        if (!_nativeWaterReady || !ReferenceEquals(contacts, _waterContacts) ||
            !NativeWaterCurrent() || !contacts!.IsActive) return false;
        contacts.RequireCurrent();
        underwater = _underwater;
        swimming = _mode == PlayerMovementMode.Swim;
        detail = "Retained actor-local PAC underwater/swimming state observed.";
        return true;
    }

    private bool TryObserveNativeWater(
        Vector3 position,
        out WaterObservation? observation,
        out string detail)
    {
        observation = null;
        detail = "The exact actor's native water observation is unavailable.";
        // The sample must belong to this entity's network id and be stamped with the current frame
        // count.
        if (!NativeWaterCurrent() || !_waterContacts!.TryRead(out var sample, out detail) ||
            sample.ActorNetworkId != _entity.networkId.PackedValue ||
            sample.Frame != Time.frameCount) return false;
        // Surface velocity is copied component-wise from the sample's own vector type into a Unity
        // vector.
        var candidate = new WaterObservation
        {
            Position = position,
            InWater = sample.InWater,
            Height = sample.Height,
            SurfaceVelocity = new Vector3(
                sample.SurfaceVelocity.X,
                sample.SurfaceVelocity.Y,
                sample.SurfaceVelocity.Z),
            NativeSample = sample
        };
        if (!WaterCurrent(candidate, out detail)) return false;
        observation = candidate;
        return true;
    }

    /// <summary>
    /// In settings mode, samples water at the root raised by the waterline offset, then reads ocean
    /// or non-ocean volume height; every sub-read must succeed or the whole observation fails.
    /// </summary>
    private bool TryObserveWater(out WaterObservation? observation, out string detail)
    {
        observation = null;
        detail = "The server carrier's water geometry is unavailable.";
        if (!Current()) return false;
        var position = _root.position;
        if (!Finite(position)) return false;
        if (_waterContacts != null)
            return TryObserveNativeWater(position, out observation, out detail);
        var observationPoint = new System.Numerics.Vector3(
            position.x,
            position.y + _settings.WaterlineOffset,
            position.z);
        if (!float.IsFinite(observationPoint.Y)) return false;
        if (!ServerWorld.TryReadWaterCoverage(
                observationPoint,
                _settings.WaterLayerMask,
                _settings.RequiredWaterTag,
                out var coverage,
                out var status))
        {
            detail += " " + status;
            return false;
        }
        var candidate = new WaterObservation { Position = position, Coverage = coverage };
        // Ocean volumes count unless the mode is Ignore; IgnoreBelowTerrain adds the terrain check
        // below.
        var useOcean = coverage.OceanVolumeCount > 0 &&
                       _settings.OceanMode != OceanWaterMode.Ignore;
        if (useOcean && _settings.OceanMode == OceanWaterMode.IgnoreBelowTerrain)
        {
            if (!ServerWorld.TryReadTerrainHeight(observationPoint, out candidate.Terrain, out status))
            {
                detail += " " + status;
                return false;
            }
            // Ocean is used only if terrain lies at most 1 above the sample point; e.g. point y 5
            // with terrain 5.8 uses ocean, terrain 6.5 falls through to non-ocean volumes.
            useOcean = candidate.Terrain.Height <= observationPoint.Y + 1f;
        }

        if (useOcean)
        {
            if (!ServerWorld.TryReadOceanHeight(
                    observationPoint,
                    _settings.MinimumOceanSpatialLength,
                    out candidate.Ocean,
                    out status) ||
                !ServerWorld.TryReadMovementOceanVelocity(
                    candidate.Ocean,
                    out candidate.SurfaceVelocity,
                    out status))
            {
                detail += " " + status;
                return false;
            }

            candidate.Height = candidate.Ocean.Height;
        }
        else if (coverage.NonOceanVolumeCount > 0)
        {
            // Non-ocean volumes also take the blocker mask and report zero surface velocity.
            if (!ServerWorld.TryReadWaterVolume(
                    observationPoint,
                    _settings.WaterLayerMask,
                    _settings.BlockerLayerMask,
                    _settings.RequiredWaterTag,
                    out candidate.Volume,
                    out status))
            {
                detail += " " + status;
                return false;
            }
            candidate.Height = candidate.Volume.Height;
            candidate.SurfaceVelocity = Vector3.zero;
        }

        // In settings mode InWater simply means a height was found; with neither ocean nor volume
        // the carrier is dry.
        candidate.InWater = candidate.Height.HasValue;
        if (!WaterCurrent(candidate, out detail)) return false;
        observation = candidate;
        return true;
    }

    /// <summary>
    /// Confirms an observation still describes this step: the root must sit at exactly the sampled
    /// position and every frame-stamped part must come from the current frame and still be valid.
    /// </summary>
    private bool WaterCurrent(WaterObservation? water, out string detail)
    {
        detail = "The water observation or authoritative carrier pose changed.";
        if (water == null || !Current() || !_root.position.Equals(water.Position)) return false;
        if (_waterContacts != null)
        {
            // Native observations need their sample, the current frame, this entity's network id
            // and the continuation's own acceptance of the sample.
            if (water.NativeSample is not { } nativeSample ||
                !NativeWaterCurrent() || nativeSample.Frame != Time.frameCount ||
                nativeSample.ActorNetworkId != _entity.networkId.PackedValue ||
                !_waterContacts.IsCurrentSample(nativeSample)) return false;
            return _root.position.Equals(water.Position);
        }
        // Terrain, ocean and volume reads must share the coverage frame, so parts from different
        // frames never combine.
        if (water.Coverage == null || water.Coverage.Frame != Time.frameCount) return false;
        if (!ServerWorld.IsCurrentWaterCoverage(water.Coverage, out var status) ||
            water.Terrain != null &&
            (water.Terrain.Frame != water.Coverage.Frame ||
             !ServerWorld.IsCurrentTerrainHeight(water.Terrain, out status)) ||
            water.Ocean != null &&
            (water.Ocean.Frame != water.Coverage.Frame ||
             !ServerWorld.IsCurrentOceanHeight(water.Ocean, out status)) ||
            water.Volume != null &&
            (water.Volume.Frame != water.Coverage.Frame ||
             !ServerWorld.IsCurrentWaterColumn(water.Volume)))
        {
            detail += " " + status;
            return false;
        }

        // Current and position are checked again after the ServerWorld validators have run.
        return Current() && _root.position.Equals(water.Position);
    }

    /// <summary>
    /// Binds the transition owner once, only on the owning thread, while in Ground with no pending
    /// entry, and only for the same bridge and continuation references.
    /// </summary>
    internal bool TryBindSwimmingTransitionOwner(
        PlayerGroundMovement owner,
        PlayerBridge bridge,
        PlayerWaterContactAuthority.ServerContinuation? contacts,
        out string detail)
    {
        detail = "Bind one prepared motor to its exact native water mode resolver.";
        if (Environment.CurrentManagedThreadId != _thread || _disposed ||
            _swimmingTransitionOwner != null || owner == null || (!owner.IsPrepared && !owner.IsActive) ||
            _mode != PlayerMovementMode.Ground || _acceptedSwimmingEntry != null ||
            !ReferenceEquals(bridge, _bridge) || !ReferenceEquals(contacts, _waterContacts))
            return false;
        _swimmingTransitionOwner = owner;
        return true;
    }

    /// <summary>
    /// Native replacement for TryResolveMode: swimming entry goes through the bound owner as a
    /// settle/commit pair, and mode only becomes Swim in CommitResolvedSwimmingEntry. Without a
    /// continuation it simply wraps TryResolveMode.
    /// </summary>
    internal BoltMigrationAdmission ResolveOrderedSwimming(
        bool serverGrounded,
        bool serverJumping,
        out PlayerMovementModeState state,
        out string detail)
    {
        state = default;
        detail = "Swimming requires the retained transition producer on this native water motor.";
        if (_waterContacts == null)
        {
            return TryResolveMode(serverGrounded, serverJumping, out state, out detail)
                ? BoltMigrationAdmission.Ready
                : BoltMigrationAdmission.Rejected;
        }

        if (_swimmingTransitionOwner == null || !Current() || !_nativeWaterReady || !Time.inFixedTimeStep)
            return BoltMigrationAdmission.Rejected;
        try
        {
            // Any earlier entry release is pumped first; a pending owner entry not yet accepted
            // here leaves the step Pending.
            if (!_swimmingTransitionOwner.PumpSwimmingEntryRelease(out detail))
                return BoltMigrationAdmission.Rejected;
            if (_acceptedSwimmingEntry == null && _swimmingTransitionOwner.HasPendingSwimmingEntry)
            {
                detail = "The committed swimming edge awaits source application and paired release.";
                return BoltMigrationAdmission.Pending;
            }

            var now = Time.fixedTimeAsDouble;
            if (!double.IsFinite(now) || (!double.IsNaN(_lastResolvedTime) && now < _lastResolvedTime) ||
                now == _lastAppliedTime) return BoltMigrationAdmission.Rejected;
            // An unavailable observation yields Pending, not a stop, so the step can be retried.
            if (!TryObserveWater(out var water, out detail)) return BoltMigrationAdmission.Pending;
            var inWater = water!.InWater;
            // An expired exit timer also allows re-entry while the blocking latch is still set.
            var fallback = !double.IsNaN(_exitStarted) && now - _exitStarted > DisableSwimmingAfter;
            var requiresEntry = inWater &&
                                water.Position.y + SwimEnterOffset < water.Height!.Value &&
                                (!_waterBlocked || fallback);
            var previousMode = _mode;
            if (_acceptedSwimmingEntry != null || requiresEntry)
            {
                // While an accepted entry exists, its original sample, pose and flags are reused
                // so a settlement spanning several steps refers to one edge.
                var settlement = _swimmingTransitionOwner.SettleSwimmingEntry(
                    this,
                    _acceptedSwimmingEntry?.Sample ?? water.NativeSample!.Value,
                    _acceptedSwimmingEntry?.Position ?? water.Position,
                    _acceptedSwimmingEntry?.Grounded ?? serverGrounded,
                    _acceptedSwimmingEntry?.Jumping ?? serverJumping,
                    out var transition,
                    out detail);
                if (transition != null) _acceptedSwimmingEntry = transition;
                // Non-Ready settlements are returned unchanged, with any accepted transition kept
                // for the next attempt.
                if (settlement != BoltMigrationAdmission.Ready) return settlement;
                var committed = _acceptedSwimmingEntry!;
                _water = water;
                // The ready time lets CommitResolvedSwimmingEntry accept the commit only in this
                // same step.
                _lastResolvedTime = _swimmingEntryReadyTime = now;
                // The state already reports Swim as changed, with underwater taken from the
                // committed sample, although _mode changes only when the commit applies.
                state = _state = new PlayerMovementModeState(
                    PlayerMovementMode.Swim,
                    committed.Position.y + WaterlineOffset < committed.Sample.Height,
                    false,
                    true,
                    serverGrounded,
                    serverJumping,
                    water.Position,
                    Vector3.zero,
                    water.Height,
                    water.SurfaceVelocity,
                    0f,
                    Time.frameCount,
                    now);
                return BoltMigrationAdmission.Ready;
            }

            // Without an entry, the mode can only fall to Ground here; being in the band only
            // refreshes the water and underwater latches.
            if (fallback) LeaveSwimming();
            if (inWater && water.Position.y + SwimEnterOffset < water.Height!.Value)
            {
                _wasInWater = true;
                _underwater = water.Position.y + WaterlineOffset - water.Height.Value < 0f;
            }
            else if (!inWater || water.Position.y + SwimExitOffset > water.Height!.Value)
            {
                if (_waterBlocked)
                {
                    if ((serverGrounded || serverJumping) && (_wasInWater || inWater)) LeaveSwimming();
                    else _exitStarted = now;
                    _waterBlocked = false;
                }
            }
            if (_mode != PlayerMovementMode.Swim) _swimmingUnderwater = false;
            _water = water;
            _lastResolvedTime = now;
            state = _state = new PlayerMovementModeState(
                _mode,
                _underwater,
                _swimmingUnderwater,
                previousMode != _mode,
                serverGrounded,
                serverJumping,
                water.Position,
                Vector3.zero,
                water.Height,
                water.SurfaceVelocity,
                0f,
                Time.frameCount,
                now);
            return BoltMigrationAdmission.Ready;
        }
        catch (Exception exception)
        {
            // Any exception stops the instance permanently and the step is rejected.
            Stop("Ordered swimming failed: " + exception.Message, out detail);
            return BoltMigrationAdmission.Rejected;
        }
    }

    /// <summary>
    /// With nothing accepted, including settings mode, this succeeds as a no-op.
    /// </summary>
    internal bool CommitResolvedSwimmingEntry(out string detail)
    {
        detail = "No new swimming entry is selected.";
        if (_waterContacts == null || _acceptedSwimmingEntry == null) return true;
        // The commit must happen in the very fixed step in which the entry was settled Ready.
        if (!Current() || !Time.inFixedTimeStep ||
            _swimmingEntryReadyTime != Time.fixedTimeAsDouble)
        {
            detail = "Commit swimming only in the same validated force-step selection.";
            return false;
        }
        var retained = _acceptedSwimmingEntry;
        // The owner commits and is given ApplySwimming to run; only when it reports success are
        // the accepted entry and its ready time cleared.
        if (!_swimmingTransitionOwner!.CommitSwimmingEntry(this, retained, ApplySwimming, out detail))
            return false;
        _acceptedSwimmingEntry = null;
        _swimmingEntryReadyTime = double.NaN;
        return true;

        // Resets first if swimming had already expired on its exit timer, then latches Swim with
        // underwater derived from the retained entry's pose and sample height.
        void ApplySwimming()
        {
            if (_mode == PlayerMovementMode.Swim && !double.IsNaN(_exitStarted) &&
                Time.fixedTimeAsDouble - _exitStarted > DisableSwimmingAfter)
                LeaveSwimming();
            _mode = PlayerMovementMode.Swim;
            _waterBlocked = _wasInWater = true;
            _exitStarted = double.NaN;
            _underwater = retained.Position.y + WaterlineOffset - retained.Sample.Height < 0f;
        }
    }

    /// <summary>
    /// One frame's water snapshot: coverage, terrain, ocean and volume are filled only in settings
    /// mode, the native sample only in native mode.
    /// </summary>
    private sealed class WaterObservation
    {
        internal Vector3 Position;
        internal Vector3 SurfaceVelocity;
        internal float? Height;
        internal bool InWater;
        internal WaterCoverage? Coverage;
        internal TerrainHeight? Terrain;
        internal OceanHeight? Ocean;
        internal WaterColumn? Volume;
        internal PlayerWaterContactSample? NativeSample;
    }
}
