/*
 * Drives a player rider along a native zipline hook on the server, then carries the hook's exit
 * velocity into a short, fading ground force after detach. TryEnter places the rider on the rope
 * and has the controller create a hook. TryAdopt or TryRestore then wrap a hook in a motor, which
 * is registered in Active by rider entity and subscribed to the global late update. Each late
 * update adds the hook's acceleration, clamps its speed and sets ExitRequired on ground, impact or
 * destination contact; TryDetach then runs the native detach once the queued physics step has
 * passed, and returns an exit record. ExitContinuation, kept per bridge in ExitContinuations,
 * fades that exit force until its accumulated time reaches one second, and the ground mover
 * applies it through TryApplyGroundExitForces. Motor methods revalidate the whole binding through
 * Current and, on a mismatch, stop the motor and freeze the hook and rider as kinematic instead of
 * releasing them.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Bolt;
using Il2CppInterop.Runtime.Injection;
using Dortelio.Loader;
using RedLoader;
using Sons.Gameplay.ZipLines;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Motor for one server-side player rider on one native hook. An instance is created only inside
/// TryAdopt, after its own Current check passes. Once Stop or Retire sets _disposed it never acts
/// again, so a later ride needs a new TryAdopt or TryRestore.
/// </summary>
public sealed class PlayerFlightZipline : IDisposable
        {
                /// <summary>
                /// Per-bridge continuation that keeps applying a detach's exit velocity after the
                /// rider has returned to ground movement. An observed coroutine shrinks _force once
                /// per fixed update. Meanwhile the ground mover calls ApplyGroundForces at most
                /// once per fixed step to push its own steering change and the current _force into
                /// the same body.
                /// </summary>
                internal sealed class ExitContinuation : IDisposable
                        {
                                private readonly PlayerBridge _bridge;
                                private readonly Rigidbody _body;
                                private readonly int _bodyId;
                                /// <summary>
                                /// Thread that built the instance; Current and Dispose refuse to
                                /// act from any other thread.
                                /// </summary>
                                private readonly int _thread = Environment.CurrentManagedThreadId;
                                private readonly PlayerFlightZiplineExit _exit;
                                /// <summary>
                                /// Handle of the running fade coroutine; null before the start,
                                /// after Completed and after Dispose.
                                /// </summary>
                                private Coroutine _routine;
                                private float _elapsed;
                                /// <summary>
                                /// The multiplier starts at 1 and the force at the full exit
                                /// velocity; PreserveExitForce only ever scales both down.
                                /// </summary>
                                private float _multiplier = 1f;
                                private Vector3 _force;
                                /// <summary>
                                /// Fixed time of the last ApplyGroundForces call. NaN never
                                /// compares equal, so the first call in any step passes the
                                /// once-per-step check.
                                /// </summary>
                                private double _forceStep = double.NaN;
                                private bool _disposed;
                                /// <summary>
                                /// True while a PreserveExitForce step body is running; Dispose
                                /// reads it so that it never stops the routine from inside that
                                /// routine's own step.
                                /// </summary>
                                private bool _inside;

                                /// <summary>
                                /// Starts true and turns false when the fade ends, when the routine
                                /// ends in any way, or on Dispose; TryApplyGroundExitForces skips a
                                /// continuation once this is false.
                                /// </summary>
                                internal bool ForceActive { get; private set; } = true;
                                internal string Failure { get; private set; }
                                internal float Elapsed => _elapsed;
                                internal float Multiplier => _multiplier;
                                internal Vector3 Force => _force;

                                private ExitContinuation(PlayerBridge bridge, Rigidbody body, PlayerFlightZiplineExit exit)
                                        {
                                                _bridge = bridge;
                                                _body = body;
                                                // Instance id kept so that Current and Completed can
                                                // tell the same native body from a replacement
                                                // behind the same reference.
                                                _bodyId = body.GetInstanceID();
                                                _exit = exit;
                                                _force = exit.Velocity;
                                        }

                                internal static bool TryStart(
                                        PlayerBridge bridge,
                                        Rigidbody body,
                                        PlayerFlightZiplineExit exit,
                                        out ExitContinuation continuation,
                                        out string detail)
                                        {
                                                continuation = null;
                                                // Preset failure message, returned by every early
                                                // false below except a coroutine start failure or a
                                                // failure recorded during the start.
                                                detail = "Zipline exit requires the resumed exact ground body and a single native force lifetime.";
                                                // Must start outside a fixed step, with a live body,
                                                // and only one continuation may exist per bridge; a
                                                // second start while one is registered is refused.
                                                if (bridge == null || !Alive(body) || Time.inFixedTimeStep || ExitContinuations.ContainsKey(bridge))
                                                        return false;

                                                var candidate = new ExitContinuation(bridge, body, exit);
                                                // Nothing is registered unless the rider already
                                                // passes Current: ground mode committed for this
                                                // exit's sequence, and the same dynamic, colliding,
                                                // unparented body.
                                                if (!candidate.Current())
                                                        return false;
                                                // Registration and the Retired subscription happen
                                                // before the routine starts, so that Dispose, which
                                                // undoes both, can serve every later failure path.
                                                ExitContinuations.Add(bridge, candidate);
                                                bridge.Retired += candidate.Dispose;
                                                if (!Dortelio.Loader.Coroutines.TryStartObserved(
                                                        candidate.PreserveExitForce(),
                                                        candidate.Completed,
                                                        out var routine,
                                                        out detail))
                                                {
                                                        candidate.Dispose();
                                                        return false;
                                                }
                                                // The handle is stored only after the start returns,
                                                // so a Dispose before this point has no routine to
                                                // stop.
                                                candidate._routine = routine;
                                                // Completed may already have recorded a failure
                                                // while the routine was being started; in that case
                                                // the start is undone and its message returned.
                                                if (candidate.Failure != null)
                                                {
                                                        detail = candidate.Failure;
                                                        candidate.Dispose();
                                                        return false;
                                                }
                                                continuation = candidate;
                                                return true;
                                        }

                                /// <summary>
                                /// Re-checks the live rider on every use. It requires the same
                                /// thread, a server with gameplay active, native ground mode
                                /// committed under this exit's sequence, and the current carrier
                                /// entity. The entity's rigidbody must be the retained body, with
                                /// the same pointer and instance id, still dynamic, still colliding
                                /// and unparented. Any mismatch returns false, and the callers turn
                                /// that into an exception.
                                /// </summary>
                                private bool Current()
                                        {
                                                if (_disposed || Environment.CurrentManagedThreadId != _thread ||
                                                    !_bridge.IsGameplayActive || !_bridge.IsServer ||
                                                    !_bridge.IsCommittedMovementMode(PlayerClientMovement.NativeModeKey.Ground(_exit.ExitSequence)) ||
                                                    !_bridge.TryReadCurrentTarget(out var entity) || !Alive(entity) ||
                                                    !PlayerRoles.IsCurrentCarrier(entity) || !Alive(_body) ||
                                                    _body.GetInstanceID() != _bodyId || !Same(entity.GetComponent<Rigidbody>(), _body) ||
                                                    _body.isKinematic || !_body.detectCollisions ||
                                                    entity.transform.parent != null)
                                                {
                                                        return false;
                                                }
                                                return true;
                                        }

                                /// <summary>
                                /// Each fixed update blends _multiplier toward zero by the elapsed
                                /// time and scales _force by it, so the decay compounds. With steps
                                /// of 0.02, the first pass has _elapsed 0 and keeps the multiplier
                                /// at 1. The second sets it to 0.98 and the third to 0.98 × 0.96 =
                                /// 0.9408, and _force is multiplied by each in turn. The loop ends
                                /// once _elapsed reaches 1.
                                /// </summary>
                                private IEnumerator PreserveExitForce()
                                        {
                                                var wait = new WaitForFixedUpdate();
                                                while (_elapsed < 1f)
                                                {
                                                        // Set before any check, so that a Dispose triggered
                                                        // while this step is running leaves the routine in
                                                        // place; the next Current then sees _disposed, the
                                                        // step throws and the routine ends.
                                                        _inside = true;
                                                        try
                                                        {
                                                                // A lost binding, or a clock that is not finite or
                                                                // is negative, throws. That ends the coroutine and
                                                                // reaches Completed as a failure.
                                                                if (!Current() || !float.IsFinite(Time.deltaTime) || Time.deltaTime < 0f)
                                                                        throw new InvalidOperationException("Zipline exit force lost its exact active ground body or clock.");
                                                                _multiplier = Mathf.Lerp(_multiplier, 0f, _elapsed);
                                                                _force *= _multiplier;
                                                                _elapsed += Time.deltaTime;
                                                                // Repeated scaling could underflow or overflow; a
                                                                // non-finite force or clock ends the fade as a
                                                                // failure instead of feeding bad values to physics.
                                                                if (!Finite(_force) || !float.IsFinite(_elapsed))
                                                                        throw new InvalidOperationException("Zipline exit force became non-finite.");
                                                        }
                                                        finally
                                                        {
                                                                _inside = false;
                                                        }
                                                        // Resumes after the next physics step, so the fade
                                                        // advances once per fixed update and not once per
                                                        // rendered frame.
                                                        yield return wait;
                                                }
                                                // Normal end: later TryApplyGroundExitForces calls
                                                // find the force inactive and return false.
                                                ForceActive = false;
                                        }

                                /// <summary>
                                /// Called by the ground mover inside a fixed step. Applies the
                                /// mover's own velocity change first and then the remaining exit
                                /// force, both as velocity changes on the retained body. A
                                /// different body, a non-finite change, a lost binding, a call
                                /// outside a fixed step or a second call in the same step throws
                                /// before anything is applied. The fade force is therefore added at
                                /// most once per step.
                                /// </summary>
                                internal void ApplyGroundForces(Rigidbody body, Vector3 change)
                                        {
                                                if (!Current() || !Same(body, _body) || !Time.inFixedTimeStep ||
                                                    !Finite(change) || _forceStep == Time.fixedTimeAsDouble)
                                                        throw new InvalidOperationException("Zipline exit steering was not applied once to its retained ground body.");
                                                _body.AddForce(change, ForceMode.VelocityChange);
                                                _body.AddForce(_force, ForceMode.VelocityChange);
                                                // Marks this fixed time as used; a repeat call
                                                // before physics advances fails the check above.
                                                _forceStep = Time.fixedTimeAsDouble;
                                        }

                                /// <summary>
                                /// Completion callback of the observed routine. A normal end only
                                /// clears ForceActive. An early end or an exception records Failure
                                /// and freezes the body as kinematic if it is still the same
                                /// instance, swallowing any error from that write. After Dispose it
                                /// changes nothing.
                                /// </summary>
                                private void Completed(bool completed, Exception error)
                                        {
                                                _routine = null;
                                                if (_disposed)
                                                        return;
                                                if (!completed || error != null)
                                                {
                                                        Failure = "Native zipline exit force lifetime ended unexpectedly" +
                                                                (error == null ? "." : " (" + error.GetType().Name + ").");
                                                        try
                                                        {
                                                                if (Alive(_body) && _body.GetInstanceID() == _bodyId)
                                                                        _body.isKinematic = true;
                                                        }
                                                        catch (Exception)
                                                        {
                                                        }
                                                }
                                                ForceActive = false;
                                        }

                                /// <summary>
                                /// Only the creating thread can dispose, and only once. It
                                /// unsubscribes from Retired and removes the ExitContinuations
                                /// entry only if that entry is still this instance, so a newer
                                /// continuation for the bridge is left alone. It then stops the
                                /// routine unless the routine is mid-step.
                                /// </summary>
                                public void Dispose()
                                        {
                                                if (_disposed || Environment.CurrentManagedThreadId != _thread)
                                                        return;
                                                _disposed = true;
                                                ForceActive = false;
                                                _bridge.Retired -= Dispose;
                                                if (ExitContinuations.TryGetValue(_bridge, out var registered) &&
                                                    ReferenceEquals(registered, this))
                                                        ExitContinuations.Remove(_bridge);
                                                var routine = _routine;
                                                _routine = null;
                                                if (routine != null && !_inside)
                                                {
                                                        try
                                                        {
                                                                Dortelio.Loader.Coroutines.StopOwned(routine);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                                // A failed stop is kept in Failure and is not
                                                                // rethrown, because disposal has already cleared the
                                                                // registration.
                                                                Failure = "Zipline exit iterator retirement failed (" + ex.GetType().Name + ").";
                                                        }
                                                }
                                        }
                        }

                /// <summary>
                /// Whether DispatchLate is subscribed to the global late update; it keeps binding
                /// and unbinding to at most once each.
                /// </summary>
                private bool _dispatchBound;
                /// <summary>
                /// Last successful detach result. A repeated TryDetach with the same exit sequence
                /// returns it even after the motor has retired.
                /// </summary>
                private PlayerFlightZiplineExit? _exit;
                /// <summary>
                /// Fixed time at which the last late-update force was queued; NaN means none.
                /// Capture and detach wait until fixed time has moved past it.
                /// </summary>
                private double _forceQueuedAtFixedTime = double.NaN;
                private readonly PlayerBridge _bridge;
                private readonly BoltEntity _entity;
                private readonly BoltEntity _hookEntity;
                private readonly ZipLineController _controller;
                private readonly ZiplineHook _hook;
                private readonly ZipLineAnchor _destination;
                private readonly Transform _rider;
                private readonly Transform _hookTransform;
                private readonly Rigidbody _body;
                private readonly Rigidbody _riderBody;
                /// <summary>
                /// Re-invoked on every Current check, so losing exclusive movement authority stops
                /// the motor at its next step.
                /// </summary>
                private readonly Func<bool> _hasExclusiveAuthority;
                /// <summary>
                /// Instance ids, the hook network id and the scene handle captured at adoption.
                /// Current compares them every time to catch an object replaced or moved behind the
                /// same reference.
                /// </summary>
                private readonly int _entityId;
                private readonly int _hookId;
                private readonly int _bodyId;
                private readonly int _riderBodyId;
                private readonly int _scene;
                private readonly ulong _hookNetworkId;
                private readonly BoltEntity _controllerEntity;
                private readonly int _controllerId;
                private readonly int _destinationId;
                /// <summary>
                /// Native pointers of the hook's detach delegate, rider collider array and raycast
                /// hit buffer at adoption; if any of them is swapped, Current fails.
                /// </summary>
                private readonly IntPtr _detachRequest;
                private readonly IntPtr _colliders;
                private readonly IntPtr _hits;
                /// <summary>
                /// Rider pose relative to the hook at adoption. Current requires the rider to stay
                /// within 0.001 units (squared 0.000001) and 0.01 degrees of it.
                /// </summary>
                private readonly Vector3 _riderLocalPosition;
                private readonly Quaternion _riderLocalRotation;
                private readonly int _thread = Environment.CurrentManagedThreadId;
                /// <summary>
                /// Starts at -1 so that the first late update runs; after that TryLateUpdate acts
                /// at most once per rendered frame.
                /// </summary>
                private int _lastFrame = -1;
                private bool _disposed;
                /// <summary>
                /// Subscribes DispatchLate to the global late-update event and returns true if it
                /// is already bound. The flag is set before subscribing, so the Stop on failure,
                /// whose Retire calls UnbindDispatch, also calls Unsubscribe. On failure it returns
                /// Stop's false with Stop's detail.
                /// </summary>
                private bool BindDispatch(out string detail)
                        {
                                detail = "Zipline frame dispatch is already bound.";
                                if (_dispatchBound)
                                        return true;
                                try
                                {
                                        _dispatchBound = true;
                                        GlobalEvents.OnLateUpdate.Subscribe(DispatchLate, 0, false);
                                        return true;
                                }
                                catch (Exception ex)
                                {
                                        return Stop("Zipline dispatch binding failed (" + ex.GetType().Name + ").", out detail);
                                }
                        }

                /// <summary>
                /// Clears the flag before unsubscribing, so a second call from Retire does nothing.
                /// </summary>
                private void UnbindDispatch()
                        {
                                if (!_dispatchBound)
                                        return;
                                _dispatchBound = false;
                                GlobalEvents.OnLateUpdate.Unsubscribe(DispatchLate);
                        }

                /// <summary>
                /// Late-update handler. Its result and detail are dropped; failures show up through
                /// IsDisposed and StopReason.
                /// </summary>
                private void DispatchLate() => TryLateUpdate(out _);

                /// <summary>
                /// One exit continuation per bridge; TryStart adds entries,
                /// ExitContinuation.Dispose removes them, and TryApplyGroundExitForces looks them
                /// up.
                /// </summary>
                private static readonly Dictionary<PlayerBridge, ExitContinuation> ExitContinuations = new();

                /// <summary>
                /// Server-side entry. It validates the bridge, the current carrier and the
                /// controller's network state, places the rider on the rope facing along it, has
                /// the controller create and attach a hook, disables that hook and hands it to
                /// TryAdopt. retainedHook is set whenever a hook was created, even when adoption
                /// then fails, so the caller can locate it.
                /// </summary>
                public static bool TryEnter(
                        PlayerBridge bridge,
                        ZipLineController controller,
                        ulong controllerNetworkId,
                        ZipLineAnchor destination,
                        uint transitionSequence,
                        float connectedHeightOffset,
                        Func<bool> hasExclusiveAuthority,
                        out PlayerFlightZipline motor,
                        out ZiplineHook retainedHook,
                        out string detail)
                        {
                                motor = null;
                                retainedHook = null;
                                detail = "Zipline entry requires an admitted exact rope/anchor and held authoritative rider.";
                                // Argument checks come before any engine access; a zero transition
                                // sequence or a zero controller network id counts as unset.
                                if (!GameBuild.IsRecognized || bridge?.IsServer != true || !bridge.IsGameplayActive ||
                                        transitionSequence == 0u || controllerNetworkId == 0 ||
                                        !float.IsFinite(connectedHeightOffset) || hasExclusiveAuthority == null)
                                        return false;

                                try
                                {
                                        // The controller must be an attached, locally owned entity
                                        // whose network id equals the admitted one, in the rider's
                                        // scene and active. It must not be chaining to or
                                        // connected with another zipline, and the destination must
                                        // be one of its two anchors. The rider must be unparented
                                        // and not already driven by a motor in Active.
                                        if (Time.inFixedTimeStep ||
                                                !bridge.TryReadCurrentTarget(out var current) || !Alive(current) ||
                                                !PlayerRoles.IsCurrentCarrier(current) || !hasExclusiveAuthority() ||
                                                Active.ContainsKey(current.Pointer) ||
                                                !Alive(controller) || !Alive(controller.entity) ||
                                                !controller.entity.isAttached || !controller.entity.isOwner ||
                                                controller.entity.source != null ||
                                                controller.entity.networkId.PackedValue != controllerNetworkId ||
                                                !Alive(destination) ||
                                                !Same(destination, controller._anchorA) &&
                                                !Same(destination, controller._anchorB) ||
                                                controller.gameObject.scene.handle != current.gameObject.scene.handle ||
                                                !controller.gameObject.activeInHierarchy ||
                                                controller._shouldDaisiyChainZipline || controller._connectingToAnotherZipline ||
                                                Alive(controller._ziplineConnectionForAnchorA) ||
                                                Alive(controller._ziplineConnectionForAnchorB) ||
                                                !Alive(controller._ziplineHookAsset) ||
                                                current.transform.parent != null)
                                        {
                                                return false;
                                        }

                                        var rider = current.GetComponent<Rigidbody>();
                                        var retained = controller._hooks;
                                        // The rider body must already be kinematic and the
                                        // controller's hook list readable; neither is changed if
                                        // entry is refused here.
                                        if (!Alive(rider) || !rider.isKinematic || retained == null || retained.WasCollected)
                                                return false;
                                        // Refuses entry if any live hook on this controller
                                        // already carries this rider.
                                        for (var i = 0; i < retained.Count; i++)
                                                if (Alive(retained[i]) && Same(retained[i].RiderTransform, current.transform))
                                                        return false;

                                        // Verify the complete pure placement before mutating the rider.
                                        if (!TryGetConnectionFrame(controller, current.transform, out var position,
                                                        out var rotation) || !Same(
                                                        controller.GetDestinationAnchor(position, rotation * Vector3.forward),
                                                        destination))
                                                return false;
                                        // The height offset is added only after the destination
                                        // check, so the anchor choice uses the rope point itself.
                                        // Example: a rope point at y 12.0 with offset 1.5 places
                                        // the rider at y 13.5.
                                        position.y += connectedHeightOffset;
                                        if (!Finite(position))
                                                return false;

                                        // Only the yaw of the rope frame is kept, so a sloped rope
                                        // still leaves the rider upright. The transform and the
                                        // rigidbody are both set, so they agree before the hook is
                                        // created.
                                        var upright = Quaternion.Euler(0f, rotation.eulerAngles.y, 0f);
                                        current.transform.SetPositionAndRotation(position, upright);
                                        rider.position = position;
                                        rider.rotation = upright;
                                        // From here on the rider is attached to a native hook;
                                        // every failure below holds that hook and rider instead of
                                        // leaving them free.
                                        retainedHook = controller.CreateAndAttachToHook(current.transform, destination, false, true, 0f);
                                        if (!Alive(retainedHook))
                                        {
                                                detail = "Native zipline creation returned no hook; inspect retained controller custody before retrying.";
                                                return false;
                                        }
                                        // Disabled at once, because ValidHook, and therefore
                                        // TryAdopt and every later Current, accept only a disabled
                                        // hook; its motion then comes from TryLateUpdate.
                                        retainedHook.enabled = false;

                                        if (TryAdopt(
                                                bridge, controller, retainedHook, transitionSequence,
                                                hasExclusiveAuthority, out motor, out detail))
                                        {
                                                detail = "Native player hook created and adopted once; source action entry remains reliable-stream-owned.";
                                                return true;
                                        }

                                        // Adoption failed; no motor owns this hook or rider.
                                        HoldEntry(retainedHook, rider);
                                        // The adoption failure detail is kept after the entry
                                        // message so that the caller sees both.
                                        detail = "Native zipline entry did not qualify; retained hook/rider held for aggregate recovery. " + detail;
                                        return false;
                                }
                                catch (Exception ex)
                                {
                                        // On an exception the created hook, if any, and the
                                        // current rider body are frozen. HoldEntry skips a null or
                                        // dead hook, and any error while holding is swallowed so
                                        // that the first exception type is the one reported.
                                        try
                                        {
                                                if (bridge.TryReadCurrentTarget(out var maybe))
                                                        HoldEntry(retainedHook, maybe.GetComponent<Rigidbody>());
                                        }
                                        catch (Exception)
                                        {
                                        }
                                        detail = "Zipline entry failed (" + ex.GetType().Name + "); inspect exact controller/hook custody before retrying.";
                                        return false;
                                }
                        }

                /// <summary>
                /// Computes where and how an actor would hang on the rope without changing
                /// anything; TryEnter uses it before moving the rider. It fails on a dead object,
                /// non-finite actor pose, or a rope direction shorter than 0.001 units (squared
                /// 0.000001).
                /// </summary>
                internal static bool TryGetConnectionFrame(
                        ZipLineController controller, Transform actor, out Vector3 position, out Quaternion rotation)
                        {
                                position = default;
                                rotation = default;
                                if (!Alive(controller) || !Alive(actor) || !Finite(actor.position) || !Finite(actor.forward) ||
                                        !Finite(controller._ropeDirection) || controller._ropeDirection.sqrMagnitude < 0.000001f)
                                        return false;
                                // Projects a point two units ahead of the actor onto the rope, so
                                // the rider joins slightly in front of where they stand.
                                position = controller.CalculateClosestPointOnRope(actor.position + actor.forward * 2f);
                                // Faces along whichever rope direction is within 90 degrees of the
                                // actor's forward. An actor facing exactly opposite the rope
                                // direction (180 degrees) gets the negated direction; exactly 90
                                // degrees keeps the positive one.
                                var forward = Vector3.Angle(controller._ropeDirection, actor.forward) <= 90f
                                        ? controller._ropeDirection
                                        : -controller._ropeDirection;
                                rotation = Quaternion.LookRotation(forward, Vector3.up);
                                return Finite(position) && Finite(rotation);
                        }

                /// <summary>
                /// Entry point for the ground mover. Returns false when the bridge has no
                /// continuation or its force has ended. Otherwise the continuation applies both
                /// forces and returns true; any violation throws from ApplyGroundForces instead of
                /// returning false.
                /// </summary>
                public static bool TryApplyGroundExitForces(PlayerBridge bridge, Rigidbody body, Vector3 change)
                {
                        if (bridge == null || !ExitContinuations.TryGetValue(bridge, out var continuation) ||
                                !continuation.ForceActive)
                                return false;
                        continuation.ApplyGroundForces(body, change);
                        return true;
                }

                /// <summary>
                /// Records the hook's pose, momentum, impact delay, interpolation, destination flag
                /// and ExitRequired so that TryRestore can later rebuild the motor for the same
                /// hook. Only the creating thread, outside a fixed step, on a live motor can
                /// capture.
                /// </summary>
                public bool TryCapture(out PlayerFlightZiplineSnapshot snapshot, out string detail)
                {
                        snapshot = default;
                        detail = "Zipline capture requires the current retained hook outside a fixed step.";
                        // If a force was queued when fixed time was 10.00, capture is refused
                        // until a physics step has moved fixed time past 10.00, so the snapshot
                        // already includes that force's effect.
                        if (_disposed || Environment.CurrentManagedThreadId != _thread || Time.inFixedTimeStep ||
                                !double.IsNaN(_forceQueuedAtFixedTime) && Time.fixedTimeAsDouble <= _forceQueuedAtFixedTime)
                                return false;
                        try
                        {
                                // A binding change during capture stops the motor and freezes the
                                // hook and rider, rather than returning a stale snapshot.
                                if (!Current())
                                        return Stop("Zipline capture binding changed.", out detail);
                                if (!Finite(_body.position) || !Finite(_body.rotation) ||
                                        !Finite(_body.velocity) || !Finite(_body.angularVelocity))
                                        return Stop("Zipline capture pose is not finite.", out detail);
                                // The rider local pose comes from adoption and not from the live
                                // transform; Current has just checked that the two still match.
                                snapshot = new PlayerFlightZiplineSnapshot(
                                        Identity, _body.position, _body.rotation, _body.velocity, _body.angularVelocity,
                                        _riderLocalPosition, _riderLocalRotation,
                                        _hook._delayImpactCheckTime, _hook._originalInterpolation, _hook.HasReachedDestination,
                                        ExitRequired);
                                detail = "Exact zipline hook pose, momentum, impact delay and destination state preserved.";
                                return true;
                        }
                        catch (Exception ex)
                        {
                                return Stop("Zipline capture failed (" + ex.GetType().Name + ").", out detail);
                        }
                }

                /// <summary>
                /// Rebuilds a motor for a hook that still exists from a captured state. The
                /// snapshot must match the bridge's current plan id, generation and network id. The
                /// live hook must match the snapshot: position and velocities within 0.001 units
                /// (squared 0.000001), rotations within 0.01 degrees, and the impact delay,
                /// interpolation mode and destination flag exactly. Only then is TryAdopt run.
                /// </summary>
                public static bool TryRestore(
                        PlayerBridge bridge, ZipLineController controller, ZiplineHook hook,
                        PlayerFlightZiplineSnapshot snapshot, Func<bool> hasExclusiveAuthority,
                        out PlayerFlightZipline motor, out string detail)
                        {
                                motor = null;
                                detail = "Zipline restoration requires the same approved hook and ordered identity.";
                                var identity = snapshot.Identity;
                                // Finite checks on the snapshot come first, so no engine object is
                                // read for a malformed snapshot.
                                if (bridge == null || identity.MigrationId != bridge.Plan.Id ||
                                        identity.Generation != bridge.Plan.Generation || identity.NetworkId != bridge.NetworkId ||
                                        !Finite(snapshot.HookPosition) || !Finite(snapshot.HookRotation) ||
                                        !Finite(snapshot.Velocity) || !Finite(snapshot.AngularVelocity) ||
                                        !Finite(snapshot.RiderLocalPosition) || !Finite(snapshot.RiderLocalRotation) ||
                                        !float.IsFinite(snapshot.ImpactDelayRemaining))
                                        return false;
                                try
                                {
                                        if (!Alive(controller) || !Alive(controller.entity) || !ValidHook(hook) ||
                                                controller.entity.networkId.PackedValue != identity.ControllerNetworkId ||
                                                hook.entity.networkId.PackedValue != identity.HookNetworkId ||
                                                !Same(hook.DestinationAnchor, identity.DestinationIsAnchorA ? controller._anchorA : controller._anchorB) ||
                                                (hook._rigidbody.position - snapshot.HookPosition).sqrMagnitude > 0.000001f ||
                                                Quaternion.Angle(hook._rigidbody.rotation, snapshot.HookRotation) > 0.01f ||
                                                (hook._rigidbody.velocity - snapshot.Velocity).sqrMagnitude > 0.000001f ||
                                                (hook._rigidbody.angularVelocity - snapshot.AngularVelocity).sqrMagnitude > 0.000001f ||
                                                !Alive(hook.RiderTransform) ||
                                                (hook.RiderTransform.localPosition - snapshot.RiderLocalPosition).sqrMagnitude > 0.000001f ||
                                                Quaternion.Angle(hook.RiderTransform.localRotation, snapshot.RiderLocalRotation) > 0.01f ||
                                                hook._delayImpactCheckTime != snapshot.ImpactDelayRemaining ||
                                                hook._originalInterpolation != snapshot.OriginalInterpolation || hook.HasReachedDestination != snapshot.ReachedDestination)
                                        {
                                                return false;
                                        }
                                        else if (!TryAdopt(bridge, controller, hook, identity.TransitionSequence,
                                                        hasExclusiveAuthority, out motor, out detail))
                                        {
                                                return false;
                                        }
                                        // Carried over after adoption, so a hook captured after
                                        // terminal contact still needs a detach and takes no
                                        // further late-update steps.
                                        motor.ExitRequired = snapshot.ExitRequired;
                                        return true;
                                }
                                catch (Exception ex)
                                {
                                        detail = "Zipline restore failed (" + ex.GetType().Name + ").";
                                        return false;
                                }
                        }

                /// <summary>
                /// Freezes whatever exists of a failed entry: it disables the hook, makes the hook
                /// body kinematic and makes the rider body kinematic. Null or destroyed objects are
                /// skipped.
                /// </summary>
                private static void HoldEntry(ZiplineHook hook, Rigidbody rider)
                        {
                                if (Alive(hook))
                                {
                                        hook.enabled = false;
                                        if (Alive(hook._rigidbody))
                                                hook._rigidbody.isKinematic = true;
                                }
                                if (Alive(rider))
                                        rider.isKinematic = true;
                        }

                /// <summary>
                /// Besides finite components, requires a squared norm above 0.0001 (a norm above
                /// 0.01), which rejects a zero or near-zero quaternion that could not describe a
                /// rotation.
                /// </summary>
                private static bool Finite(Quaternion value) =>
                        float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z) &&
                        float.IsFinite(value.w) && value.x * value.x + value.y * value.y + value.z * value.z + value.w * value.w > 0.0001f;

                public bool IsDisposed => _disposed;
                /// <summary>
                /// Set only by a successful TryDetach.
                /// </summary>
                public bool IsDetached { get; private set; }
                public bool ReachedDestination { get; private set; }
                public Vector3 ExitVelocity { get; private set; }
                public string StopReason { get; private set; }
                public PlayerFlightZiplineIdentity Identity { get; }
                /// <summary>
                /// Set at terminal contact or by detach, or carried over by TryRestore; while set,
                /// TryLateUpdate refuses to step.
                /// </summary>
                public bool ExitRequired { get; private set; }

                /// <summary>
                /// Captures references, instance ids, network ids, the scene handle, native
                /// pointers and the rider's local pose, so that Current can later detect any
                /// change. It does not validate anything; TryAdopt checks the inputs before calling
                /// it and calls Current right after.
                /// </summary>
                private PlayerFlightZipline(PlayerBridge bridge, BoltEntity entity, ZipLineController controller,
                        ZiplineHook hook, Rigidbody riderBody, uint transitionSequence, Func<bool> hasExclusiveAuthority)
                        {
                                _bridge = bridge;
                                _entity = entity;
                                _controller = controller;
                                _hook = hook;
                                _rider = entity.transform;
                                _body = hook._rigidbody;
                                _riderBody = riderBody;
                                _hookTransform = hook.transform;
                                _hookEntity = hook.entity;
                                _destination = hook.DestinationAnchor;
                                _hasExclusiveAuthority = hasExclusiveAuthority;
                                _entityId = entity.GetInstanceID();
                                _hookId = hook.GetInstanceID();
                                _bodyId = _body.GetInstanceID();
                                _riderBodyId = riderBody.GetInstanceID();
                                _hookNetworkId = _hookEntity.networkId.PackedValue;
                                _scene = entity.gameObject.scene.handle;
                                _controllerEntity = controller.entity;
                                _controllerId = controller.GetInstanceID();
                                _destinationId = _destination.GetInstanceID();
                                // Identity records the plan, the transition sequence, both network
                                // ids and whether the destination is anchor A. TryDetach and
                                // TryRestore require it to match.
                                Identity = new PlayerFlightZiplineIdentity(
                                        bridge.Plan.Id, bridge.Plan.Generation, bridge.NetworkId, transitionSequence,
                                        _controllerEntity.networkId.PackedValue, _hookNetworkId,
                                        Same(_destination, controller._anchorA));
                                _detachRequest = hook.OnDetachRequested.Pointer;
                                _colliders = hook._riderColliders.Pointer;
                                _hits = hook._raycastHits.Pointer;
                                _riderLocalPosition = _rider.localPosition;
                                _riderLocalRotation = _rider.localRotation;
                        }

                /// <summary>
                /// Wraps an existing hook in a motor. The hook must be valid, carry the current
                /// rider, appear exactly once in a controller that is not chaining, and hold the
                /// controller's own detach callback. The motor must then pass its own Current
                /// before it is registered in Active, subscribed to Retired and bound to late
                /// update.
                /// </summary>
                public static bool TryAdopt(
                        PlayerBridge bridge, ZipLineController controller, ZiplineHook hook, uint transitionSequence,
                        Func<bool> hasExclusiveAuthority, out PlayerFlightZipline motor, out string detail)
                        {
                                motor = null;
                                detail = "An exact disabled server hook, admitted rider and exclusive movement authority are required.";
                                if (!GameBuild.IsRecognized || bridge?.IsServer != true || !bridge.IsGameplayActive ||
                                        transitionSequence == 0u || hasExclusiveAuthority == null)
                                        return false;
                                try
                                {
                                        if (!bridge.TryReadCurrentTarget(out var current) || Time.inFixedTimeStep ||
                                                !Alive(current) || !Alive(controller) || !Alive(hook) ||
                                                Active.ContainsKey(current.Pointer) || !ValidHook(hook) ||
                                                !Same(hook.RiderTransform, current.transform) || !ControllerOwns(controller, hook) ||
                                                !NativeControllerCallback(controller, hook))
                                        {
                                                return false;
                                        }

                                        var rider = current.GetComponent<Rigidbody>();
                                        // The rider body must be kinematic while it hangs from the
                                        // hook; Current keeps requiring this.
                                        if (!Alive(rider) || !rider.isKinematic)
                                                return false;
                                        var candidate = new PlayerFlightZipline(bridge, current, controller, hook, rider,
                                                transitionSequence, hasExclusiveAuthority);
                                        // Failing here leaves nothing registered; the candidate is
                                        // simply dropped.
                                        if (!candidate.Current())
                                                return false;
                                        // Keyed by the rider entity's native pointer, so at most
                                        // one motor drives a rider; TryEnter and TryAdopt both
                                        // refuse a rider already present.
                                        Active.Add(current.Pointer, candidate);
                                        bridge.Retired += candidate.Dispose;
                                        // If binding fails, Stop has already retired the
                                        // candidate, removing it from Active, and frozen its hook
                                        // and rider.
                                        if (!candidate.BindDispatch(out detail))
                                                return false;
                                        motor = candidate;
                                        detail = "Retained server hook adopted; client action callbacks and hook recreation are not covered.";
                                        return true;
                                }
                                catch (Exception ex)
                                {
                                        detail = "Zipline adoption failed (" + ex.GetType().Name + ").";
                                        return false;
                                }
                        }

                /// <summary>
                /// One hook step per rendered frame, driven by DispatchLate. It adds the hook's
                /// acceleration along its forward axis, clamps speed to the hook's maximum, and
                /// checks ground clearance, impact and arrival. A terminal result sets ExitRequired
                /// and returns true; the caller must then run TryDetach.
                /// </summary>
                public bool TryLateUpdate(out string detail)
                        {
                                detail = "Zipline motion requires a new LateUpdate.";
                                if (_disposed || Environment.CurrentManagedThreadId != _thread ||
                                        Time.inFixedTimeStep || _lastFrame == Time.frameCount ||
                                        ExitRequired)
                                        return false;
                                try
                                {
                                        if (!Current())
                                                return Stop("Zipline actor, hook or callback binding changed.", out detail);

                                        // All inputs are read before the finite checks below, so a
                                        // bad value stops the motor before any force is added.
                                        var delta = Time.deltaTime;
                                        var hookPosition = _hookTransform.position;
                                        var rider = _rider.position;
                                        var destination = _destination.transform.position;
                                        // Acceleration is scaled by frame time and applied as a
                                        // velocity change. Example: acceleration 10 and a 0.016
                                        // second frame add 0.16 units per second along the hook's
                                        // forward axis.
                                        var force = _hookTransform.forward * (_hook._accelerationForce * delta);
                                        var velocity = _body.velocity;
                                        if (!float.IsFinite(delta) || delta <= 0f || !Finite(hookPosition) ||
                                                !Finite(rider) || !Finite(destination) || !Finite(force) || !Finite(velocity))
                                                return Stop("Zipline motion contains non-finite geometry or time.", out detail);

                                        // The frame is marked only once the step is known to
                                        // apply; an early refusal on the same frame does not
                                        // consume it.
                                        _lastFrame = Time.frameCount;
                                        _body.AddForce(force, ForceMode.VelocityChange);
                                        // Capture and detach wait until physics has moved past
                                        // this fixed time, so the queued velocity change is
                                        // applied first.
                                        _forceQueuedAtFixedTime = Time.fixedTimeAsDouble;
                                        // The clamp uses the velocity read before this frame's
                                        // force. Example: maximum 20 (squared 400) and velocity
                                        // (30, 0, 0) with squared length 900 resets the velocity
                                        // to (20, 0, 0).
                                        if (velocity.sqrMagnitude > _hook._maxVelocitySqr)
                                                _body.velocity = velocity.normalized * _hook._maxVelocity;

                                        var clearance = _hook._playerGroundClearance;
                                        // Terminal if the hook cannot keep the configured ground
                                        // clearance, if the impact check asks for a detach, or if
                                        // the hook is within the evacuation distance of the
                                        // destination. The checks run in that order and stop at
                                        // the first hit, and only the last marks
                                        // HasReachedDestination.
                                        var terminal = !_hook.CanClearGround(hookPosition, clearance,
                                                _hook._raycastHits, _hook._collideMask);
                                        if (!terminal)
                                                terminal = _hook.ShouldDetachToAvoidImpact(rider,
                                                        (destination - hookPosition).normalized,
                                                        _hook._playerCollisionRadius, clearance,
                                                        _hook._raycastHits, _hook._collideMask);
                                        if (!terminal && Vector3.Distance(hookPosition, destination) <=
                                                _hook._playerEvacuationDistanceToDestination)
                                        {
                                                _hook.HasReachedDestination = true;
                                                terminal = true;
                                        }
                                        if (terminal)
                                        {
                                                // From now on TryLateUpdate refuses to step; the
                                                // force already queued this frame stays, and the
                                                // actual detach is left to TryDetach.
                                                ExitRequired = true;
                                                detail = "Zipline terminal contact requires the exact ordered detach transaction.";
                                                return true;
                                        }

                                        detail = "Actor-relative native zipline dynamics applied; physics completion is still pending.";
                                        return true;
                                }
                                catch (Exception ex)
                                {
                                        return Stop("Zipline step failed (" + ex.GetType().Name + ").", out detail);
                                }
                        }

                /// <summary>
                /// Runs the native detach for this motor and returns the exit record that an exit
                /// continuation later consumes. It requires the matching identity and an exit
                /// sequence above the transition sequence. It waits until the last queued hook
                /// force has passed through physics, and afterwards checks that the native cleanup
                /// fully happened.
                /// </summary>
                public bool TryDetach(
                        PlayerFlightZiplineIdentity identity, uint exitSequence,
                        out PlayerFlightZiplineExit exit, out string detail)
                        {
                                exit = default;
                                detail = "An exact active hook and rider are required for detach.";
                                if (Environment.CurrentManagedThreadId != _thread ||
                                        Time.inFixedTimeStep ||
                                        identity != Identity ||
                                        exitSequence <= Identity.TransitionSequence)
                                        return false;

                                // A repeat with the same exit sequence returns the stored result
                                // and true even when the motor has already retired, so a retried
                                // request is answered instead of failing.
                                var previous = _exit;
                                if (previous.HasValue &&
                                        (previous.Value.ExitSequence == exitSequence))
                                {
                                        exit = previous.Value;
                                        detail = "Zipline detach already completed.";
                                        return true;
                                }

                                // Checked only after the replay check; a retired motor with no
                                // matching stored exit refuses.
                                if (_disposed)
                                        return false;
                                // Refused without stopping the motor, so the caller can retry
                                // after the next physics step.
                                if (!double.IsNaN(_forceQueuedAtFixedTime) &&
                                        Time.fixedTimeAsDouble <= _forceQueuedAtFixedTime)
                                {
                                        detail = "Accepted hook forces must finish their native physics step before detach.";
                                        return false;
                                }

                                try
                                {
                                        if (!Current())
                                                return Stop("Zipline detach binding changed.", out detail);

                                        // Exit velocity and destination state are read before the
                                        // native detach clears the hook, then used to verify the
                                        // rider body afterwards.
                                        ExitVelocity = _hook.GetVelocity();
                                        ReachedDestination = _hook.HasReachedDestination;
                                        var originalInterpolation = _hook._originalInterpolation;
                                        if (!Finite(ExitVelocity))
                                                return Stop("Zipline exit velocity is not finite.", out detail);

                                        // After the native detach, the rider must be unparented
                                        // and gone from the controller's hook list. The rider body
                                        // must be dynamic with gravity, back on the hook's
                                        // recorded interpolation, and moving within 0.001 units
                                        // (squared 0.000001) of the exit velocity. Anything else
                                        // stops the motor and freezes what remains.
                                        _controller.DetachRiderFromHook(_rider);
                                        if (!Alive(_rider) || _rider.parent != null || CountHook(_controller, _hook) != 0 ||
                                                !Alive(_riderBody) || _riderBody.isKinematic || !_riderBody.useGravity ||
                                                _riderBody.interpolation != originalInterpolation ||
                                                (_riderBody.velocity - ExitVelocity).sqrMagnitude > 0.000001f)
                                                return Stop("Native zipline detach did not complete its exact rider/body cleanup.", out detail);

                                        IsDetached = true;
                                        ExitRequired = true;
                                        exit = new PlayerFlightZiplineExit(
                                                Identity, exitSequence, _rider.position, _rider.rotation,
                                                ExitVelocity, ReachedDestination);
                                        // The rider body is made kinematic again after the checks
                                        // and stays held until another component releases it;
                                        // ExitContinuation.TryStart requires a non-kinematic body.
                                        _riderBody.isKinematic = true;
                                        _exit = exit;
                                        // Retire rather than Stop: the motor unregisters, but the
                                        // hook and bodies are left as the native detach left them,
                                        // apart from the rider hold above.
                                        Retire();
                                        detail = "Hook detached and controller cleanup completed; original-client exit effects still require delivery.";
                                        return true;
                                }
                                catch (Exception ex)
                                {
                                        return Stop("Zipline detach failed (" + ex.GetType().Name + ").", out detail);
                                }
                        }

                /// <summary>
                /// Full binding check run before every motor action. Any difference from the state
                /// captured at adoption returns false, and the caller then stops the motor. That
                /// covers identity, instance ids, network ids, pointers, scene, rider pose, hook
                /// validity and controller ownership.
                /// </summary>
                private bool Current()
                        {
                                // Global conditions: the creating thread, automatic physics
                                // simulation, a Bolt server, an available role service and the
                                // authority delegate still returning true.
                                if (_disposed || Environment.CurrentManagedThreadId != _thread ||
                                        !Physics.autoSimulation || !BoltNetwork.isServer || !PlayerRoles.IsAvailable ||
                                        !_hasExclusiveAuthority())
                                        return false;
                                // The rider must still hang from this exact hook at its adoption
                                // pose. Hook, body, entity, destination and controller must keep
                                // their pointers, instance ids and network ids. Both objects must
                                // be active in the adoption scene, that scene must use the default
                                // physics scene, and the controller must still list the hook once
                                // with its own detach callback.
                                if (!_bridge.IsGameplayActive || !_bridge.TryReadCurrentTarget(out var entity) ||
                                        !Same(entity, _entity) || entity.GetInstanceID() != _entityId || !PlayerRoles.IsCurrentCarrier(entity) ||
                                        !Alive(_rider) || !Same(entity.transform, _rider) ||
                                        !ValidHook(_hook) || _hook.GetInstanceID() != _hookId ||
                                        !Same(_hook._rigidbody, _body) || _body.GetInstanceID() != _bodyId ||
                                        !Same(_hook.transform, _hookTransform) || !Same(_hook.entity, _hookEntity) ||
                                        _hookEntity.networkId.PackedValue != _hookNetworkId ||
                                        !Same(_hook.DestinationAnchor, _destination) || _destination.GetInstanceID() != _destinationId ||
                                        !Same(_hook.RiderTransform, _rider) || !Same(_rider.parent, _hookTransform) ||
                                        (_rider.localPosition - _riderLocalPosition).sqrMagnitude >= 0.000001f ||
                                        Quaternion.Angle(_rider.localRotation, _riderLocalRotation) >= 0.01f || !Alive(_riderBody) ||
                                        _riderBody.GetInstanceID() != _riderBodyId || !_riderBody.isKinematic ||
                                        !Same(_riderBody.gameObject, entity.gameObject) ||
                                        _hook.OnDetachRequested?.Pointer != _detachRequest ||
                                        _hook._riderColliders.Pointer != _colliders || _hook._raycastHits.Pointer != _hits ||
                                        entity.gameObject.scene.handle != _scene || !entity.gameObject.activeInHierarchy ||
                                        _hook.gameObject.scene.handle != _scene || !_hook.gameObject.activeInHierarchy ||
                                        !Alive(_controller) || _controller.GetInstanceID() != _controllerId ||
                                        !Same(_controller.entity, _controllerEntity) ||
                                        _controllerEntity.networkId.PackedValue != Identity.ControllerNetworkId ||
                                        !Same(_destination, Identity.DestinationIsAnchorA ? _controller._anchorA : _controller._anchorB) ||
                                        !NativeControllerCallback(_controller, _hook) ||
                                        PhysicsSceneExtensions.GetPhysicsScene(entity.gameObject.scene) != Physics.defaultPhysicsScene ||
                                        !ControllerOwns(_controller, _hook))
                                {
                                        return false;
                                }
                                return true;
                        }

                /// <summary>
                /// A hook qualifies when it is disabled, carries a player, has no OnDetached
                /// handler, and belongs to an attached, locally owned entity with no source. Its
                /// body must be on its own object, dynamic and without gravity. Its buffers must be
                /// alive, with at least one raycast slot, and its tuning values finite and in
                /// range.
                /// </summary>
                private static bool ValidHook(ZiplineHook hook)
                        {
                                return Alive(hook) && !hook.enabled && hook._riderIsAPlayer && hook.OnDetached == null &&
                                        Alive(hook.entity) && hook.entity.isAttached && hook.entity.isOwner &&
                                        hook.entity.source == null && Alive(hook._rigidbody) && !hook._rigidbody.isKinematic &&
                                        !hook._rigidbody.useGravity && Same(hook._rigidbody.gameObject, hook.gameObject) &&
                                        Alive(hook.DestinationAnchor) && hook._riderColliders != null && !hook._riderColliders.WasCollected &&
                                        hook._raycastHits != null && !hook._raycastHits.WasCollected && hook._raycastHits.Length > 0 &&
                                        Nonnegative(hook._accelerationForce) && Positive(hook._maxVelocity) &&
                                        float.IsFinite(hook._maxVelocitySqr) && hook._maxVelocitySqr == hook._maxVelocity * hook._maxVelocity &&
                                        Positive(hook._playerGroundClearance) && Positive(hook._playerCollisionRadius) &&
                                        Nonnegative(hook._playerEvacuationDistanceToDestination) && float.IsFinite(hook._delayImpactCheckTime);
                        }

                /// <summary>
                /// True when the controller is an attached, locally owned entity with no source, is
                /// not chaining or connected to another zipline, has the hook's destination as one
                /// of its anchors, and lists the hook exactly once.
                /// </summary>
                private static bool ControllerOwns(ZipLineController controller, ZiplineHook hook)
                        {
                                return Alive(controller) && Alive(controller.entity) && controller.entity.isAttached && controller.entity.isOwner &&
                                        controller.entity.source == null && !controller._shouldDaisiyChainZipline &&
                                        !controller._connectingToAnotherZipline && !Alive(controller._ziplineConnectionForAnchorA) &&
                                        !Alive(controller._ziplineConnectionForAnchorB) &&
                                        (Same(hook.DestinationAnchor, controller._anchorA) ||
                                         Same(hook.DestinationAnchor, controller._anchorB)) &&
                                        CountHook(controller, hook) == 1;
                        }

                /// <summary>
                /// Counts entries in the controller's hook list that point at the same native
                /// object as the hook, skipping null entries. Returns -1 when the controller or its
                /// list is unavailable, so that case fails both the "exactly one" and the "none"
                /// tests.
                /// </summary>
                private static int CountHook(ZipLineController controller, ZiplineHook hook)
                        {
                                if (!Alive(controller))
                                        return -1;
                                var hooks = controller._hooks;
                                if (hooks == null || hooks.WasCollected)
                                        return -1;
                                var found = 0;
                                for (var i = 0; i < hooks.Count; i++)
                                {
                                        var saved = hooks[i];
                                        if (saved == null)
                                                continue;
                                        if (saved.Pointer == hook.Pointer)
                                                found++;
                                }
                                return found;
                        }

                private static bool NativeControllerCallback(ZipLineController controller, ZiplineHook hook)
                        {
                                var callback = hook.OnDetachRequested;
                                if (callback == null || callback.WasCollected)
                                        return false;
                                // ZiplineHook.OnDetachRequested must carry exactly one OnHookDetachRequested
                                // subscription, and that subscription is bound to the exact controller instance.
                                var multicast = callback.TryCast<Il2CppSystem.MulticastDelegate>();
                                // A non-null delegates array is treated as more than one combined
                                // handler and is refused.
                                if (multicast?.delegates != null)
                                        return false;
                                // The single handler's target must be this controller's native
                                // object, not another controller of the same type.
                                var subscription = callback.Target;
                                if (subscription == null || subscription.WasCollected ||
                                        subscription.Pointer != controller.Pointer)
                                        return false;
                                // The bound method is matched by name and declaring type, so a
                                // handler of another type with the same method name does not pass.
                                var method = callback.Method;
                                return method != null && method.Name == "OnHookDetachRequested" &&
                                        method.DeclaringType != null &&
                                        method.DeclaringType.FullName == typeof(ZipLineController).FullName;
                        }

                /// <summary>
                /// Only the creating thread can dispose, and only once; it stops with a retirement
                /// reason and leaves the hook and rider frozen for cleanup elsewhere.
                /// </summary>
                public void Dispose()
                        {
                                if (_disposed || Environment.CurrentManagedThreadId != _thread)
                                        return;
                                Stop("Zipline motor retired; retained hook and rider held for aggregate cleanup.", out _);
                        }

                /// <summary>
                /// Records the reason and, on the creating thread, retires the motor and freezes
                /// it: it disables the hook, then makes the hook body and the rider body kinematic.
                /// Each write has its own try, so one failure does not skip the others, and each
                /// failure appends a note to StopReason. It always returns false, so callers can
                /// write return Stop(...).
                /// </summary>
                private bool Stop(string reason, out string detail)
                        {
                                detail = StopReason = reason;
                                // From another thread only the reason is recorded; nothing
                                // engine-side is touched.
                                if (Environment.CurrentManagedThreadId != _thread)
                                        return false;
                                Retire();
                                try
                                {
                                        if (Alive(_hook) && _hook.GetInstanceID() == _hookId)
                                                _hook.enabled = false;
                                }
                                catch (Exception)
                                {
                                        StopReason += " Hook writer hold could not be confirmed.";
                                }
                                try
                                {
                                        if (Alive(_body) && _body.GetInstanceID() == _bodyId)
                                                _body.isKinematic = true;
                                }
                                catch (Exception)
                                {
                                        StopReason += " Hook body hold could not be confirmed.";
                                }
                                try
                                {
                                        if (Alive(_riderBody) && _riderBody.GetInstanceID() == _riderBodyId)
                                                _riderBody.isKinematic = true;
                                }
                                catch (Exception)
                                {
                                        StopReason += " Rider body hold could not be confirmed.";
                                }
                                // The detail is refreshed so that it includes any notes appended
                                // above.
                                detail = StopReason;
                                return false;
                        }

                /// <summary>
                /// Marks the motor disposed, unbinds the late update and unsubscribes from Retired.
                /// It removes the Active entry only if that entry is still this motor, so a newer
                /// motor for the same rider is left alone.
                /// </summary>
                private void Retire()
                        {
                                _disposed = true;
                                UnbindDispatch();
                                _bridge.Retired -= Dispose;
                                if (Active.TryGetValue(_entity.Pointer, out var current) && ReferenceEquals(current, this))
                                        Active.Remove(_entity.Pointer);
                        }

                /// <summary>
                /// Rejects NaN, infinities, zero and negatives.
                /// </summary>
                private static bool Positive(float value) => float.IsFinite(value) && value > 0f;

                private static bool Nonnegative(float value) => float.IsFinite(value) && value >= 0f;

                private static bool Finite(Vector3 value) =>
                        float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);

                /// <summary>
                /// A reference counts as alive only if the managed wrapper exists and is not
                /// collected, its native pointer is non-zero, and Unity's own null comparison does
                /// not report it destroyed.
                /// </summary>
                private static bool Alive(UnityEngine.Object value) =>
                        value is not null && !value.WasCollected && value.Pointer != IntPtr.Zero && value != null;

                /// <summary>
                /// Identity by native pointer, so two different managed wrappers of one engine
                /// object compare equal; a dead object on either side is never the same.
                /// </summary>
                private static bool Same(UnityEngine.Object first, UnityEngine.Object second) =>
                        Alive(first) && Alive(second) && first.Pointer == second.Pointer;

                /// <summary>
                /// Live motors keyed by rider entity pointer; TryAdopt adds and Retire removes
                /// entries.
                /// </summary>
                private static readonly Dictionary<IntPtr, PlayerFlightZipline> Active = new();

}
