/*
 * Captures, checks and restores the local state of a golf cart so it can be carried into a new
 * cart lifetime. CartWaterState and CartFloatState copy a water sensor's cache and a float
 * controller's buoyancy fields into value records. Each Restore writes the fields back and
 * compares a fresh capture with the record. CartLocalState takes a snapshot of the cart's flags,
 * three timers and per-component water or buoyancy state, refusing a cart that has pending
 * invokes, coroutines, playing audio, foreign subscribers or save callbacks that belong to another
 * cart. Its later checks compare a live or replacement cart against that snapshot.
 */
using System;
using FMOD.Studio;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.Environment;
using Sons.Gameplay;
using Sons.Gameplay.Swimming;
using Sons.Physics;
using UnityEngine;

namespace Dortelio.Sons {
public static partial class VehiclePreservation {
    private sealed partial record CartWaterState {
        internal void Restore(WaterLevelSensor sensor, bool resume) {
            // Capture runs on the live sensor before anything is written, so any check it makes
            // fails before the sensor is modified.
            Capture(sensor);
            // When resuming, age is the number of frames since capture; checked arithmetic throws
            // on overflow rather than wrapping. Without resume the stored frames are written back
            // unchanged.
            int age = resume ? checked(Time.frameCount - CapturedFrame) : 0;
            sensor._cachedWaterHeight = Height;
            sensor._cachedWaterDepth = Depth;
            sensor._waterVolumeLevelCache = Volume;
            sensor._cachedWaterNormal = U(Normal);
            sensor._cachedWaterSurfaceVelocity = U(Velocity);
            sensor._lastManualCheckPosition = U(CheckPosition);
            sensor._inCave = InCave;
            // Negative frame values are kept as they are, and the rest are shifted by age.
            // Example: captured at frame 100 with CacheFrame 98 and resumed at frame 160, age is
            // 60 and _cacheFrame becomes 158, so the cache is still 2 frames old.
            sensor._cacheFrame = CacheFrame < 0 ? CacheFrame : checked(CacheFrame + age);
            sensor._lastInCaveCheckFrame = CaveFrame < 0 ? CaveFrame : checked(CaveFrame + age);
            sensor._triggerStayCheckIntervalOffset = TriggerOffset;
            CartWaterState after = Capture(sensor);
            // Record equality covers every member except the three frame fields, which are
            // replaced with this record's values. The two frame fields are then checked separately
            // against their age-shifted targets.
            Require(after with {CapturedFrame = CapturedFrame, CacheFrame = CacheFrame, CaveFrame = CaveFrame} == this &&
                    after.CacheFrame == (CacheFrame < 0 ? CacheFrame : checked(CacheFrame + age)) &&
                    after.CaveFrame == (CaveFrame < 0 ? CaveFrame : checked(CaveFrame + age)),
                "Dry water-cache readback failed.");
        }
    }

    /// <summary>
    /// The members mirror the float controller's private fields one for one, so record equality can
    /// serve as a readback check.
    /// </summary>
    private sealed record CartFloatState(float WaterLevel, float WaterDepth, float PressureTimer,
        float LastPressureGoal, float PressureGoal, float DefaultDrag, float DefaultAngularDrag, float TotalForce,
        float TotalWaterForce, float WaterLogged, int RandomOffset) {
        internal static CartFloatState Capture(FloatController floating) {
            RequireExactSaveType<FloatController>(floating);
            // Capture is allowed only when the body is out of water, no drag has been applied and
            // both force lists exist and are empty. These fields are not captured and could not be
            // restored.
            Require(!floating._isInWater && !floating._appliedRigidbodyDrag && floating._waterForces != null &&
                    floating._waterForces.Count == 0 && floating._gizmoForces != null && floating._gizmoForces.Count == 0, "Active buoyancy, applied drag or force history cannot be migrated.");
            return new CartFloatState(Finite(floating._waterLevel), Finite(floating._waterDepth),
                Finite(floating._pressureFluctuationGoalTimer), Finite(floating._lastPressureFluctuationGoal),
                Finite(floating._pressureFluctuationGoal), Finite(floating._defaultDrag),
                Finite(floating._defaultAngularDrag), Finite(floating._totalForceMag),
                Finite(floating._totalWaterForceFactor), Finite(floating._waterLoggedFactor),
                floating._frameRandomOffset);
        }

        internal void Restore(FloatController floating) {
            // Capture checks the quiet preconditions on the target before any field is
            // overwritten.
            Capture(floating);
            floating._waterLevel = WaterLevel;
            floating._waterDepth = WaterDepth;
            floating._pressureFluctuationGoalTimer = PressureTimer;
            floating._lastPressureFluctuationGoal = LastPressureGoal;
            floating._pressureFluctuationGoal = PressureGoal;
            floating._defaultDrag = DefaultDrag;
            floating._defaultAngularDrag = DefaultAngularDrag;
            floating._totalForceMag = TotalForce;
            floating._totalWaterForceFactor = TotalWaterForce;
            floating._waterLoggedFactor = WaterLogged;
            floating._frameRandomOffset = RandomOffset;
            // Equality compares all eleven members, so any write the native object does not keep
            // fails here.
            Require(Capture(floating) == this, "Dry buoyancy-state readback failed.");
        }
    }

    private sealed partial class CartLocalState {
        /// <summary>
        /// Not readonly, because CopyTimerExpectations replaces it. Index 0 is the idle brake
        /// timer, 1 the shove cooldown and 2 the reverse beep, matching RequirePausedTimers.
        /// </summary>
        private CartTimerState[] _timers;
        /// <summary>
        /// _water, _floating, _paths and _enabled are parallel to the components array. A slot in
        /// _water or _floating is null unless the component at that index is of that kind.
        /// </summary>
        private readonly CartWaterState[] _water;
        private readonly CartFloatState[] _floating;
        private readonly string[] _paths;
        private readonly bool[] _enabled;
        private readonly float _cloud;
        private readonly TimeOfDay _time;
        private readonly bool _lights;
        private readonly bool _distanceActive;
        private readonly bool _kinematic;
        private readonly bool _shove;
        private readonly int _zoom;
        private readonly int _terrainAudio;
        private readonly System.Numerics.Quaternion _waterRotation;

        private CartLocalState(Binding binding, Component[] components) {
            GolfCartController cart = binding.Cart;
            // The cart must be quiet before anything is captured, so the snapshot never holds
            // state that is still moving.
            RequireQuiet(binding);
            _timers = [
                CartTimerState.Capture(cart._idleBrakeTimer),
                CartTimerState.Capture(cart._shoveCooldownTimer),
                CartTimerState.Capture(cart._reverseBeepTimer)
            ];
            _water = new CartWaterState[components.Length];
            _floating = new CartFloatState[components.Length];
            _paths = new string[components.Length];
            _enabled = new bool[components.Length];
            for (int i = 0; i < components.Length; i++) {
                Component component = components[i];
                _paths[i] = Path(binding.Entity.transform, component.transform);
                // The cast throws if a component is not a Behaviour.
                _enabled[i] = ((Behaviour)component).enabled;
                if (component is WaterLevelSensor sensor) {
                    // If the sensor has no rigidbody, the lifted comparison is false and the check
                    // fails.
                    Require(sensor._rigidBody?.Pointer ==
                            binding.Body.Pointer, "A water sensor is bound to a different physics body.");
                    _water[i] = CartWaterState.Capture(sensor);
                } else if (component is FloatController floating) {
                    Require(floating._rigidbody?.Pointer ==
                            binding.Body.Pointer, "Buoyancy is bound to a different physics body.");
                    _floating[i] = CartFloatState.Capture(floating);
                }
            }

            _cloud = Finite(cart._cloudFactor);
            _time = cart._currentTimeOfDay;
            _lights = cart._lightsOn;
            _distanceActive = cart._distanceActivated;
            _kinematic = cart._setToKinematic;
            _zoom = cart._currentZoomLevel;
            _shove = cart._registeredShoveInteractions;
            _terrainAudio = (int)cart._terrainAudioType;
            _waterRotation = Q(cart._activeWaterLevelSensorOffsetRotation);
        }

        internal static CartLocalState Capture(Binding binding, Component[] components) =>
            new(binding, components);

        internal void RequireQuiet(Binding binding) {
            GolfCartController cart = binding.Cart;
            Require(
                !cart._isInDeepWater && cart._lightSetCoroutine == null && cart._driverConnectIkCoroutine == null &&
                !cart.IsInvoking(), "Pending invokes, light/IK coroutines or deep-water state cannot be preserved.");
            CartOccupants occupants = OccupantsFor(cart);
            // When an occupants record exists, it validates the driver callbacks; otherwise all
            // four events must be empty.
            if (occupants != null) {
                occupants.RequireCallbacks(cart);
            } else {
                Require(cart.OnLocalDriverConnected == null && cart.OnLocalDriverDisconnected == null &&
                        cart.OnNetworkDriverConnected == null && cart.OnNetworkDriverDisconnected == null,
                    "Cart event subscribers require explicit reference repair; they cannot be discarded.");
            }

            RequireSaveCallback(binding.Saver._onSerializeCallback, cart, "OnSerialize");
            RequireSaveCallback(binding.Saver._onDeserializeCallback, cart, "OnDeserialize");
            Quiet(cart._engineAudioEventInstance);
            Quiet(cart._beepAudioEventInstance);
            Quiet(cart._hornEventInstance);
            // The list must exist and hold at most four instances; each instance must then be
            // stopped.
            Require(cart._wheelEventInstances != null && cart._wheelEventInstances.Count <= 4,
                "Cart wheel-audio ownership is unavailable.");
            var wheel = cart._wheelEventInstances.GetEnumerator();
            while (wheel.MoveNext()) Quiet(wheel.Current);
        }

        private static void Quiet(EventInstance instance) {
            // An instance with no handle owns no sound, so there is nothing to check.
            if (!instance.hasHandle()) return;
            // A failed query for the playback state also counts as not stopped.
            Require(instance.isValid() && instance.getPlaybackState(out var state) == FMOD.RESULT.OK &&
                    state == PLAYBACK_STATE.STOPPED, "Active, stopping or invalid audio cannot be moved to a new cart lifetime.");
        }

        private static void RequireSaveCallback(
            Il2CppSystem.Delegate callback,
            GolfCartController cart,
            string method) {
            Require(
                callback != null && !callback.WasCollected, "Native cart save callback is unavailable.");
            Il2CppReferenceArray<Il2CppSystem.Delegate> invocations =
                callback.GetInvocationList();
            // Exactly one invocation is accepted, targeting this cart's native object through a
            // method with the given name. Any extra subscriber, or one from another cart, fails.
            bool exact = invocations != null && invocations.Length == 1 &&
                         invocations[0].Target?.Pointer == cart.Pointer &&
                         invocations[0].Method?.Name == method;
            Require(exact, "The save callback does not belong exclusively to this cart lifetime.");
        }

        internal void RequireCompatible(CartLocalState target) {
            Require(Equal<string>(_paths, target._paths) && Equal<bool>(_enabled, target._enabled),
                "Replacement water/buoyancy topology or component policy differs.");
            // Beyond matching paths, each index must hold the same kind of component in both
            // states, water sensor or float controller.
            for (int i = 0; i < _paths.Length; i++) Require(
                (_water[i] == null) == (target._water[i] == null) &&
                (_floating[i] == null) == (target._floating[i] == null),
                "Replacement native writer kinds differ.");
        }

        /// <summary>
        /// Clone gives this state its own array, so later replacing that array here does not alter
        /// the source's array.
        /// </summary>
        internal void CopyTimerExpectations(CartLocalState source) => _timers =
            (CartTimerState[])source._timers.Clone();

        internal void RequireUnchanged(Binding binding, Component[] components) {
            RequireQuiet(binding);
            RequireCartValues(binding.Cart, "Suspended cart local state changed.");
            // The components must be passed in the same order as at capture, since each index is
            // compared with the stored path.
            for (int i = 0; i < components.Length; i++) {
                Require(
                    _paths[i] == Path(binding.Entity.transform, components[i].transform) &&
                    ((Behaviour)components[i]).enabled == _enabled[i], "Held component topology changed.");
                // Only CapturedFrame is taken from the stored record. The cache and cave frames
                // must match exactly, so a suspended sensor must not have refreshed its cache.
                if (_water[i] != null) Require(CartWaterState.Capture(
                        (WaterLevelSensor)components[i]) with {
                        CapturedFrame = _water[i].CapturedFrame
                    } == _water[i],
                    "Suspended water cache changed.");
                if (_floating[i] != null) Require(CartFloatState.Capture(
                        (FloatController)components[i]) == _floating[i],
                    "Suspended buoyancy state changed.");
            }
        }

        internal void PauseTimers(GolfCartController cart) {
            // Each timer's _stopped flag is set directly, and the result is then verified against
            // the stored timer expectations.
            cart._idleBrakeTimer._stopped = true;
            cart._shoveCooldownTimer._stopped = true;
            cart._reverseBeepTimer._stopped = true;
            RequirePausedTimers(cart);
        }

        internal void RequirePausedTimers(GolfCartController cart) {
            _timers[0].RequirePaused(cart._idleBrakeTimer);
            _timers[1].RequirePaused(cart._shoveCooldownTimer);
            _timers[2].RequirePaused(cart._reverseBeepTimer);
        }
    }
}
}
