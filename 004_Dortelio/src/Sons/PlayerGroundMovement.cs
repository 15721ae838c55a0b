/*
 * Drives one server player carrier's movement and publishes its authoritative motion state. A
 * motor comes in two forms: TryStart adds a CharacterController to a bare carrier, while
 * TryPrepare adopts the carrier's existing rigidbody, capsule and contact flags and keeps them
 * held until TryActivate turns on physics. Every live motor sits in the static Active list, and
 * FixedTick steps each one. Step reads bridge input and passes it to the sled, swimming, native
 * ground or controller ground path. Rigidbody paths set _swimAwaitingPhysics, and a
 * WaitForFixedUpdate coroutine finishes them after physics by committing the input and sending a
 * PlayerMotionState. Yielding to a native mode (such as a cart seat), sled routing and stamina
 * each keep their own held state, and every failure goes through Stop and then Dispose on the game
 * thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using RigidbodyInterpolation = UnityEngine.RigidbodyInterpolation;
using Dortelio.Loader;
using Sons.Gameplay;
using Sons.Physics;
using Sons.StatSystem;
using TheForest.Utils.Physics;

namespace Dortelio.Sons;

/// <summary>
/// Server-authoritative locomotion body for the camera-free player carrier.
/// </summary>
public sealed class PlayerGroundMovement : IDisposable
{
	/// <summary>
	/// Every motor enrolled by TryStart or TryPrepare, including prepared ones not yet activated.
	/// FixedTick steps and prunes it. Both start paths scan it so a second motor is refused on an
	/// entity pointer that an undisposed motor already owns.
	/// </summary>
	private static readonly List<PlayerGroundMovement> Active = new();
	/// <summary>
	/// True only while FixedTick walks Active. Dispose checks it and leaves removal to FixedTick's
	/// finally block, so the list is never resized during the indexed loop.
	/// </summary>
	private static bool _ticking;
	/// <summary>
	/// Settings handed to PlayerMovementModes.TryCreate only when no water-contact continuation was
	/// supplied; TryCreateWaterModes ignores them otherwise.
	/// </summary>
	private PlayerMovementModeSettings _waterSettings;
	/// <summary>
	/// The ground key given up at TryYieldToNativeMode. TryResumeGroundMode accepts it unchanged,
	/// or any ground key with a higher transition sequence than _yieldedNativeKey.
	/// </summary>
	private PlayerClientMovement.NativeModeKey _yieldedGroundKey;
	/// <summary>
	/// The committed non-ground key this motor yielded to. Cart migration advances it by exactly
	/// one transition sequence, and DisposeNativeModeRouting resets both keys to default.
	/// </summary>
	private PlayerClientMovement.NativeModeKey _yieldedNativeKey;
	/// <summary>
	/// Cart driver authority bound while yielded to a GolfCartDriver key. StepNativeMode stops the
	/// motor if it becomes quarantined; during a migration it moves to _cartMigrationDriver.
	/// </summary>
	private VehiclePreservation.CartDriverAuthority _cartDriver;
	/// <summary>
	/// Seconds of stamina exhaustion left at the moment of yielding, so the 0.9 s stop window
	/// resumes where it paused rather than expiring against wall time spent in the native mode.
	/// </summary>
	private float _heldExhaustionRemaining;
	/// <summary>
	/// Non-null while a cart migration holds this motor. Together with _cartMigrationQuarantined it
	/// forms CartMigrationHeld, which makes Step return without any work.
	/// </summary>
	private CartPlayerMigrationContext _cartMigration;
	/// <summary>
	/// The prior driver authority that yielded for a migration. It is kept as the rollback target
	/// until TryResumeCartMigration retires it or TryCancelCartMigration restores it to
	/// _cartDriver.
	/// </summary>
	private VehiclePreservation.CartDriverAuthority _cartMigrationDriver;
	/// <summary>
	/// Once set, it is never cleared in this code, so CartMigrationHeld stays true and Step stays
	/// inert for the rest of this motor's life.
	/// </summary>
	private bool _cartMigrationQuarantined;
	/// <summary>
	/// Native water-contact continuation from the carrier. When present, water modes are built from
	/// it instead of from _waterSettings, and it must name the same carrier as _nativeCarrier.
	/// </summary>
	private PlayerWaterContactAuthority.ServerContinuation _waterContacts;
	/// <summary>
	/// Life authority, route and publisher, bound together by TryBindSwimmingTransitions. They must
	/// all stay undisposed and free of failure for a swimming edge to settle, commit and release.
	/// </summary>
	private PlayerLifeAuthority _waterLife;
	PlayerLifeRoute _waterLifeRoute;
	private PlayerWaterPresentation _waterPublisher;
	/// <summary>
	/// The accepted swimming edge, created on the first settle call. PumpSwimmingEntryRelease
	/// clears it only after the drop is released and the publisher reports the commit applied.
	/// </summary>
	PlayerWaterTransition _swimmingEntry;
	/// <summary>
	/// Ordinal for swimming edge keys, incremented before use, so the first edge carries 1.
	/// ulong.MaxValue is refused rather than wrapping to zero.
	/// </summary>
	ulong _swimmingOrdinal;
	/// <summary>
	/// Progress of the current edge: commit attempted (set before the commit callback runs, so a
	/// throwing commit is never retried), commit read back, and held drop released.
	/// </summary>
	bool _swimmingCommitAttempted, _swimmingCommitted, _swimmingReleased;

	/// <summary>
	/// Promotes a ready held carrier after unrelated held registrations complete.
	/// The caller owns the state, inventory and ground-mode gate; this method owns
	/// only the native motor's exclusive body surgery and atomic rollback.
	/// </summary>
	public bool TryActivate(out string detail)
	{
		// Default reason returned by every early false below; later steps overwrite it with the
		// failing callee's detail.
		detail = "Activate the completed gameplay bridge before releasing its prepared native motor.";
		// Activation runs only on the constructing thread, outside any fixed step or Step call, on
		// a prepared (not yet activated) native carrier whose bridge is already in active ground
		// gameplay.
		if (System.Environment.CurrentManagedThreadId != _thread || _disposed || _activating || _activated ||
			_insideMovementStep || UnityEngine.Time.inFixedTimeStep || _nativeCarrier == null ||
			!_bridge.IsGameplayActive || !_bridge.IsGroundMovementMode)
			return false;
		// Blocks reentry and TryYieldToNativeMode for the duration. The finally block clears it on
		// every exit path.
		_activating = true;
		// Candidate modes not yet adopted. The finally block disposes whatever is still referenced
		// here, so only an adopted instance survives.
		PlayerMovementModes waterModes = null;
		// Once the prepared modes have been replaced, a failure cannot fall back to the prepared
		// state, so the catch block must Stop the whole motor.
		var jumpAdopted = false;
		try
		{
			// Current() is checked on both sides of the supported-modes callback because that
			// callback can change or retire the carrier.
			if (!Current() || _nativeCarrier.ReadReadiness(out detail) != BoltMigrationAdmission.Ready ||
				!SupportedModeAllowed() || !Current() || !StaminaCurrent()) return false;
			// Fresh reads of the three server callbacks; each must still validate, and the swim
			// read must match the water-jump availability captured during preparation.
			var currentGround = _readNativeGroundDynamics();
			var currentDynamics = _readSwimDynamics();
			var currentStamina = _readStaminaConditions();
			// A water jump that is in progress, blocked or on a running timer means the native
			// controller holds jump history this motor cannot continue, so activation is refused.
			// The same applies to live collision proxies or a blocked swim capsule.
			if (!Current() || !ValidNativeGround(currentGround) || !ValidStaminaConditions(currentStamina) ||
				!PlayerMovementModes.ValidDynamics(currentDynamics) ||
				currentDynamics.WaterJump.HasValue != _swimWaterJumpsEnabled ||
				currentDynamics.SwimmingJumpTimerRunning ||
				currentDynamics.WaterJump.HasValue &&
				(currentDynamics.WaterJump.Value.IsJumping || currentDynamics.WaterJump.Value.BlockWaterJump) ||
				!SwimNativeProxiesQuiescent() ||
				!NativeCapsuleClear(_swimCapsule.height, _swimCapsule.center))
			{
				detail = "Prepared native geometry, dynamics or stamina authority changed before activation.";
				return false;
			}
			// Candidate jump owners become live only after their exact container,
			// collider, trigger and multiplier-writer surface is revalidated.
			if (!TryCreateWaterModes(preparing: true, out waterModes, out detail) ||
				!waterModes.TryBindSwimBody(_swimBody, out detail, _nativeStepCollider))
				return false;
			// The bridge may have left ground mode while the candidate was being built.
			if (!Current() || !_bridge.IsGroundMovementMode)
				return false;
			// Swap point. The prepared modes are disposed and the candidate adopted; nulling
			// waterModes keeps the finally block from disposing the adopted instance.
			_movementModes.Dispose();
			_movementModes = waterModes;
			waterModes = null;
			jumpAdopted = true;
			// Stamina recovery and the post-physics observer coroutine must both run before
			// physics goes live. A failure throws so the catch block Stops the now-adopted motor.
			if (!TryStartStaminaObservation(out detail) ||
				!Dortelio.Loader.Coroutines.TryStartObserved(ObserveSwimPhysics(), SwimCoroutineCompleted,
					out _swimCoroutine, out detail))
				throw new System.InvalidOperationException(detail);
			// Asks the carrier to activate its physics for this bridge; its detail becomes the
			// exception message on refusal.
			if (!Current() || !_bridge.IsGroundMovementMode ||
				!_nativeCarrier.TryActivatePhysics(_bridge, out detail))
				throw new System.InvalidOperationException(detail);

			// Set only after carrier physics is active. IsActive, DynamicBodyActive and the
			// stamina coroutine's recovery gate all read this flag.
			_activated = true;
			// Clears every contact buffer and flag. The grounded fact is then seeded from the
			// carrier's settled profile for the first step's jump and slope decisions.
			ResetSwimContacts();
			// Pre-physics contacts are never evidence for a future slope/jump. The first
			// fixed callback rebuilds them before a fresh motor can ACK or jump.
			_swimGrounded = _nativeCarrier.Profile.Grounded;
			// Seeds the speed used by the first native ground force. Later steps replace it with
			// the run or walk speed chosen after stamina.
			_swimCurrentSpeed = currentGround.CurrentSpeed;
			// Step will not read input until CompleteSwimPhysics has run one post-physics contact
			// pass and set this back to true.
			_nativeContactsReady = false;
			// The held body may be asleep, and a sleeping body would skip the first simulated step
			// and its contact callbacks.
			_swimBody.WakeUp();
			if (!Current() || !_bridge.IsGameplayActive)
				throw new System.InvalidOperationException("Carrier changed while activating its native motor.");
			detail = "Prepared native ground/swim motor activated; first physics step resolves contacts before input ACKs.";
			return true;
		}
		catch (System.Exception error)
		{
			// Only InvalidOperationException messages are surfaced verbatim; other exceptions are
			// reduced to their type name.
			detail = error is System.InvalidOperationException ? error.Message :
				"Native motor activation failed (" + error.GetType().Name + ").";
			// Before adoption, the motor stays prepared and the caller keeps ownership
			// (TryStartNative disposes it). After adoption, it is stopped here.
			if (jumpAdopted) Stop(detail);
			return false;
		}
		finally
		{
			// Disposes a candidate that failed binding or was never adopted; after adoption this
			// is null.
			waterModes?.Dispose();
			_activating = false;
		}
	}

	/// <summary>
	/// IsPrepared holds between TryPrepare and TryActivate; IsActive additionally requires the
	/// bridge to still be in gameplay, so it can become false without any call on this motor.
	/// </summary>
	public bool IsDisposed => _disposed;
	public bool IsPrepared => !_disposed && !_activated && _nativeCarrier != null;
	public bool IsActive => !_disposed && _activated && _bridge.IsGameplayActive;
	public string StopReason { get; private set; }

	/// <summary>
	/// Reports the yielded native key only while suspended and not disposed; in all other states it
	/// is null.
	/// </summary>
	public bool IsYieldedToNativeMode => !_disposed && _nativeModeSuspended;
	public PlayerClientMovement.NativeModeKey? YieldedNativeMode =>
		IsYieldedToNativeMode ? _yieldedNativeKey : null;

	/// <summary>
	/// Leave the ground contract but retain the native body as kinematic and every
	/// capsule, transition, collider and stamina timer held.
	/// </summary>
	public bool TryYieldToNativeMode(PlayerClientMovement.NativeModeKey expectedGround,
		PlayerClientMovement.NativeModeKey committed, out string detail)
	{
		// Default reason for refusal; the flush branch below replaces it when transport credit is
		// the obstacle.
		detail = "Native entry needs an active native motor and a settled, published ground boundary.";
		// Yielding requires an active motor with no migration, pending swim edge, sled, swim body
		// or awaiting physics step. Contacts must be resolved, the expected key must be Ground,
		// and the committed key must be a newer, valid non-ground key (for example ground sequence
		// 4 to cart sequence 5).
		if (System.Environment.CurrentManagedThreadId != _thread || !IsActive || CartMigrationHeld ||
			_nativeModeSuspended || HasPendingSwimmingEntry || _activating ||
			_insideMovementStep || _insideSwimCoroutine || _insideStaminaCoroutine ||
			UnityEngine.Time.inFixedTimeStep || _nativeCarrier == null || _swimAwaitingPhysics ||
			_swimActive || _sledAuthority != null ||
			!_nativeContactsReady || expectedGround.Mode !=
				PlayerClientMovement.NativeMode.Ground ||
			committed.Mode == PlayerClientMovement.NativeMode.Ground ||
			committed.TransitionSequence <= expectedGround.TransitionSequence ||
			!PlayerBridgeProtocol.IsValidMovementModeKey(committed))
			return false;
		// Becomes true once the body starts changing, after which a failure Stops the motor
		// instead of leaving a half-held body.
		var restoreGround = false;
		try
		{
			// The caller's expected ground key must still be the bridge's committed mode.
			if (!Current() || !_bridge.IsCommittedMovementMode(expectedGround)) return false;
			// A WindowFull send keeps _pendingState non-zero. Yielding then would drop the last
			// ground state, so the call is refused until the state is sent.
			if (!FlushMovementState() || _pendingState.Sequence != 0)
			{
				detail = "The final ground state is still awaiting transport credit.";
				return false;
			}
			// The release step may have used unflushed input. If its publication fails,
			// the caller's expected ground key no longer matches and ground resumes.
			UpdateNativeStepHelper(Vector2.zero, forceDisabled: true);
			// The helper update can reach native code, so the committed key is checked again.
			if (!Current() || !_bridge.IsCommittedMovementMode(expectedGround)) return false;
			restoreGround = true;

			// PAC restores stamina only while it is running actor-local logic. Capture
			// the remaining lifecycle beside the held meter, then cancel the timer.
			_heldExhaustionRemaining = _staminaForceStop
				? Mathf.Max(0f, _staminaExhaustedUntil - Time.time) : 0f;
			// Holds the body exactly as NativeModeBodyHeld tests it: capsule disabled, collisions
			// off, discrete detection, zero velocity, kinematic.
			_swimCapsule.enabled = false;
			_swimBody.detectCollisions = false;
			_swimBody.collisionDetectionMode = CollisionDetectionMode.Discrete;
			_swimBody.velocity = Vector3.zero;
			_swimBody.angularVelocity = Vector3.zero;
			_swimBody.isKinematic = true;
			// Both keys are stored before the suspended flag. From this point CarrierCurrent and
			// Current return false, and checks switch to NativeModeIdentityCurrent.
			_yieldedGroundKey = expectedGround;
			_yieldedNativeKey = committed;
			_nativeModeSuspended = true;
			// A running flag left set would keep RecoverStamina from starting recovery; recovery
			// is also closed while suspended.
			_staminaRunning = false;
			// Reads back the full identity and held-body state; any mismatch Stops the motor
			// through the catch block.
			if (!NativeModeIdentityCurrent() || !NativeModeBodyHeld())
				throw new InvalidOperationException("The native-mode handoff did not retain the exact held carrier.");
			detail = "Ground motor yielded with body held; commit the exact native key and install its authoritative writer.";
			return true;
		}
		catch (Exception error)
		{
			detail = error is InvalidOperationException ? error.Message :
				"Native-mode handoff failed (" + error.GetType().Name + ").";
			if (restoreGround) Stop(detail);
			return false;
		}
	}

	public bool TryBindNativeCartDriver(PlayerClientMovement.NativeModeKey key,
		VehiclePreservation.CartDriverAuthority authority, out string detail)
	{
		// Default reason for refusal; TryBindInput's own detail replaces it when that call fails.
		detail = "A committed cart-driver key and the exact server driver authority are required.";
		// Binding requires a yielded, non-migrating motor with no driver yet, a non-quarantined
		// authority, the exact yielded GolfCartDriver key, and matching cart and driver network
		// ids.
		if (System.Environment.CurrentManagedThreadId != _thread || _disposed || CartMigrationHeld ||
			!_nativeModeSuspended || _insideMovementStep || UnityEngine.Time.inFixedTimeStep ||
			_cartDriver != null || authority == null || authority.IsQuarantined ||
			key != _yieldedNativeKey ||
			key.Mode != PlayerClientMovement.NativeMode.GolfCartDriver ||
			authority.CartNetworkId != key.AnchorNetworkId || authority.DriverNetworkId != _bridge.NetworkId)
			return false;
		try
		{
			// The carrier, the held body and the bridge's committed key are revalidated before the
			// authority is touched.
			if (!NativeModeIdentityCurrent() || !NativeModeBodyHeld() ||
				!_bridge.IsCommittedMovementMode(key)) return false;
			// The authority binds the bridge's input first; only on success is it retained here
			// for StepNativeMode to watch.
			if (!authority.TryBindInput(_bridge, key, out detail)) return false;
			_cartDriver = authority;
			detail = "Native cart input and seat completion connected to the existing driver authority.";
			return true;
		}
		catch (Exception error)
		{
			// Binding exceptions return false without stopping the motor, because nothing on the
			// body was changed.
			detail = "Cart control binding failed (" + error.GetType().Name + ").";
			return false;
		}
	}

	/// <summary>
	/// Runs from Step each fixed tick while yielded. It never moves the body and only stops the
	/// motor when the held state or the committed key drifts.
	/// </summary>
	private void StepNativeMode()
	{
		// Ground completion can still be observed for a bounded recovery window,
		// but no movement/swim/stamina code may touch the held body in that state.
		if (!NativeModeIdentityCurrent())
		{
			// Losing identity while yielded means the held body can no longer be proven to belong
			// to this bridge.
			Stop("The yielded motor lost its exact carrier or bridge.");
			return;
		}
		// Ground is committed but TryResumeGroundMode has not run yet. The body must stay held,
		// and no input is consumed.
		if (_bridge.IsGroundMovementMode)
		{
			if (!NativeModeBodyHeld()) Stop("Ground physics was released before explicit motor resume.");
			return;
		}
		// Any committed key other than the yielded one means another handoff happened without this
		// motor.
		if (!_bridge.IsCommittedMovementMode(_yieldedNativeKey))
		{
			Stop("The committed native mode does not match this motor's handoff.");
			return;
		}
		// Non-cart native modes have nothing more to verify here.
		if (_cartDriver == null) return;
		if (_cartDriver.IsQuarantined || !NativeModeBodyHeld())
		{
			Stop("The native cart driver or held player body changed.");
			return;
		}
	}

	/// <summary>Resume the retained adapter while its lifecycle window is still open.</summary>
	public bool TryResumeGroundMode(PlayerClientMovement.NativeModeKey ground, Vector3 velocity,
		Vector3 angularVelocity, bool grounded, bool crouched, out string detail)
	{
		// Default reason for refusal; later checks supply their own detail where one exists.
		detail = "Settle native exit, restore ground bindings and commit the exact ground key before resume.";
		// Resume accepts the exact yielded ground key, or a ground key whose transition sequence
		// exceeds the native key's. For example, with native sequence 5, a ground key of 6 or more
		// passes, and velocities must be finite.
		if (System.Environment.CurrentManagedThreadId != _thread || !IsActive || CartMigrationHeld ||
			!_nativeModeSuspended || _insideMovementStep || _insideSwimCoroutine || _insideStaminaCoroutine ||
			UnityEngine.Time.inFixedTimeStep ||
			ground.Mode != PlayerClientMovement.NativeMode.Ground || !Finite(velocity) ||
			!Finite(angularVelocity) ||
			ground != _yieldedGroundKey &&
				ground.TransitionSequence <= _yieldedNativeKey.TransitionSequence)
			return false;
		// Once restoreMotor is set, a failure Stops the motor rather than leaving a half-restored
		// body.
		var restoreMotor = false;
		// Candidate modes built for the resumed motor; the finally block disposes them unless the
		// swap below nulls this.
		PlayerMovementModes waterModes = null;
		try
		{
			// The held transform must still be an unparented, upright root, and the stamina
			// binding must survive the native mode.
			if (!NativeModeIdentityCurrent() || !NativeModeBodyHeld() ||
				!_bridge.IsCommittedMovementMode(ground) ||
				_transform.parent != null || !Upright(_transform.up) || !StaminaCurrent())
				return false;
			// Crouch changes while suspended use only the retained transform pose and
			// can therefore be checked before the predictor takes ownership.
			if (!NativeCapsuleClear(crouched ? _nativeCapsule.CrouchingHeight :
					_nativeCapsule.StandingHeight,
					crouched ? _nativeCapsule.CrouchingCenter : _nativeCapsule.StandingCenter))
			{
				detail = "The resumed ground capsule is obstructed or its overlap observation is incomplete.";
				return false;
			}
			// Built with preparing false; they replace the old modes only after the body is live
			// again.
			if (!TryCreateWaterModes(preparing: false, out waterModes, out detail) ||
				!waterModes.TryBindSwimBody(_swimBody, out detail, _nativeStepCollider))
				return false;
			restoreMotor = true;
			// Sets crouch before CopyNativeCapsule so the capsule takes the resumed height and
			// center.
			_crouched = crouched;
			CopyNativeCapsule();
			// Restores in the reverse order of the yield: the pose comes from the held transform,
			// the body becomes dynamic, and the caller's velocities are applied before collisions
			// are re-enabled.
			_swimBody.position = _transform.position;
			_swimBody.rotation = _transform.rotation;
			_swimBody.useGravity = _swimProfile.UseGravity;
			_swimBody.isKinematic = false;
			_swimBody.collisionDetectionMode = _swimProfile.CollisionDetection;
			_swimBody.velocity = velocity;
			_swimBody.angularVelocity = angularVelocity;
			_swimCapsule.enabled = true;
			_swimBody.detectCollisions = true;
			// Cleared before Current() is called, because CarrierCurrent is false while suspended.
			_nativeModeSuspended = false;
			// Same swap as in TryActivate; waterModes is nulled so finally leaves the adopted
			// instance alone.
			_movementModes.Dispose();
			_movementModes = waterModes;
			waterModes = null;
			_velocity = velocity;
			ResetSwimContacts();
			// A caller reporting airborne sets both jump latches, so no new jump starts until
			// contacts prove grounding again.
			_swimGrounded = grounded;
			_swimJumping = _nativeJumping = !grounded;
			// Full horizontal air control; it decays only while _nativeJumping is set in
			// StepNativeGround.
			_nativeAirControl = 1f;
			// Input stays unread until the first post-physics contact pass completes.
			_nativeContactsReady = false;
			// NaN makes the next Step anchor a new fixed-time baseline rather than compare against
			// a tick from before the yield.
			_lastFixedTime = double.NaN;
			// Re-arms exhaustion with the retained remainder. For example, 0.5 s kept at yield
			// gives a deadline 0.5 s after the current time; NaN means no exhaustion.
			_staminaExhaustedUntil = _staminaForceStop ? Time.time + _heldExhaustionRemaining : float.NaN;
			// Marks this frame as already handled, so RecoverStamina starts on the next frame.
			_staminaFrame = Time.frameCount;
			// Ground authority is checked again after the supported-modes callback; a mismatch
			// throws and the motor is stopped.
			if (!Current() || !SupportedModeAllowed() || !Current() ||
				!_bridge.IsCommittedMovementMode(ground))
				throw new InvalidOperationException("The restored carrier no longer has exclusive ground authority.");
			// The fresh adapter's exit-environment locomotion must not overwrite its
			// sprint/run arbitration before the exact source sequence reaches its reader.
			if (_animation != null) _animation = new PlayerAnimationGround(_bridge);
			_swimBody.WakeUp();
			// Clears the keys and the cart driver only after everything else succeeded.
			DisposeNativeModeRouting();
			detail = "The retained ground/swim motor resumed; contacts must complete before accepting new motion input.";
			return true;
		}
		catch (Exception error)
		{
			detail = error is InvalidOperationException ? error.Message : "Ground resume failed (" + error.GetType().Name + ").";
			if (restoreMotor) Stop(detail);
			return false;
		}
		finally { waterModes?.Dispose(); }
	}

	/// <summary>
	/// The suspended counterpart of Current(). It requires the suspended flag, the motor identity,
	/// and that the carrier's entity, body, primary collider and contacts are still the exact
	/// objects this motor captured, with contact stepping left disabled.
	/// </summary>
	private bool NativeModeIdentityCurrent()
	{
		return _nativeModeSuspended && MotorIdentityCurrent() && _bridge.IsGameplayActive &&
			_nativeCarrier != null && !_nativeCarrier.IsDisposed && _nativeCarrier.FailureReason == null &&
			SwimAlive(_nativeCarrier.Entity) &&
			_nativeCarrier.Entity.Pointer == _entity.Pointer && SwimAlive(_swimBody) &&
			_nativeCarrier.Body?.Pointer == _swimBody.Pointer &&
			SwimAlive(_swimCapsule) && _nativeCarrier.PrimaryCollider?.Pointer == _swimCapsule.Pointer &&
			SwimAlive(_swimContacts) && _nativeCarrier.Contacts?.Pointer == _swimContacts.Pointer &&
			!_swimContacts.enabled;
	}

	/// <summary>
	/// Matches the held state written by TryYieldToNativeMode; the step collider counts only when
	/// one is bound.
	/// </summary>
	private bool NativeModeBodyHeld()
	{
		return _swimBody.isKinematic && !_swimBody.detectCollisions && !_swimCapsule.enabled &&
			(_nativeStepCollider == null || !_nativeStepCollider.enabled);
	}

	/// <summary>
	/// Clears only the yield bookkeeping. It leaves the body alone, because the callers have
	/// already either restored it or are disposing.
	/// </summary>
	private void DisposeNativeModeRouting()
	{
		_cartDriver = null;
		_nativeModeSuspended = false;
		_yieldedGroundKey = _yieldedNativeKey = default;
	}

	/// <summary>
	/// Read only an active dry motor's native swimming flag before Survival's late
	/// environment sample.  Held, quarantined, unsettled or foreign carriers retain
	/// their original effect.
	/// </summary>
	internal bool TryReadSurvivalEnvironmentSwimming(PlayerBridge bridge, PlayerCarrier carrier,
		out bool swimming)
	{
		// Every refusal leaves swimming false and returns false, so callers keep their own value.
		swimming = false;
		// Reads only on the game thread, outside a step or fixed callback, for this exact bridge
		// and carrier on a live, unstopped motor whose modes exist.
		if (System.Environment.CurrentManagedThreadId != _thread || UnityEngine.Time.inFixedTimeStep ||
			!ReferenceEquals(bridge, _bridge) || !ReferenceEquals(carrier, _nativeCarrier) ||
			(!IsPrepared && !IsActive) || StopReason != null || _insideMovementStep ||
			_swimAwaitingPhysics || _movementModes == null || _movementModes.IsDisposed)
			return false;
		// A yielded motor must still hold its exact carrier. A swim flag while yielded is refused
		// rather than reported.
		if (_nativeModeSuspended)
		{
			if (!NativeModeIdentityCurrent() || _swimActive) return false;
		}
		else if (!Current() || !BorrowedCarrierCurrent(_activated)) return false;
		swimming = _swimActive;
		return true;
	}

	/// <summary>
	/// True from the moment a migration context is held or quarantined. Step, yield, resume and
	/// cart binding all refuse while it holds.
	/// </summary>
	internal bool CartMigrationHeld => _cartMigration != null || _cartMigrationQuarantined;

	internal bool CanYieldCartMigrationDriver(VehiclePreservation.CartDriverAuthority driver,
		PlayerBridge bridge, PlayerClientMovement.NativeModeKey key, out string detail)
	{
		// The driver's own CanYieldCartMigration is asked last, after this motor proves it still
		// retains that exact driver on the yielded key.
		detail = "The current server motor must retain this exact driver authority.";
		return !CartMigrationHeld && ReferenceEquals(_bridge, bridge) && IsActive &&
			!_insideMovementStep && NativeModeIdentityCurrent() && NativeModeBodyHeld() &&
			key == _yieldedNativeKey && ReferenceEquals(_cartDriver, driver) && driver != null &&
			driver.CanYieldCartMigration(bridge, key, out detail);
	}

	internal bool RetainsCartDriver(VehiclePreservation.CartDriverAuthority driver,
		PlayerBridge bridge, PlayerClientMovement.NativeModeKey key)
	{
		// A pure ownership check: same thread, active, not migrating, same bridge, same driver
		// instance, and still yielded on exactly this key.
		return System.Environment.CurrentManagedThreadId == _thread && IsActive &&
			!CartMigrationHeld &&
			ReferenceEquals(_bridge, bridge) && ReferenceEquals(_cartDriver, driver) &&
			driver != null && _nativeModeSuspended && _yieldedNativeKey == key;
	}

	internal bool TryHoldCartMigration(CartPlayerMigrationContext context, PlayerBridge bridge,
		PlayerClientMovement.NativeModeKey key, out string detail)
	{
		// Default reason for refusal; the driver check below can replace it with its own detail.
		detail = "A drained, already-yielded server player motor is required; this is not native entry.";
		// Holding requires a drained bridge boundary, no unsent state, no awaiting physics step,
		// and a held body on the exact yielded key that is still committed.
		if (context == null || CartMigrationHeld || !ReferenceEquals(_bridge, bridge) ||
			System.Environment.CurrentManagedThreadId != _thread || !IsActive || _insideMovementStep ||
			UnityEngine.Time.inFixedTimeStep || _swimAwaitingPhysics || _pendingState.Sequence != 0u ||
			!NativeModeIdentityCurrent() || !NativeModeBodyHeld() || key != _yieldedNativeKey ||
			!_bridge.IsCommittedMovementMode(key) || !_bridge.CartMigrationBoundaryDrained)
			return false;
		// When a driver is bound, it must confirm that it can yield before any field changes.
		if (_cartDriver != null &&
			!CanYieldCartMigrationDriver(_cartDriver, bridge, key, out detail))
			return false;

		// The context is recorded before the driver yields, so CartMigrationHeld is already true
		// during the yield call.
		_cartMigration = context;
		// Prove the prior content-equal seat can BeginDismount before its bridge is
		// poisoned by the same cart collision/physics callback that owns this vehicle.
		if (_cartDriver != null)
		{
			// The driver moves to the migration slot before it is asked to yield, keeping it as
			// the rollback target.
			_cartMigrationDriver = _cartDriver;
			if (!_cartMigrationDriver.TryYieldCartMigration(context, bridge, key, out detail))
				return false;
			// IsCartMigrationHeld requires no bound driver while migrating.
			_cartDriver = null;
		}
		detail = "Existing server motor and held carrier retained; prior driver authority explicitly yielded.";
		return true;
	}

	/// <summary>
	/// Held means this exact context, not quarantined, a yielded motor with a held body and no live
	/// driver, and any prior driver reporting that it yielded to this context.
	/// </summary>
	internal bool IsCartMigrationHeld(CartPlayerMigrationContext context) =>
		ReferenceEquals(_cartMigration, context) && !_cartMigrationQuarantined &&
		System.Environment.CurrentManagedThreadId == _thread && IsActive && !_insideMovementStep &&
		NativeModeIdentityCurrent() && NativeModeBodyHeld() && _cartDriver == null &&
		(_cartMigrationDriver == null || _cartMigrationDriver.IsCartMigrationYielded(context));

	/// <summary>
	/// Prepared adds that the prior driver, when present, can now be retired.
	/// </summary>
	internal bool IsCartMigrationPrepared(CartPlayerMigrationContext context) =>
		IsCartMigrationHeld(context) && (_cartMigrationDriver == null ||
			_cartMigrationDriver.CanRetireCartMigration(context));

	internal bool TryResumeCartMigration(CartPlayerMigrationContext context,
		PlayerClientMovement.NativeModeKey key, VehiclePreservation.CartDriverAuthority driver,
		out string detail)
	{
		// Default reason for refusal; a failing retire call replaces it with the driver's detail.
		detail = "The held server motor requires the exact committed replacement seat and prepared driver.";
		// The replacement key must keep mode and seat, advance the transition sequence by exactly
		// one, and name a different cart anchor. For example, seat 0 at sequence 7 on cart A
		// becomes seat 0 at 8 on cart B. Seat 0 needs a driver bound to that key; other seats must
		// pass none.
		if (!IsCartMigrationPrepared(context) || !_bridge.IsCommittedMovementMode(key) ||
			key.Mode != _yieldedNativeKey.Mode || key.SeatIndex != _yieldedNativeKey.SeatIndex ||
			key.TransitionSequence != _yieldedNativeKey.TransitionSequence + 1u ||
			key.AnchorNetworkId == _yieldedNativeKey.AnchorNetworkId ||
			(key.SeatIndex == 0 ? driver == null || !driver.IsBoundTo(_bridge, key) : driver != null))
			return false;
		// The retired-seat driver remains a required rollback target until its content-
		// equal prior seat has emitted the native dismount writes. Retiring first would
		// otherwise unbind the only remaining candidate that can authorize cleanup.
		if (_cartMigrationDriver != null &&
			!_cartMigrationDriver.TryRetireCartMigration(context, out detail)) return false;
		// Adopts the replacement key and driver. Clearing the context ends CartMigrationHeld, so
		// Step resumes its StepNativeMode checks.
		_cartMigrationDriver = null;
		_yieldedNativeKey = key;
		_cartDriver = driver;
		_cartMigration = null;
		detail = "Yielded server motor now follows the same player on the replacement cart.";
		return true;
	}

	internal bool TryCancelCartMigration(CartPlayerMigrationContext context, out string detail)
	{
		// Default reason for refusal; a failing driver cancel replaces it with the driver's
		// detail.
		detail = "The original yielded motor must remain on its unchanged committed native key.";
		// With no migration held, the call reports whether the original yielded state is still
		// intact and changes nothing.
		if (_cartMigration == null && !_cartMigrationQuarantined)
			return IsActive && NativeModeIdentityCurrent() && NativeModeBodyHeld();
		// Cancel only applies to this exact held context while the original key is still
		// committed.
		if (!IsCartMigrationHeld(context) || !_bridge.IsCommittedMovementMode(_yieldedNativeKey))
			return false;
		// The prior driver is asked to cancel first and becomes the live driver again only if it
		// agrees.
		if (_cartMigrationDriver != null)
		{
			if (!_cartMigrationDriver.TryCancelCartMigration(context, out detail)) return false;
			_cartDriver = _cartMigrationDriver;
			_cartMigrationDriver = null;
		}
		_cartMigration = null;
		detail = "Original yielded server motor retained.";
		return true;
	}

	internal void QuarantineCartMigration(CartPlayerMigrationContext context)
	{
		// A different context already held is left alone. A null or matching context is adopted
		// and quarantined.
		if (_cartMigration != null && !ReferenceEquals(_cartMigration, context)) return;
		_cartMigration = context;
		_cartMigrationQuarantined = true;
		// Nested finally blocks make sure each driver's quarantine is attempted and the body is
		// forced kinematic with collisions off, even if an earlier quarantine throws.
		try { _cartMigrationDriver?.Quarantine(
			"Occupied cart runtime failed while the prior driver was yielded."); }
		finally
		{
			try { _cartDriver?.Quarantine("Occupied cart runtime failed after movement handoff."); }
			finally { if (SwimAlive(_swimBody)) { _swimBody.isKinematic = true; _swimBody.detectCollisions = false; } }
		}
	}

	internal bool HasPendingSwimmingEntry => _swimmingEntry != null;

	internal bool TryBindSwimmingTransitions(PlayerBridge bridge, PlayerLifeAuthority life,
		PlayerLifeRoute route, PlayerWaterPresentation publisher, out string detail)
	{
		// Default reason for refusal; the publisher and transition-owner binds overwrite it with
		// their own detail.
		detail = "Bind swimming to the same prepared motor, life route and native water publisher.";
		// Swimming transitions bind only before gameplay starts, on a prepared motor with water
		// contacts. The life authority must belong to this bridge's plan and actor, and the route
		// must be unsourced, unfailed and owned by the same water owner.
		if (System.Environment.CurrentManagedThreadId != _thread || !IsPrepared ||
			UnityEngine.Time.inFixedTimeStep || !ReferenceEquals(bridge, _bridge) ||
			_bridge.IsGameplayActive || _waterLife != null || _waterContacts == null ||
			_movementModes == null || life == null || life.IsDisposed || life.FailureReason != null ||
			life.Migration != _bridge.Plan.Id || life.ActorNetworkId != _bridge.NetworkId ||
			route == null || route.IsDisposed || route.Source != null ||
			route.FailureReason != null || publisher == null ||
			!route.MatchesWaterOwner(bridge, life))
			return false;
		// The publisher binds first; the three owners are stored only after it accepts.
		if (!publisher.TryBindServerSwimming(bridge, this, _waterContacts, life, route,
			out detail)) return false;
		// Stored before the modes are asked to adopt this motor as transition owner, because
		// SettleSwimmingEntry reads them during the modes' callbacks.
		_waterLife = life; _waterLifeRoute = route; _waterPublisher = publisher;
		return _movementModes.TryBindSwimmingTransitionOwner(this, _bridge,
			_waterContacts, out detail);
	}

	internal BoltMigrationAdmission SettleSwimmingEntry(PlayerMovementModes modes,
		PlayerWaterContactSample sample, Vector3 position, bool grounded, bool jumping,
		out PlayerWaterTransition edge, out string detail)
	{
		// Returns the existing edge when there is one, so a Pending result keeps the first key and
		// position.
		edge = _swimmingEntry;
		// Default reason for Rejected; failures further down overwrite it with a more specific
		// detail.
		detail = "The prepared life/water transition owners are required before accepting swimming.";
		// Settling is allowed only from the owning modes, inside this motor's Step during a fixed
		// step, before any commit has been attempted.
		if (!ReferenceEquals(modes, _movementModes) || _waterLife == null ||
			_waterPublisher == null || !Current() || !Time.inFixedTimeStep ||
			!_insideMovementStep || _swimAwaitingPhysics || _swimmingCommitAttempted)
			return BoltMigrationAdmission.Rejected;
		// Any retired or failed owner rejects, and its failure reason is surfaced in a fixed
		// order: life, route, publisher.
		if (_waterLife.IsDisposed || _waterLife.FailureReason != null ||
			_waterLifeRoute.IsDisposed || _waterLifeRoute.FailureReason != null ||
			_waterPublisher.IsDisposed || _waterPublisher.FailureReason != null)
		{ detail = _waterLife.FailureReason ?? _waterLifeRoute.FailureReason ??
			_waterPublisher.FailureReason ?? "A swimming transition owner retired.";
			return BoltMigrationAdmission.Rejected; }
		// A still-published previous target remains Pending until dismount stops
		// projecting it. Only a current replacement may retain the first edge key.
		if (_swimmingEntry == null)
		{
			// Pending, not Rejected: the publisher may still be projecting an earlier target.
			if (!_waterPublisher.CanRetainSwimmingCommit) return BoltMigrationAdmission.Pending;
			// A new edge needs a spare ordinal, an in-water sample that is still current for this
			// actor, and the exact transform position the sample describes.
			if (_swimmingOrdinal == ulong.MaxValue || !sample.InWater ||
				!_waterContacts.IsCurrentSample(sample) ||
				sample.ActorNetworkId != _bridge.NetworkId || !_transform.position.Equals(position))
				return BoltMigrationAdmission.Rejected;
			// The key combines plan id and generation, actor network id, the current life
			// generation and the next ordinal, so no two edges of one motor share a key.
			_swimmingEntry = new PlayerWaterTransition(new PlayerWaterTransitionKey(
				_bridge.Plan.Id, _bridge.Plan.Generation, _bridge.NetworkId,
				_waterLife.LifeGeneration, ++_swimmingOrdinal), sample, position,
				grounded, jumping, Time.fixedTimeAsDouble);
			edge = _swimmingEntry;
		}
		// A paused world can advance the life owner while this edge still awaits
		// an older held UseItem. Retain its first key and position without a new
		// drop; the held spec release rejects every stale callback.
		if (edge.Key.LifeGeneration != _waterLife.LifeGeneration)
		{ detail = "The accepted swimming edge belongs to an earlier life generation; retain it without a new drop.";
			return BoltMigrationAdmission.Rejected; }
		// The held-item drop must settle before Ready. A plain refusal stays Pending, and any
		// owner failure turns it into Rejected.
		if (!_waterLife.TrySettleForcedHeldDrop(
			PlayerHeldOnlyAuthority.MutationKind.SwimmingDrop, edge.Key.Ordinal, out detail))
		{ if (_waterLife.FailureReason == null && _waterLifeRoute.FailureReason == null)
				return BoltMigrationAdmission.Pending;
			return BoltMigrationAdmission.Rejected; }
		return BoltMigrationAdmission.Ready;
	}

	internal bool CommitSwimmingEntry(PlayerMovementModes modes,
		PlayerWaterTransition edge, Action commitMode, out string detail)
	{
		// Default reason for refusal; the settle call in the guard and the publisher retain call
		// overwrite it with their own detail.
		detail = "Commit the exact settled edge once on its owning motor stack.";
		// Commit accepts only the exact edge this motor settled, inside Step, once, with the life
		// generation unchanged and the drop still settling.
		if (!ReferenceEquals(modes, _movementModes) || !ReferenceEquals(edge, _swimmingEntry) ||
			edge == null || commitMode == null || _swimmingCommitAttempted ||
			edge.Key.LifeGeneration != _waterLife.LifeGeneration ||
			_waterPublisher.IsDisposed || _waterPublisher.FailureReason != null ||
			!Current() || !Time.inFixedTimeStep || !_insideMovementStep ||
			!_waterLife.TrySettleForcedHeldDrop(
				PlayerHeldOnlyAuthority.MutationKind.SwimmingDrop, edge.Key.Ordinal, out detail))
			return false;
		// Marked before the callback, so an exception from commitMode can never lead to a second
		// commit of the same edge.
		_swimmingCommitAttempted = true;
		commitMode();
		// Dynamic handoff is owned by the router callback. The native water controller
		// predicts and initializes its own motor inside PlayerMovementModes.
		if (!_swimActive)
		{
			if (_nativeGroundEnabled) _swimActive = true;
			else EnterSwimBody(edge.Grounded);
		}
		// The swim flag and the modes' reported mode must both read back as Swim; otherwise the
		// exception propagates to Step, which stops the motor.
		if (!Current() || !_swimActive || modes.Mode != PlayerMovementMode.Swim)
			throw new InvalidOperationException("The exact swimming mode/body commit did not read back.");
		_swimmingCommitted = true;
		// The publisher keeps the committed edge. A failed release below is retried by
		// PumpSwimmingEntryRelease.
		if (!_waterPublisher.RetainSwimmingCommit(this, edge, out detail)) return false;
		_swimmingReleased = _waterLife.TryReleaseSwimmingDrop(edge.Key.Ordinal, out detail);
		return true;
	}

	internal bool PumpSwimmingEntryRelease(out string detail)
	{
		// Default reason for a true return with nothing to do; owner failures below replace it.
		detail = "No committed swimming entry is awaiting release.";
		// Nothing committed means nothing to pump; true here is not an error.
		if (_swimmingEntry == null || !_swimmingCommitted) return true;
		// Retired owners or a new life generation end the edge with false and the first failure
		// reason found.
		if (_waterLife.IsDisposed || _waterLifeRoute.IsDisposed ||
			_waterPublisher.IsDisposed || _waterLife.FailureReason != null ||
			_waterLifeRoute.FailureReason != null || _waterPublisher.FailureReason != null ||
			_swimmingEntry.Key.LifeGeneration != _waterLife.LifeGeneration)
		{ detail = _waterLife.FailureReason ?? _waterLifeRoute.FailureReason ??
			_waterPublisher.FailureReason ?? "Swimming life owner retired or changed generation.";
			return false; }
		// A paused world can release the held action after this gameplay boundary.
		// Retain the committed mode/trigger only while the exact generation remains.
		if (!_swimmingReleased)
			_swimmingReleased = _waterLife.TryReleaseSwimmingDrop(_swimmingEntry.Key.Ordinal, out detail);
		// The edge and its flags clear only once released, with no forced route transition pending
		// and the publisher reporting this key applied, which allows the next edge.
		if (_swimmingReleased && !_waterLifeRoute.HasPendingForcedTransition &&
			_waterPublisher.IsSwimmingCommitApplied(_swimmingEntry.Key))
		{
			_swimmingEntry = null;
			_swimmingCommitAttempted = _swimmingCommitted = _swimmingReleased = false;
		}
		return true;
	}

	/// <summary>
	/// Prepare ground and passive swimming shapes while holding the existing carrier
	/// kinematic for a later non-physics activation boundary.
	/// </summary>
	public static bool TryPrepare(PlayerBridge bridge, PlayerCarrier carrier,
		PlayerWaterContactAuthority.ServerContinuation waterContacts, System.Func<bool> supportedModesAllowed,
		System.Func<PlayerNativeGroundDynamics> readGroundDynamics,
		System.Func<PlayerSwimDynamics> readSwimDynamics,
		PlayerStats serverStats, PlayerStaminaProfile staminaProfile,
		System.Func<PlayerStaminaConditions> readStaminaConditions,
		out PlayerGroundMovement movement, out string detail,
		StepHelper stepHelper = null, System.Func<bool> stepHelperAllowed = null)
	{
		movement = null;
		// Default reason for refusal; the delegated TryPrepare call replaces it with its own.
		detail = "Bind the same held native water continuation restored on this carrier.";
		// The continuation must belong to this carrier and still be inactive and unfailed;
		// activation happens later through TryActivateWaterObservation.
		if (waterContacts == null || !ReferenceEquals(waterContacts.Carrier, carrier) ||
			waterContacts.IsActive || waterContacts.FailureReason != null) return false;
		// Default settings are passed because TryCreateWaterModes builds from the continuation
		// whenever one is set.
		return TryPrepare(bridge, carrier, default(PlayerMovementModeSettings), supportedModesAllowed,
			readGroundDynamics, readSwimDynamics, serverStats, staminaProfile,
			readStaminaConditions, out movement, out detail, stepHelper, stepHelperAllowed,
			waterContacts);
	}

	/// <summary>
	/// Builds a new modes instance for this motor and returns it only if every binding succeeds. On
	/// failure it disposes the candidate and passes the detail back.
	/// </summary>
	private bool TryCreateWaterModes(bool preparing, out PlayerMovementModes modes, out string detail)
	{
		// Controller-built motors without a continuation always use TryCreate with the stored
		// settings.
		if (_waterContacts == null)
			return PlayerMovementModes.TryCreate(_bridge, _waterSettings, out modes, out detail);
		modes = null;
		detail = "Movement and native water must retain the same carrier owner.";
		// Movement and water contacts must refer to the same carrier object.
		if (!ReferenceEquals(_waterContacts.Carrier, _nativeCarrier)) return false;
		// TryPrepare is used while activation is still pending, and TryCreate for a live resume.
		if (!(preparing ? PlayerMovementModes.TryPrepare(_bridge, _waterContacts, out modes, out detail)
				: PlayerMovementModes.TryCreate(_bridge, _waterContacts, out modes, out detail)))
			return false;
		// A replacement selector retires only after the accepted edge retains its
		// exact generation. The life owner must stay attached until then.
		if (_waterLife != null && HasPendingSwimmingEntry)
		{
			detail = "Retain the accepted swimming edge before replacing its water-mode owner.";
			modes.Dispose();
			return false;
		}
		// With a life owner bound, the new modes must adopt this motor as their transition owner
		// too, or they are disposed.
		if (_waterLife != null && !modes.TryBindSwimmingTransitionOwner(
			this, _bridge, _waterContacts, out detail))
		{
			modes.Dispose();
			return false;
		}
		return true;
	}

	/// <summary>
	/// Inspect the already-prepared native water child on the exact dry motor.
	/// Release remains a separate scheduler-safe step: PAC owns its actor gate and
	/// Harmony's inspect/release packet while ground motion remains intentionally held.
	/// </summary>
	public bool TryActivateWaterObservation(out string detail)
	{
		// Default reason for refusal; the modes' own activation detail replaces it when that call
		// fails.
		detail = "Both the prepared motor and its exact native sensor must be active at the same boundary.";
		// Requires an activated motor with an active continuation, outside any step or fixed
		// callback.
		if (System.Environment.CurrentManagedThreadId != _thread || _disposed || !_activated ||
			_insideMovementStep || UnityEngine.Time.inFixedTimeStep ||
			_waterContacts == null || _movementModes == null || !_waterContacts.IsActive)
			return false;
		if (!Current()) return false;
		// Activation failure is not retryable at this point: it stops the whole motor.
		if (!_movementModes.TryActivateWaterObservation(out detail))
		{
			Stop(detail);
			return false;
		}
		return true;
	}

	/// <summary>
	/// Expose only the exact active motor's predicted native-water answer.  Open-code,
	/// Recovery and other callers can therefore share one Paused Survival sweep
	/// without forcing already-settled ground players underwater.
	/// </summary>
	internal bool TryReadSurvivalEnvironmentWater(PlayerBridge bridge, PlayerCarrier carrier,
		PlayerWaterContactAuthority.ServerContinuation waterContacts,
		out bool underwater, out bool swimming, out string detail)
	{
		// Both outputs stay false on every refusal.
		underwater = swimming = false;
		// Default reason for refusal; the branches below give more specific details.
		detail = "The exact active motor must have settled its native water movement step.";
		// The exact bridge, carrier and continuation must match an active, unstopped motor with no
		// awaiting step and no pending swimming edge.
		if (System.Environment.CurrentManagedThreadId != _thread || Time.inFixedTimeStep ||
			!ReferenceEquals(bridge, _bridge) || !ReferenceEquals(carrier, _nativeCarrier) ||
			!ReferenceEquals(waterContacts, _waterContacts) || !IsActive || StopReason != null ||
			_insideMovementStep || _swimAwaitingPhysics || HasPendingSwimmingEntry ||
			_movementModes == null || _movementModes.IsDisposed)
			return false;
		// Native-mode seats and sleds report no water state from this motor.
		if (_nativeModeSuspended || _sledAuthority != null)
		{
			// The vehicle/cart seat has no settled ground-water owner today. Never let
			// an ordinary Walking motor or stale held flag leak underwater authority.
			detail = "The selected native mode has no admitted PAC underwater continuation on this motor.";
			return false;
		}
		// The carrier must have physics active, and the modes' native read must succeed.
		if (!Current() || !BorrowedCarrierCurrent(true) ||
			!_movementModes.TryReadNativeWaterState(waterContacts, out var read, out var mode,
				out detail)) return false;
		// The modes' swimming answer must agree with the body this motor is moving; otherwise the
		// answer is withheld.
		if (mode != _swimActive)
		{
			detail = "The water-mode selection has not settled on the actor's active movement body.";
			return false;
		}
		underwater = read; swimming = mode;
		return true;
	}

	/// <summary>
	/// The layer captured here is the one MotorIdentityCurrent later requires the entity to still
	/// have.
	/// </summary>
	private PlayerGroundMovement(PlayerBridge bridge, BoltEntity entity, PlayerGroundSettings settings,
		System.Func<bool> groundModeAllowed)
	{
		_bridge = bridge;
		_entity = entity;
		_transform = entity.transform;
		_layer = entity.gameObject.layer;
		_settings = settings;
		_groundModeAllowed = groundModeAllowed;
	}

	/// <summary>
	/// Convert the server player's ordinary body into a motor using an already-built
	/// live server bridge. Any failed enrollment restores the original controller.
	/// </summary>
	public static bool TryStart(PlayerBridge bridge, PlayerGroundSettings settings,
		Vector3 preservedVelocity, bool initiallyCrouched, System.Func<bool> groundModeAllowed,
		out PlayerGroundMovement movement, out string detail)
	{
		// Every refusal leaves movement null and returns false.
		movement = null;
		// Default reason for refusal; the branches below replace it with specific details.
		detail = "A completed server player bridge, ground-mode policy and valid server settings are required.";
		// The preserved velocity must fit the settings. The vertical part is at most
		// TerminalSpeed, and the horizontal speed squared is at most SprintSpeed squared; for
		// example, sprint 6 permits x²+z² up to 36.
		if (!PlayerRoles.IsAvailable || bridge?.IsServer != true || !bridge.IsGroundMovementMode ||
			groundModeAllowed == null || !Valid(settings) || !Finite(preservedVelocity) ||
			MathF.Abs(preservedVelocity.y) > settings.TerminalSpeed ||
			preservedVelocity.x * preservedVelocity.x + preservedVelocity.z * preservedVelocity.z >
			settings.SprintSpeed * settings.SprintSpeed ||
			!bridge.TryReadCurrentTarget(out var entity)) return false;
		// Referenced by the catch block so a partly built motor can be stopped.
		PlayerGroundMovement motor = null;
		try
		{
			// The entity must be the current carrier and ground mode must be allowed.
			if (!PlayerRoles.IsCurrentCarrier(entity) || !groundModeAllowed()) return false;
			// An undisposed motor already on this entity wins.
			foreach (var active in Active)
				if (!active._disposed && active._entity.Pointer == entity.Pointer) return false;

			var transform = entity.transform;
			// Requires an unparented, upright, unit-scale root in the default physics scene, with
			// no existing rigidbody, FirstPersonCharacter or CharacterController.
			if (transform.parent != null || !UnitScale(transform.lossyScale) || !Upright(transform.up) ||
				entity.gameObject.scene.GetPhysicsScene() != Physics.defaultPhysicsScene ||
				entity.GetComponentsInChildren<Rigidbody>(true).Length != 0 ||
				entity.GetComponentsInChildren<FirstPersonCharacter>(true).Length != 0 ||
				entity.GetComponentsInChildren<CharacterController>(true).Length != 0)
			{
				detail = "The carrier must have an unparented upright root, unit scale and no competing body/controller.";
				return false;
			}
			// Solid sibling colliders are ignored here because each needs game-specific
			// requalification. Attacks, hazards and wet transitions are separate owners.
			foreach (var collider in entity.GetComponentsInChildren<Collider>(true))
				if (collider != null && !collider.isTrigger)
				{ detail = "A carrier with existing solid colliders needs a game-specific collision adapter."; return false; }

			// The controller path uses the supplied settings and no native carrier, so
			// BorrowedCarrierCurrent always passes for it.
			motor = new PlayerGroundMovement(bridge, entity, settings, groundModeAllowed);
			motor._velocity = preservedVelocity;
			motor._crouched = initiallyCrouched;
			// The initial capsule height follows the requested crouch state.
			var currentHeight = initiallyCrouched ? settings.CrouchingHeight : settings.StandingHeight;
			// Runs before the controller exists; CapsuleClear then ignores no own collider.
			if (!motor.CapsuleClear(currentHeight))
			{ detail = "The standing capsule is obstructed or the bounded overlap query was incomplete."; return false; }

			// Configured while disabled and enabled last, so no collision happens with partial
			// geometry.
			var controller = entity.gameObject.AddComponent<CharacterController>();
			controller.enabled = false;
			controller.radius = settings.Radius;
			controller.height = currentHeight;
			// Puts the capsule bottom at FootOffset. For example, FootOffset 0 and height 1.8 give
			// center y 0.9.
			controller.center = new(0f, settings.FootOffset + currentHeight * 0.5f, 0f);
			controller.slopeLimit = settings.SlopeLimit;
			controller.stepOffset = settings.StepHeight;
			controller.skinWidth = settings.SkinWidth;
			// Zero lets Move apply every small per-step displacement.
			controller.minMoveDistance = 0f;
			controller.detectCollisions = true;
			controller.enableOverlapRecovery = true;
			controller.enabled = true;
			motor._controller = controller;
			// The controller motor has no separate activation boundary; it counts as active once
			// built.
			motor._activated = true;
			// The game build is part of the qualified binary contract. The settings,
			// capsule clearance, velocity and query policy are all current before ownership.
			if (!motor.Current() || !groundModeAllowed()) throw new InvalidOperationException("Carrier changed during motor creation.");
			if (!motor.Current()) throw new InvalidOperationException("Carrier changed in the ground-mode predicate.");

			// Bridge retirement disposes the motor. Enrollment in Active is the last step, so a
			// failed start never ticks.
			bridge.Retired += motor.Dispose;
			Active.Add(motor);
			movement = motor;
			detail = "Server ground movement started. Other movement modes require separate lifecycle adapters.";
			return true;
		}
		catch (Exception error)
		{
			// Stop runs Dispose, which destroys the added controller; its StopReason becomes the
			// detail.
			motor?.Stop("Motor creation failed (" + error.GetType().Name + ").");
			detail = motor?.StopReason ?? "The carrier is no longer available.";
			return false;
		}
	}

	internal static void FixedTick()
	{
		// Re-entry is ignored while a tick is in progress, and nothing runs without roles.
		if (Active.Count == 0 || _ticking || !PlayerRoles.IsAvailable) return;
		_ticking = true;
		try
		{
			// The count is captured first, so a motor added during the loop is stepped no earlier
			// than the next tick.
			var count = Active.Count;
			for (var i = 0; i < count; i++)
			{
				var motor = Active[i];
				// Disposed entries are skipped; the finally block removes them.
				if (!motor._disposed) motor.Step();
			}
		}
		finally
		{
			_ticking = false;
			// Walks backward so RemoveAt does not shift entries that have not been checked yet.
			for (var i = Active.Count - 1; i >= 0; i--)
				if (Active[i]._disposed) Active.RemoveAt(i);
		}
	}

	/// <summary>Bind dry locomotion scalars after native layer publication is known bounded.</summary>
	public bool TryEnableLocomotionAnimation(out string detail)
	{
		// Default reason for refusal; an exception replaces it with its message or type name.
		detail = "A live exclusive server ground motor is required.";
		// A second binding is refused while one is already present.
		if (System.Environment.CurrentManagedThreadId != _thread || _disposed || _animation != null) return false;
		try
		{
			if (!Current() || !_groundModeAllowed() || !Current()) return false;
			// Construction can throw; an InvalidOperationException message becomes the detail.
			var animation = new PlayerAnimationGround(_bridge);
			if (!Current()) return false;
			_animation = animation;
			detail = "Server ground locomotion scalars bound; native layer publication remains active.";
			return true;
		}
		catch (Exception error)
		{
			detail = error is InvalidOperationException ? error.Message :
				"Locomotion animation binding failed (" + error.GetType().Name + ").";
			return false;
		}
	}

	/// <summary>
	/// Runs once per fixed tick from FixedTick. It validates ownership, reads one input, and then
	/// either routes the step to a rigidbody path (finished after physics) or runs the controller
	/// ground motor and publishes immediately.
	/// </summary>
	private void Step()
	{
		// Prepared, unactivated motors and held migrations do nothing; the re-entry flag below is
		// not set.
		if (!_activated || CartMigrationHeld) return;
		// Public transitions refuse while this is set, so they cannot change the body in the
		// middle of a step.
		_insideMovementStep = true;
		try
		{
			// Each failed ownership check stops the motor with its own reason, then returns.
			if (!_bridge.IsGameplayActive) { Stop("The active gameplay bridge ended."); return; }
			if (_nativeModeSuspended)
			{
				StepNativeMode();
				return;
			}
			if (!_bridge.IsGroundMovementMode)
			{ Stop("Movement mode changed without yielding the ground motor at a settled boundary."); return; }
			if (!Current()) { Stop("Carrier or controller lifetime ended."); return; }
			// Additional game state can retire the same carrier mid-step. Step boundaries
			// therefore make the explicit supported-modes callback part of motor ownership.
			if (!SupportedModeAllowed()) { Stop("The authoritative supported-modes policy ended this motor."); return; }
			if (!Current()) { Stop("Carrier changed while checking its movement mode."); return; }
			// Native sleds compose non-local-only visual sockets after PAC transition
			// callbacks. The router below still owns every body/key/stamina/routing edge.
			if (_sledAuthority == null) _animation?.Validate();
			// A second call within the same fixed time returns without stepping again.
			var tick = Time.fixedTimeAsDouble;
			if (tick == _lastFixedTime) return;
			// Every mode with a post-physics ACK boundary blocks queued fixed callbacks
			// until Unity has resolved that wake and its publisher has observed topology.
			if (_swimAwaitingPhysics) { Stop("A swim step missed its post-physics boundary."); return; }
			// FixedUpdate is server-tick-credited through this exact callback. Anchor the
			// first sample without simulating unconfirmed historical paused time.
			var dt = Time.fixedDeltaTime;
			if (!double.IsFinite(tick) || !double.IsNaN(_lastFixedTime) && tick < _lastFixedTime ||
				!float.IsFinite(dt) || dt <= 0f || dt > 0.1f)
			{ Stop("Unsupported fixed-step timing."); return; }
			// Recorded before routing, so CompleteSwimPhysics can require the same fixed time.
			_lastFixedTime = tick;

			var input = new PlayerMotionInput();
			// Native ground withholds input until a post-physics contact pass has marked contacts
			// ready.
			var canRead = !_nativeGroundEnabled || _nativeContactsReady;
			// A sled step consumes only the input its Update steering already sampled.
			if (_sledAuthority != null)
				canRead &= _sledAuthority.Phase is PlayerSledPhase.Entering or PlayerSledPhase.Riding &&
					_bridge.TryPeekCurrentInput(out var peeked) && peeked.Sequence == _sledSteeringInput.Sequence;
			// Reading input does not commit it. The commit happens in the publication branch below
			// or in CompleteSwimPhysics.
			var hasInput = canRead && _bridge.TryReadCurrentInput(out input);
			if (!Current()) { Stop("Player bridge expired while reading input."); return; }
			// For a new input, the jump sequence must never decrease. For example, last 5 followed
			// by 4 stops the motor.
			if (hasInput && input.Sequence > _lastInput && input.JumpSequence < _lastJumpSequence)
			{ Stop("Accepted-jump sequence moved backwards."); return; }
			// Route once after input validation. Both native and dynamic modes run before
			// their new input is marked consumed, and dynamic timing still blocks a queued
			// fixed callback until server physics has resolved and this motor read it.
			if (_nativeGroundEnabled)
			{
				if (_nativeGroundStep == ulong.MaxValue)
				{ Stop("Native movement step counter exhausted."); return; }
				_nativeGroundStep++;
			}
			// Sled routing takes precedence over swimming. Either one consumes the step when it
			// returns true.
			if (RouteSled(hasInput, input, dt) || RouteSwimming(hasInput, input, dt)) return;
			if (_nativeGroundEnabled)
			{
				// Native ground always finishes after physics, so Step returns here.
				StepNativeGround(hasInput, input, dt);
				return;
			}
			// Only a higher input sequence counts as new; a repeated input still moves the player
			// but is not committed again.
			var newInput = hasInput && input.Sequence > _lastInput;
			var buttons = hasInput ? input.MoveButtons : 0;
			var desiredCrouch = (buttons & PlayerMoveButtons.Crouch) != 0;
			// Crouching down is always allowed. Standing up only happens when the standing capsule
			// is clear.
			if (desiredCrouch != _crouched && (desiredCrouch || CapsuleClear(_settings.StandingHeight)))
			{
				_crouched = desiredCrouch;
				// Keeps the capsule bottom at FootOffset for the new height.
				var h = desiredCrouch ? _settings.CrouchingHeight : _settings.StandingHeight;
				_controller.height = h;
				_controller.center = new Vector3(0f, _settings.FootOffset + h * 0.5f, 0f);
			}
			var sprint = (buttons & PlayerMoveButtons.Sprint) != 0;
			// Stamina can veto sprinting.
			if (_staminaVitals != null) sprint = ApplyRunningStamina(sprint, dt);
			// Crouching overrides sprinting, and sprinting overrides walking.
			var speed = _crouched ? _settings.CrouchSpeed : sprint ? _settings.SprintSpeed : _settings.WalkSpeed;
			// Mirrors the speed chosen here, so the swim predictor starts from it after a handoff.
			if (_movementModes != null) _swimCurrentSpeed = speed;

			// Input is relative to the server-tracked actor yaw, never camera space.
			var horizontal = hasInput ? input.Movement.x : 0f;
			var forward = hasInput ? input.Movement.y : 0f;
			// Inputs longer than 1 are normalised. For example, (1, 1) has magnitude 1.414 and
			// becomes (0.707, 0.707), so diagonal movement is not faster.
			var magnitude = MathF.Sqrt(horizontal * horizontal + forward * forward);
			if (magnitude > 1f) { horizontal /= magnitude; forward /= magnitude; }
			var yaw = hasInput ? input.ViewYaw * Mathf.Deg2Rad : 0f;
			// Rotates the input by the yaw. For example, yaw 90° with forward 1 gives world
			// (speed, 0, 0), which is +X.
			var world = new Vector3(
				(horizontal * MathF.Cos(yaw) + forward * MathF.Sin(yaw)) * speed,
				0f,
				(forward * MathF.Cos(yaw) - horizontal * MathF.Sin(yaw)) * speed);
			var planar = new Vector3(_velocity.x, 0f, _velocity.z);
			// The planar velocity approaches the target by at most Acceleration × dt per step; for
			// example, 10 × 0.02 gives 0.2 m/s.
			planar = Vector3.MoveTowards(planar, world, _settings.Acceleration * dt);
			// Only accepted new input can create a jump edge. The payload may omit a
			// stale as-of button while this exact input remains held.
			var jump = newInput && NewJumpIntent(input);
			// Dynamic swimming can suspend CharacterController for a fixed step. Keep
			// the pre-handoff air/ground answer in one pending flag and consume it on
			// the first native step that re-enables grounded queries.
			var controllerGrounded = _groundAfterSwim ? _groundAfterSwimGrounded : _controller.isGrounded;
			_groundAfterSwim = false;
			// Grounded and falling resets vertical speed to one step of gravity. With gravity 20
			// and dt 0.02 that is -0.4, and integration below makes it -0.8, so no fall speed
			// builds up while grounded.
			if (controllerGrounded && _velocity.y < 0f) _velocity.y = -_settings.Gravity * dt;
			// Swim ACKs retain the remote client's energy decision. Surface entry is
			// therefore never a second local answer here; CharacterController's grounded
			// state remains the sole jump authority on the exclusive ground motor.
			if (jump && !_crouched && controllerGrounded)
			{
				ChargeOrdinaryJump();
				_velocity.y = _settings.JumpSpeed;
			}
			// Gravity is integrated and clamped at -TerminalSpeed; the horizontal part comes from
			// the MoveTowards result.
			_velocity = new Vector3(planar.x,
				Mathf.Max(_velocity.y - _settings.Gravity * dt, -_settings.TerminalSpeed), planar.z);
			var start = _transform.position;
			if (!Finite(start)) { Stop("The carrier pose is not finite."); return; }
			// Camera view is display presentation, not movement. Its independent pitch
			// could be exported later without changing this simulated heading.
			if (hasInput) _transform.rotation = Quaternion.Euler(0f, input.ViewYaw, 0f);
			// The displacement is velocity × dt, resolved by CharacterController against the
			// scene.
			var flags = _controller.Move(_velocity * dt);
			if (!Current()) { Stop("Carrier changed during collision resolution."); return; }
			// Swim handoff restores one shared grounded fact for both predictor stacks.
			if (_movementModes != null && _controller.isGrounded) _swimJumping = false;
			var end = _transform.position;
			// The published velocity is the displacement actually resolved, not the requested one.
			var velocity = (end - start) / dt;
			if (!Finite(end) || !Finite(velocity)) { Stop("The resolved pose is not finite."); return; }
			// CharacterController moves through predicted contacts without the rigidbody
			// response that normally settles an ordinary jump. Resynchronize the held
			// controller-only state from the resolved motion instead of letting the next
			// fixed store upward velocity and reapply gravity against standstill contact.
			if ((flags & CollisionFlags.Above) != 0 && _velocity.y > 0f) _velocity.y = 0f;
			if ((flags & CollisionFlags.Below) != 0 && _velocity.y < 0f) _velocity.y = 0f;
			// Walls, steps and slopes change the integrated velocity before publication.
			_velocity.x = velocity.x;
			_velocity.z = velocity.z;
			_animation?.Publish(new Vector2(horizontal, forward), velocity, dt);
			if (!Current()) { Stop("Carrier changed during locomotion publication."); return; }

			// Only a new input produces an ACKed state; held input keeps moving without publishing
			// again.
			if (newInput)
			{
				// Derive the next unique local version from the exact adjacent send result
				// instead of a separately joined Bolt event arguments.
				_stateSequence = Math.Max(_stateSequence, _bridge.LastSentStateSequence);
				// A counter already at uint.MaxValue would wrap on increment, so the motor stops
				// instead.
				if (_stateSequence == uint.MaxValue || !_bridge.TryCommitSimulatedInput(input.Sequence))
				{ Stop("The simulated input could not be committed."); return; }
				_lastInput = input.Sequence;
				_lastJumpSequence = input.JumpSequence;
				_lastButtons = buttons;
				var grounded = _controller.isGrounded ? PlayerMotionFlags.Grounded : PlayerMotionFlags.None;
				var crouching = _crouched ? PlayerMotionFlags.Crouched : PlayerMotionFlags.None;
				var rotation = CanonicalRotation(_transform.rotation);
				// Input sequence, transition sequence and the resolved pose are captured together
				// in one pending state.
				_pendingState = new PlayerMotionState(_bridge.Plan.Id,
					_bridge.Plan.Generation, _bridge.NetworkId, ++_stateSequence,
					input.Sequence, end, rotation, velocity, grounded | crouching)
				{ MovementTransitionSequence = input.MovementTransitionSequence };
			}
			// Only a changed observation may occupy the one UDP publication credit.
			// Otherwise held movement needs no redundant state packets.
			FlushMovementState();
		}
		catch (Exception error)
		{
			// An InvalidOperationException carries its reason. Other exceptions report only their
			// type.
			Stop(error is InvalidOperationException ? error.Message :
				"Ground simulation failed (" + error.GetType().Name + ").");
		}
		finally { _insideMovementStep = false; }
	}

	/// <summary>Accept a jump only for a newer jump sequence or a fresh press.</summary>
	private bool NewJumpIntent(PlayerMotionInput input)
	{
		// The jump button must be held in the input.
		if ((input.MoveButtons & PlayerMoveButtons.Jump) == 0) return false;
		// A non-zero jump sequence counts only when it is newer. For example, 3 after a stored 2
		// is a jump; 2 again is not.
		if (input.JumpSequence != 0u) return input.JumpSequence > _lastJumpSequence;
		// Without a jump sequence, a jump is a rising edge against the previous committed buttons.
		return (_lastButtons & PlayerMoveButtons.Jump) == 0;
	}

	/// <summary>
	/// The full ownership check used at nearly every boundary. It combines carrier identity,
	/// controller or native-body exclusivity, the swim components and the stamina binding.
	/// </summary>
	private bool Current()
	{
		return CarrierCurrent() &&
			// A native carrier has no controller; otherwise the controller is enabled
			// exactly while no dynamic body owns movement.
			(_nativeGroundEnabled && _controller == null ||
				_controller != null && !_controller.WasCollected && _controller &&
				_controller.enabled == !DynamicBodyActive &&
				_controller.detectCollisions == !DynamicBodyActive &&
				_controller.gameObject.Pointer == _entity.gameObject.Pointer) &&
			(_movementModes == null ? !_nativeGroundEnabled : SwimComponentsCurrent()) &&
			(_staminaVitals is null || StaminaCurrent());
	}

	/// <summary>
	/// Proves that the bridge still targets this entity and that its layer, physics scene, unit
	/// scale, active state and simulated transform are unchanged.
	/// </summary>
	private bool MotorIdentityCurrent()
	{
		return !_disposed && System.Environment.CurrentManagedThreadId == _thread &&
			// The authenticated server session owns its carrier while it is connected,
			// including the brief Held interval between host slots during a remap.
			_bridge.TryReadCurrentTarget(out var entity) &&
			entity.Pointer == _entity.Pointer && _entity.gameObject.activeInHierarchy &&
			_entity.gameObject.layer == _layer &&
			_entity.gameObject.scene.GetPhysicsScene() == Physics.defaultPhysicsScene &&
			UnitScale(_transform.lossyScale) &&
			_entity.GetState<IPlayerState>().Transform.Simulate?.Pointer == _transform.Pointer;
	}

	/// <summary>
	/// False while yielded, so Current() fails during native modes and only the suspended checks
	/// pass.
	/// </summary>
	private bool CarrierCurrent()
	{
		return !_nativeModeSuspended && MotorIdentityCurrent() &&
			_transform.parent == null && Upright(_transform.up);
	}

	/// <summary>Bounded server overlap check before restoring a standing capsule.</summary>
	private bool CapsuleClear(float height)
	{
		// Subtracting skin width keeps resting contacts from counting as obstruction.
		var radius = _settings.Radius - _settings.SkinWidth;
		// Builds the two sphere centres of the capsule above the foot. For example, radius 0.4 and
		// height 1.8 give centres 0.4 and 1.4 above the foot.
		var bottom = _transform.position + new Vector3(0f, _settings.FootOffset, 0f);
		var p0 = bottom + new Vector3(0f, _settings.Radius, 0f);
		var p1 = bottom + new Vector3(0f, height - _settings.Radius, 0f);
		// The mask includes every layer the carrier's layer collides with, according to the
		// physics matrix.
		var mask = 0;
		for (var layer = 0; layer < 32; layer++)
			if (!Physics.GetIgnoreLayerCollision(_layer, layer)) mask |= 1 << layer;
		// Root teleports and active motion can leave unrelated Unity transform-only
		// colliders one fixed update behind. Disabling auto-sync retains scene state,
		// so the reusable query must capture them once before the physics query. The
		// copying API cannot still resolve buried colliders, so a fully occupied
		// buffer is intentionally treated as an incomplete query.
		if (!Physics.autoSyncTransforms) Physics.SyncTransforms();
		try
		{
			// Use the World copying capsule API; the scene/PhysX raycast-out-array
			// overload has a different marshaling contract and is memory-unsafe HERE.
			var count = Physics.defaultPhysicsScene.OverlapCapsule(p0, p1, radius,
				_overlaps, mask, QueryTriggerInteraction.Ignore);
			// A full buffer (32 entries) cannot prove that nothing else overlaps, so it counts as
			// blocked.
			if (count < 0 || count >= _overlaps.Length) return false;
			for (var i = 0; i < count; i++)
			{
				var other = _overlaps[i];
				if (other == null || other.WasCollected || !other) return false;
				// Only the motor's own controller or swim capsule may overlap; anything else
				// blocks.
				if ((_controller == null || other.Pointer != _controller.Pointer) &&
					(_swimCapsule == null || other.Pointer != _swimCapsule.Pointer))
					return false;
			}
			return true;
		}
		finally
		{
			// The shared buffer is cleared on every exit so it holds no references afterwards.
			for (var i = 0; i < _overlaps.Length; i++) _overlaps[i] = null;
		}
	}

	private void Stop(string reason)
	{
		// The first reason wins; later Stop calls keep it.
		StopReason ??= reason;
		Dispose();
	}

	public void Dispose()
	{
		// Dispose throws off the game thread instead of touching Unity objects there.
		if (System.Environment.CurrentManagedThreadId != _thread)
			throw new InvalidOperationException("Dispose ground movement on its game thread.");
		// A second Dispose returns at once.
		if (_disposed) return;
		_disposed = true;
		// Unsubscribes so a later bridge retirement does not reach this motor.
		_bridge.Retired -= Dispose;

		// Stop the convenience ACK path first. The held bridge then rejects any
		// subsequent transmission of this local final key.
		DisposeNativeModeRouting();
		_pendingState = default;
		_animation = null;
		DisposeStamina();
		DisposeSwimming();
		try
		{
			// The controller is disabled before it is destroyed.
			if (_controller != null && !_controller.WasCollected && _controller)
			{
				_controller.enabled = false;
				UnityEngine.Object.Destroy(_controller);
			}
		}
		catch (Exception error)
		{
			// Unlike the other cleanup paths, this one replaces an existing reason.
			StopReason = "Controller cleanup could not be confirmed (" + error.GetType().Name + ").";
		}
		finally { if (!_ticking) Active.Remove(this); }
	}

	/// <summary>Keep the same relative rotation on the opposite signed quaternion branch.</summary>
	private static Quaternion CanonicalRotation(Quaternion rotation)
	{
		// Chooses one of the two sign forms of the same rotation: w positive, or on a w tie the
		// first non-zero of x, y, z positive. For example, (0, 0, 0, -1) becomes (0, 0, 0, 1).
		const float tolerance = 0f;
		return rotation.w < tolerance || rotation.w == tolerance && (rotation.x < tolerance
			|| rotation.x == tolerance && (rotation.y < tolerance
				|| rotation.y == tolerance && rotation.z < tolerance))
			? new(-rotation.x, -rotation.y, -rotation.z, -rotation.w) : rotation;
	}

	/// <summary>
	/// Limits chain between fields: crouch ≤ walk ≤ sprint speed, both heights at least twice the
	/// radius, crouch height ≤ standing height, step height ≤ crouch height, skin width ≤ half the
	/// radius.
	/// </summary>
	private static bool Valid(PlayerGroundSettings s) =>
		Range(s.WalkSpeed, 0.01f, 30f) && Range(s.SprintSpeed, s.WalkSpeed, 40f) &&
		Range(s.CrouchSpeed, 0.01f, s.WalkSpeed) && Range(s.Acceleration, 0.1f, 100f) &&
		Range(s.Gravity, 0.1f, 100f) && Range(s.JumpSpeed, 0f, 30f) &&
		Range(s.TerminalSpeed, 1f, 100f) && Range(s.Radius, 0.05f, 2f) &&
		Range(s.StandingHeight, 2f * s.Radius, 5f) &&
		Range(s.CrouchingHeight, 2f * s.Radius, s.StandingHeight) &&
		Range(s.FootOffset, -5f, 5f) && Range(s.StepHeight, 0f, s.CrouchingHeight) &&
		Range(s.SlopeLimit, 0f, 89f) && Range(s.SkinWidth, 0.001f, s.Radius * 0.5f);

	/// <summary>
	/// Rejects NaN and infinities as well as values outside [min, max].
	/// </summary>
	private static bool Range(float f, float min, float max) =>
		float.IsFinite(f) && f >= min && f <= max;

	private static bool Finite(Vector3 v) =>
		float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);

	/// <summary>
	/// Each axis must be within 0.0001 of 1.
	/// </summary>
	private static bool UnitScale(Vector3 v) =>
		MathF.Abs(v.x - 1f) < 0.0001f && MathF.Abs(v.y - 1f) < 0.0001f && MathF.Abs(v.z - 1f) < 0.0001f;

	/// <summary>
	/// Compares transform.up with (0, 1, 0) within 0.0001 per axis.
	/// </summary>
	private static bool Upright(Vector3 v) =>
		MathF.Abs(v.x) < 0.0001f && MathF.Abs(v.y - 1f) < 0.0001f && MathF.Abs(v.z) < 0.0001f;

	/// <summary>
	/// Captured when the motor is created; every public entry point and Dispose check it.
	/// </summary>
	private readonly int _thread = System.Environment.CurrentManagedThreadId;
	private readonly PlayerBridge _bridge;
	private readonly BoltEntity _entity;
	private readonly Transform _transform;
	private readonly PlayerGroundSettings _settings;
	private readonly System.Func<bool> _groundModeAllowed;
	private readonly int _layer;
	/// <summary>
	/// Overlap buffer shared by both capsule-clear checks; a query that fills all 32 slots counts
	/// as incomplete.
	/// </summary>
	private readonly Il2CppReferenceArray<Collider> _overlaps = new(32);
	private PlayerAnimationGround _animation;
	private CharacterController _controller;
	private Vector3 _velocity;
	/// <summary>
	/// Sequence 0 means nothing is waiting to be sent; yield, sled and native transitions require
	/// it drained.
	/// </summary>
	private PlayerMotionState _pendingState;
	/// <summary>
	/// Incremented before each new state; merged with the bridge's last sent sequence before use.
	/// </summary>
	private uint _stateSequence;
	private uint _lastInput;
	private uint _lastJumpSequence;
	private PlayerMoveButtons _lastButtons;
	private bool _crouched, _disposed, _activated;
	private bool _activating;
	/// <summary>
	/// NaN until the first step and after resume, meaning no fixed-time baseline yet.
	/// </summary>
	private double _lastFixedTime = double.NaN;
	private bool _nativeGroundEnabled, _nativeJumping, _nativeContactsReady;
	/// <summary>
	/// Horizontal control factor while airborne on native ground; decays in StepNativeGround and
	/// resets to 1 when grounded.
	/// </summary>
	private float _nativeAirControl = 1f;
	/// <summary>
	/// Step counter and the step of the last native jump; together they give the window before the
	/// jump latch can clear.
	/// </summary>
	private ulong _nativeGroundStep, _nativeJumpStep;
	private System.Func<PlayerNativeGroundDynamics> _readNativeGroundDynamics;
	private PlayerNativeCapsuleProfile _nativeCapsule;
	private PlayerCarrier _nativeCarrier;
	private Transform _nativeCapsuleTransform;
	private GameObject _nativeCapsuleObject;
	private Vector2 _bodyStepMove;
	private StepHelper _nativeStepHelper;
	private CapsuleCollider _nativeStepCollider;
	private Transform _nativeStepTransform;
	private System.Func<bool> _stepHelperAllowed;
	/// <summary>
	/// Instance ids and collider values captured at helper binding; NativeStepHelperCurrent
	/// compares them every check.
	/// </summary>
	private int _nativeStepId, _nativeStepColliderId, _nativeStepLayer, _nativeStepDirection;
	private Vector3 _nativeStepCenter, _nativeStepOffset, _nativeStepRotationOffset;
	private Vector3 _nativeStepPosition;
	private Quaternion _nativeStepRotation;
	private Vector2 _nativeStepInput;
	private float _nativeStepRadius, _nativeStepHeight, _nativeStepContactOffset, _nativeStepMagnitude;
	private PhysicMaterial _nativeStepMaterial;
	private bool _nativeStepEnabled;
	private bool _nativeModeSuspended;
	private PlayerSledAuthority _sledAuthority;
	private System.Func<PlayerSledEnvironment> _readSledEnvironment;
	private System.Func<bool> _sledAllowed;
	private PlayerMotionInput _sledSteeringInput;
	private bool _crouchedBeforeSled;
	/// <summary>
	/// -1 means no steering has been sampled; otherwise the frame of the last
	/// TryUpdateSledSteering.
	/// </summary>
	private int _sledUpdateFrame = -1;
	private bool _sledExitCrouched;
	// Original PlayerStats/Vitals own actor-local stamina and the exact rolling/jump
	// multipliers. A server network profile only has a host's different config.
	private PlayerStats _staminaStats;
	private Vitals _staminaVitals;
	private StaminaStat _staminaStat;
	private VitalityStat _staminaVitality;
	private int _staminaStatsId, _staminaVitalsId;
	private PlayerStaminaProfile _staminaProfile;
	private System.Func<PlayerStaminaConditions> _readStaminaConditions;
	private Coroutine _staminaCoroutine;
	private bool _insideStaminaCoroutine;
	private bool _staminaRunning;
	private bool _staminaForceStop;
	/// <summary>
	/// Frame of the last recovery pass; RecoverStamina runs at most once per frame.
	/// </summary>
	private int _staminaFrame = -1;
	private float _staminaRecovery;
	/// <summary>
	/// NaN when not exhausted; otherwise the time exhaustion ends.
	/// </summary>
	private float _staminaExhaustedUntil = float.NaN;
	/// <summary>
	/// Static, because type registration is process-wide and happens once.
	/// </summary>
	private static bool _swimContactTypeRegistered;
	private PlayerMovementModes _movementModes;
	private PlayerSwimBodyProfile _swimProfile;
	private System.Func<PlayerSwimDynamics> _readSwimDynamics;
	private Rigidbody _swimBody;
	private CapsuleCollider _swimCapsule;
	private RigidBodyCollisionFlags _swimContacts;
	private PlayerSwimCollisionReceiver _swimReceiver;
	private Coroutine _swimCoroutine;
	private bool _swimActive;
	private bool _swimGrounded;
	/// <summary>
	/// Set by each dynamic route and cleared only by CompleteSwimPhysics; the next Step stops the
	/// motor if it is still set.
	/// </summary>
	private bool _swimAwaitingPhysics;
	private bool _insideSwimCoroutine;
	private bool _insideMovementStep;
	/// <summary>
	/// One-shot grounded answer carried from a swim body back to the controller for the first
	/// ground step.
	/// </summary>
	private bool _groundAfterSwim;
	private bool _groundAfterSwimGrounded;
	private float _swimCurrentSpeed;
	private float _swimStepDelta;
	private Vector3 _swimStepPosition;
	private PlayerMotionInput _swimStepInput;
	private PlayerMovementModeState _swimStepState;
	private Il2CppSystem.Collections.Generic.List<OnCollisionEnterProxy> _swimEnterProxies;
	private Il2CppSystem.Collections.Generic.List<OnCollisionStayProxy> _swimStayProxies;
	private Il2CppSystem.Collections.Generic.List<OnCollisionExitProxy> _swimExitProxies;
	private bool _swimWaterJumpsEnabled;
	private bool _swimJumping;
	/// <summary>
	/// Surface jump start time and the end of its cooldown; NaN when neither applies.
	/// </summary>
	private float _swimJumpStarted = float.NaN;
	private float _swimJumpBlockedUntil = float.NaN;
	private Il2CppReferenceArray<Collider> _waterJumpOverlaps;
	private Il2CppSystem.Collections.Generic.List<PlayerJumpOutOfWaterDetection> _waterJumpDetectors;
	private Il2CppSystem.Collections.Generic.List<PlayerBlockJumpOutOfWaterMultiplier> _waterJumpBlockers;

	public bool NativeGroundEnabled => !_disposed && _nativeGroundEnabled;

	/// <summary>
	/// True only while a sled authority exists and has requested a stop.
	/// </summary>
	public bool SledExitRequired => _sledAuthority?.StopRequested == true;

	/// <summary>
	/// Route an already settled, reconciled, halted native server carrier into the
	/// selected sled action. The state was read from the same actor-local source used
	/// by visuals; no remote request or player event may bypass this authority.
	/// </summary>
	public bool TryAdoptSled(Transform sledTransform, PlayerSledProfile profile,
		PlayerSledState state, Func<PlayerSledEnvironment> readEnvironment,
		Func<bool> actionAllowed, out string detail) =>
		TryRouteSled(sledTransform, profile, state, readEnvironment, actionAllowed, false, out detail);

	/// <summary>
	/// Entering a sled runs the entry checks and creation; adopting binds one that is already
	/// settled.
	/// </summary>
	public bool TryEnterSled(Transform sledTransform, PlayerSledProfile profile,
		PlayerSledState previousState, Func<PlayerSledEnvironment> readEnvironment,
		Func<bool> actionAllowed, out string detail) => TryRouteSled(sledTransform, profile,
		previousState, readEnvironment, actionAllowed, true, out detail);

	/// <summary>
	/// Shared by adopt and enter. It checks that the native motor is idle and grounded, creates or
	/// binds the sled authority, and then hands body, crouch and steering to sled routing.
	/// </summary>
	private bool TryRouteSled(Transform sledTransform, PlayerSledProfile profile,
		PlayerSledState state, Func<PlayerSledEnvironment> readEnvironment,
		Func<bool> actionAllowed, bool entering, out string detail)
	{
		// Default reason for refusal; later failures replace it with specific details.
		detail = "A settled native motor and an authenticated actor-local sled action are required.";
		// Needs an active native-ground motor with resolved contacts, no swim, no pending state,
		// and a profile whose crouch height and centre match the native crouch capsule.
		if (!IsActive || System.Environment.CurrentManagedThreadId != _thread ||
			_insideMovementStep || Time.inFixedTimeStep || !_nativeGroundEnabled ||
			_nativeCarrier == null || _sledAuthority != null || _swimActive ||
			_swimAwaitingPhysics || !_nativeContactsReady || _pendingState.Sequence != 0u ||
			readEnvironment == null || actionAllowed == null || !_bridge.IsGroundMovementMode ||
			_nativeModeSuspended ||
			!entering && profile.PlayerColliderRadius != _nativeCapsule.Radius ||
			profile.PrimaryHeight != _nativeCapsule.CrouchingHeight ||
			!(new Vector3(0f, profile.PrimaryCenterY, 0f)).Equals(_nativeCapsule.CrouchingCenter)) return false;

		var sledOwnsNativeBody = false;
		try
		{
			// The actor must stay current on both sides of the action callback, be grounded and
			// not jumping, with a live capsule material.
			if (!Current() || !actionAllowed() || !Current() || !_swimGrounded ||
				_nativeJumping || !SwimAlive(_swimCapsule.sharedMaterial)) return false;
			var environment = readEnvironment();
			if (!Current() || !PlayerSled.Valid(environment)) return false;

			if (entering)
			{
				// Entry needs the riding radius from PlayerSled, a crouch height that fits the
				// larger radius, a contact offset below it, and clearance for a capsule at that
				// radius.
				if (profile.PlayerColliderRadius != PlayerSled.RidingRadius ||
					_nativeCapsule.CrouchingHeight < 2f *
						Math.Max(_nativeCapsule.Radius, PlayerSled.RidingRadius) ||
					_swimProfile.ContactOffset >= PlayerSled.RidingRadius ||
					!NativeCapsuleClear(_swimCapsule.height, _swimCapsule.center,
						PlayerSled.RidingRadius))
				{ detail = "The native riding radius has no verified clearance."; return false; }
			}
			// Saved so the parameterless TryBeginSledExit can return to the pre-sled crouch.
			_crouchedBeforeSled = _crouched;
			// Enter creates the sled authority from the current state; adopt binds to a state
			// already running.
			var created = entering
				? PlayerSledAuthority.TryEnter(_bridge, _nativeCarrier, sledTransform,
					profile, _nativeCapsule, state, environment, out _sledAuthority, out detail)
				: PlayerSledAuthority.TryBind(_bridge, _nativeCarrier, sledTransform,
					profile, state, out _sledAuthority, out detail);
			// Even a rejected constructor can have resolved/recovered the body.
			sledOwnsNativeBody = _sledAuthority != null;
			if (!created)
			{
				if (sledOwnsNativeBody) Stop(detail);
				return false;
			}

			_readSledEnvironment = readEnvironment;
			_sledAllowed = actionAllowed;
			// The sled always rides crouched.
			_crouched = true;
			// Adopting re-applies the crouch capsule; entering leaves geometry to the sled
			// authority.
			if (!entering) CopyNativeCapsule();
			// Closed sled movement must never inherit a steering vector from the
			// ordinary or previous locomotion adapter.
			UpdateNativeStepHelper(Vector2.zero, forceDisabled: true);
			_staminaRunning = false;
			// Clears any sampled steering; Step reads no sled input until TryUpdateSledSteering
			// samples again.
			_sledSteeringInput = default;
			_sledUpdateFrame = -1;
			if (!Current()) throw new InvalidOperationException(
				"Sled adoption lost the native carrier.");
			detail = entering
				? "Sled entry routed on the native body; dispatch ordinary Update and retain original client actions."
				: "Settled sled routed on the native body with actor-local dry/wet dynamics.";
			return true;
		}
		catch (Exception error)
		{
			detail = "Sled routing failed (" + error.GetType().Name + ").";
			if (sledOwnsNativeBody) Stop(detail);
			else DisposeSledRouting();
			return false;
		}
	}

	/// <summary>
	/// Publish sled steering on the exact actor's ordinary Unity Update boundary.
	/// </summary>
	public bool TryUpdateSledSteering(out string detail)
	{
		// Default reason for refusal; the exited branch and exceptions give their own details.
		detail = "Sled steering needs the current actor's ordinary Update boundary.";
		// Runs at most once per frame, in ordinary Update with a non-zero deltaTime, and never
		// while a dynamic step awaits physics.
		if (_disposed || System.Environment.CurrentManagedThreadId != _thread ||
			Time.inFixedTimeStep || _insideMovementStep || _swimAwaitingPhysics ||
			_sledAuthority == null || _sledUpdateFrame == Time.frameCount ||
			!(Time.deltaTime != 0f)) return false;
		try
		{
			if (!Current() || !_sledAllowed() || !Current())
				throw new InvalidOperationException("Sled action authority ended.");
			// An exited sled must be finished with TryFinishSled; no more steering is published.
			if (_sledAuthority.Phase == PlayerSledPhase.Exited)
			{
				detail = "Complete the authenticated sled exit before resuming ground/swim.";
				return false;
			}
			var environment = _readSledEnvironment();
			if (!Current() || !PlayerSled.Valid(environment))
				throw new InvalidOperationException("The actor's sled environment is unavailable.");
			var phase = _sledAuthority.Phase;
			// Only entering and riding phases publish steering. Other phases keep checking that
			// the exit capsule stays clear.
			var publishesSteering = phase is PlayerSledPhase.Entering or PlayerSledPhase.Riding;
			// Sample hold only for the very next remote Gameplay/PrePhysics step, whose
			// target key is known before PlayerHandler.Update. No dequeue or ACK occurs.
			if (!publishesSteering && !SledExitCapsuleClear())
				throw new InvalidOperationException("The approved sled exit capsule became obstructed.");
			var input = default(PlayerMotionInput);
			// Peeking leaves the input queued; Step reads it later and RouteSled matches its
			// sequence.
			var hasInput = publishesSteering && _bridge.TryPeekCurrentInput(out input);
			// Only the horizontal axis steers.
			if (!Current() || !_sledAuthority.TryUpdate(hasInput ? input.Movement.x : 0f,
				environment, out detail) || !Current()) throw new InvalidOperationException(detail);
			// Records the frame and the sampled input that RouteSled will accept.
			_sledUpdateFrame = Time.frameCount;
			_sledSteeringInput = hasInput ? input : default;
			return true;
		}
		catch (Exception error)
		{ detail = error is InvalidOperationException ? error.Message :
			"Sled steering failed (" + error.GetType().Name + ").";
		// Any failure here stops the motor.
		Stop(detail);
		return false; }
	}

	public bool TryBeginSledExit(bool remainCrouched, out string detail)
	{
		// Default reason for refusal. Exit needs no pending state or awaiting step, and a sled
		// that is not already exiting.
		detail = "Sled exit requires a drained step/state and the authoritative exit animation."; if (_disposed ||
			System.Environment.CurrentManagedThreadId != _thread || Time.inFixedTimeStep ||
			_insideMovementStep || _swimAwaitingPhysics || _sledAuthority == null || _pendingState.Sequence != 0u ||
			_sledAuthority.Phase is PlayerSledPhase.Exiting or PlayerSledPhase.Exited) return false; try
		{
			if (!Current() || !_sledAllowed() || !Current()) return false;
			var environment = _readSledEnvironment();
			if (!Current() || !PlayerSled.Valid(environment)) return false;
			// Stays crouched when asked to, or when standing is blocked.
			_sledExitCrouched = remainCrouched || !NativeCapsuleClear(
				_nativeCapsule.StandingHeight, _nativeCapsule.StandingCenter);
			// Even the crouched return capsule must be clear before the exit starts.
			if (!SledExitCapsuleClear()) { detail =
				"Neither the requested nor the crouched return capsule has clearance."; return false; }
			// A refused exit stops the motor only if it retired the authority.
			if (!_sledAuthority.TryBeginExit(_nativeCapsule, _sledExitCrouched, environment, out detail))
			{ if (_sledAuthority.IsRetired) Stop(detail); return false; }
			// Clears steering and running so no input or stamina applies during the exit
			// animation.
			_sledSteeringInput = default;
			_staminaRunning = false;
			if (!Current()) throw new InvalidOperationException(
				"Sled exit lost its exact motor.");
			return true;
		}
		catch (Exception error)
		{
			detail = error is InvalidOperationException ? error.Message :
				"Sled exit failed (" + error.GetType().Name + ").";
			Stop(detail);
			return false;
		}
	}

	/// <summary>
	/// Defaults to the crouch state from before the sled.
	/// </summary>
	public bool TryBeginSledExit(out string detail) =>
		TryBeginSledExit(_crouchedBeforeSled, out detail);

	/// <summary>
	/// Test the selected return height while non-physics gameplay remains held. No
	/// temporary crouch or standing teleport is ever needed for this preflight.
	/// </summary>
	private bool SledExitCapsuleClear()
	{
		return NativeCapsuleClear(
			_sledExitCrouched ? _nativeCapsule.CrouchingHeight : _nativeCapsule.StandingHeight,
			_sledExitCrouched ? _nativeCapsule.CrouchingCenter : _nativeCapsule.StandingCenter);
	}

	public bool TryFinishSled(out string detail)
	{
		// Default reason for refusal; exceptions give their own detail.
		detail = "Complete the sled exit at a non-physics boundary with no pending movement state.";
		// Finishing requires the Exiting phase, no pending state and no awaiting step.
		if (_disposed || System.Environment.CurrentManagedThreadId != _thread ||
			Time.inFixedTimeStep || _insideMovementStep || _swimAwaitingPhysics || _sledAuthority == null ||
			_pendingState.Sequence != 0u ||
			_sledAuthority.Phase != PlayerSledPhase.Exiting) return false;
		try
		{
			// The return capsule is checked once more right before the authority completes its
			// exit.
			if (!Current() || !_groundModeAllowed() || !Current() || !SledExitCapsuleClear()) return false;
			if (!_sledAuthority.TryCompleteExit(out detail))
			{ if (_sledAuthority.IsRetired) Stop(detail); return false; }
			// Retires the authority and clears its callbacks and steering.
			DisposeSledRouting();
			_crouched = _sledExitCrouched;
			// Sets the jump latches from the last grounded fact, so an airborne return cannot
			// jump.
			_nativeJumping = _swimJumping = !_swimGrounded;
			// Do not return from a previous jump's horizontal control fade.
			_nativeAirControl = 1f;
			// Input waits for a fresh contact pass.
			_nativeContactsReady = false;
			if (!Current()) throw new InvalidOperationException(
				"Sled exit lost the native carrier.");
			// Any bound animation adapter is replaced with a fresh one.
			if (_animation != null) _animation = new PlayerAnimationGround(_bridge);
			detail = "Native ground/swim routing resumed after the aggregate's completed sled exit.";
			return true;
		}
		catch (Exception error)
		{
			detail = "Sled routing exit failed (" + error.GetType().Name + ").";
			Stop(detail);
			return false;
		}
	}

	/// <summary>
	/// Sled branch of Step. It validates the sled authority, runs its fixed step, and queues a
	/// post-physics completion in Sled mode; input is carried only when it matches the steering
	/// sampled in Update.
	/// </summary>
	private bool RouteSled(bool hasInput, PlayerMotionInput input, float dt)
	{
		if (_sledAuthority == null) return false;
		// Retirement or a refused action callback throws, and Step turns that into Stop.
		if (_sledAuthority.IsRetired || !_sledAllowed() || !Current())
			throw new InvalidOperationException("Sled routing lost its authenticated action authority.");
		var environment = _readSledEnvironment();
		if (!Current() || !PlayerSled.Valid(environment))
			throw new InvalidOperationException("The actor's sled environment is unavailable.");
		// Keeps the step helper off for the whole ride.
		UpdateNativeStepHelper(Vector2.zero, forceDisabled: true);
		// Start position for the post-physics velocity calculation.
		_swimStepPosition = _swimBody.position;
		// True in both Entering and Riding, the phases in which the sled authority runs a fixed
		// step.
		var entering = _sledAuthority.Phase is PlayerSledPhase.Entering or PlayerSledPhase.Riding;
		// No direct ACK or steering state is transmitted here. Active Update has
		// already held sled mode for the target Gameplay/PrePhysics input. Neither
		// this command nor a zero-input fallback discards or re-enables steering.
		if (_sledAuthority.Phase == PlayerSledPhase.Exited)
			throw new InvalidOperationException("An exited sled must be finalized before the next physics boundary.");
		// Only entering and riding run the sled's fixed step; exiting phases just complete after
		// physics.
		if (entering && (!_sledAuthority.TryFixedStep(environment, out var reason) || !Current()))
			throw new InvalidOperationException(reason);
		_staminaRunning = false;
		// A Sled-mode state snapshot for CompleteSwimPhysics. Its Mode is not Ground, so no
		// locomotion animation is published.
		_swimStepState = new PlayerMovementModeState(PlayerMovementMode.Sled, false, false, false,
			_swimGrounded, false, _swimStepPosition, _swimBody.velocity, null, Vector3.zero,
			_swimCurrentSpeed, Time.frameCount, Time.fixedTimeAsDouble);
		// Ground ACK credit resumes automatically when routing returns.
		_swimStepInput = entering && hasInput && input.Sequence > _lastInput &&
			input.Sequence == _sledSteeringInput.Sequence ? input : default;
		_swimStepDelta = dt;
		// CompleteSwimPhysics must run before the next Step.
		_swimAwaitingPhysics = true;
		return true;
	}

	/// <summary>
	/// Capture the freshly published authenticated state on the actor's game thread,
	/// including the altitude visual realized by the committed physics body.
	/// </summary>
	public bool TryReadSledState(out PlayerSledState state)
	{
		state = default;
		if (_disposed || System.Environment.CurrentManagedThreadId != _thread) return false;
		// Exceptions become false; state stays default.
		try { return Current() && _sledAuthority != null &&
				_sledAuthority.TryCaptureState(out state); }
		catch { return false; }
	}

	public bool TryReadSledMotorState(out PlayerSledMotorState state)
	{
		state = default;
		if (_disposed || System.Environment.CurrentManagedThreadId != _thread) return false;
		// Exceptions become false; state stays default.
		try { return Current() && _sledAuthority != null &&
				_sledAuthority.TryReadMotorState(out state); }
		catch { return false; }
	}

	/// <summary>
	/// Request the single authoritative PAC exit animation. The caller separately gates
	/// dismount directly and honors its previous crouch fact, like PAC's server case.
	/// </summary>
	public bool TryRequestSledStop()
	{
		if (_disposed || System.Environment.CurrentManagedThreadId != _thread) return false;
		// The action callback and Current() are both checked before a stop is requested;
		// exceptions become false.
		try { return Current() && _sledAuthority != null && _sledAllowed() &&
				Current() && _sledAuthority.TryRequestStop(); }
		catch { return false; }
	}

	/// <summary>
	/// A sled uses its own action callback in place of the ground-mode callback.
	/// </summary>
	private bool SupportedModeAllowed() =>
		_sledAuthority == null ? _groundModeAllowed() : _sledAllowed();

	private void DisposeSledRouting()
	{
		// Retires the authority before dropping the reference; frame sentinel reset to -1.
		_sledAuthority?.Retire();
		_sledAuthority = null;
		_readSledEnvironment = null;
		_sledAllowed = null;
		_sledSteeringInput = default;
		_sledUpdateFrame = -1;
	}

	/// <summary>
	/// Take one exact retained native ground carrier. Replicated transform, rigidbody
	/// and collider components remain in the children PAC loaded on this device.
	/// </summary>
	public static bool TryStartNative(PlayerBridge bridge, PlayerCarrier carrier,
		PlayerMovementModeSettings waterSettings, System.Func<bool> supportedModesAllowed,
		System.Func<PlayerNativeGroundDynamics> readGroundDynamics,
		System.Func<PlayerSwimDynamics> readSwimDynamics,
		PlayerStats serverStats, PlayerStaminaProfile staminaProfile,
		System.Func<PlayerStaminaConditions> readStaminaConditions,
		out PlayerGroundMovement movement, out string detail)
	{ return TryStartNative(bridge, carrier, waterSettings, supportedModesAllowed,
		readGroundDynamics, readSwimDynamics, serverStats, staminaProfile,
		readStaminaConditions, out movement, out detail, null, null); }

	public static bool TryStartNative(PlayerBridge bridge, PlayerCarrier carrier,
		PlayerMovementModeSettings waterSettings, System.Func<bool> supportedModesAllowed,
		System.Func<PlayerNativeGroundDynamics> readGroundDynamics,
		System.Func<PlayerSwimDynamics> readSwimDynamics,
		PlayerStats serverStats, PlayerStaminaProfile staminaProfile,
		System.Func<PlayerStaminaConditions> readStaminaConditions,
		out PlayerGroundMovement movement, out string detail,
		StepHelper stepHelper, System.Func<bool> stepHelperAllowed)
	{
		movement = null;
		detail = "Native movement startup requires an active ground gameplay bridge.";
		if (bridge?.IsGroundMovementMode != true) return false;
		// Prepares while held, then promotes in one call.
		if (!TryPrepare(bridge, carrier, waterSettings, supportedModesAllowed,
			readGroundDynamics, readSwimDynamics, serverStats, staminaProfile,
			readStaminaConditions, out var prepared, out detail, stepHelper, stepHelperAllowed))
			return false;
		// A prepared motor's optional release helper remains held through activation.
		if (!prepared.TryActivate(out detail))
		{ prepared.Dispose(); return false; }
		movement = prepared;
		return true;
	}

	/// <summary>
	/// Capture every validated native carrier fact while all bodies are held: the
	/// standing/crouch capsules, dry dynamics profile, live server dynamics callback,
	/// pre-existing fields and settled grounded state. This changes no authority and
	/// starts no timers; activation is a separate physics-boundary promotion.
	/// </summary>
	public static bool TryPrepare(PlayerBridge bridge, PlayerCarrier carrier,
		PlayerMovementModeSettings waterSettings, System.Func<bool> supportedModesAllowed,
		System.Func<PlayerNativeGroundDynamics> readGroundDynamics,
		System.Func<PlayerSwimDynamics> readSwimDynamics,
		PlayerStats serverStats, PlayerStaminaProfile staminaProfile,
		System.Func<PlayerStaminaConditions> readStaminaConditions,
		out PlayerGroundMovement movement, out string detail,
		StepHelper stepHelper = null, System.Func<bool> stepHelperAllowed = null,
		PlayerWaterContactAuthority.ServerContinuation waterContacts = null)
	{
		movement = null;
		// Default reason for refusal; later checks replace it with their own detail where they
		// have one.
		detail = "An exact server bridge, held carrier and approved settled-dry native profile are required.";
		if (!PlayerRoles.IsAvailable) return false;
		if (!Dortelio.Loader.GameBuild.IsRecognized) return false;
		// Needs a server bridge (in ground mode if gameplay is running), an undisposed carrier
		// with physics still off, all callbacks, a step helper and its callback given together or
		// not at all, and automatic simulation.
		if (bridge?.IsServer != true ||
			bridge.IsGameplayActive && !bridge.IsGroundMovementMode || carrier == null ||
			carrier.IsDisposed || carrier.IsPhysicsActive || supportedModesAllowed == null ||
			readGroundDynamics == null || readSwimDynamics == null ||
			(stepHelper == null) != (stepHelperAllowed == null) ||
			readStaminaConditions == null || Time.inFixedTimeStep ||
			!Physics.autoSimulation || !bridge.TryReadCurrentTarget(out var entity)) return false;

		// The candidate motor and water modes are declared here so the catch and finally blocks
		// can release them.
		PlayerGroundMovement motor = null;
		PlayerMovementModes waterModes = null;
		try
		{
			// The carrier must be ready for this entity and own exactly one rigidbody and one
			// contact-flag component, with no controller or FirstPersonCharacter.
			if (!SwimAlive(carrier.Entity) || carrier.Entity.Pointer != entity.Pointer ||
				carrier.ReadReadiness(out detail) != BoltMigrationAdmission.Ready ||
				!PlayerRoles.IsCurrentCarrier(entity) || !supportedModesAllowed() ||
				entity.GetComponentsInChildren<Rigidbody>(true).Length != 1 ||
				entity.GetComponentsInChildren<CharacterController>(true).Length != 0 ||
				entity.GetComponentsInChildren<FirstPersonCharacter>(true).Length != 0 ||
				entity.GetComponentsInChildren<RigidBodyCollisionFlags>(true).Length != 1 ||
				!SwimAlive(carrier.Body) || !SwimAlive(carrier.PrimaryCollider) ||
				!SwimAlive(carrier.Contacts)) return false;
			// Native observers/footsteps can make sibling colliders non-trigger after
			// the server held-reservoir scan. Permit only the exact qualified re-aim
			// proxy child; every other solid owner remains unresolved.
			foreach (var collider in entity.GetComponentsInChildren<Collider>(true))
				if (collider != null && !collider.isTrigger &&
					collider.Pointer != carrier.PrimaryCollider.Pointer &&
					(!SwimAlive(stepHelper) || !SwimAlive(stepHelper._targetCollider) ||
					 collider.Pointer != stepHelper._targetCollider.Pointer))
				{
					detail = "The native carrier has an additional solid collision writer.";
					return false;
				}

			// Copies the carrier's recorded geometry, body and contact values into motor profiles.
			var identity = carrier.Profile;
			var source = identity.Geometry;
			var bodySource = identity.Body;
			var contactSource = identity.Contacts;
			// The crouch centre is rebuilt from its Y value alone.
			var nativeCapsule = new PlayerNativeCapsuleProfile(source.Radius,
				source.StandingHeight, source.StandingCenter, source.CrouchingHeight,
				new(0f, source.CrouchingCenterY, 0f));
			var bodyProfile = new PlayerSwimBodyProfile(bodySource.Mass, bodySource.Drag,
				bodySource.AngularDrag, bodySource.UseGravity, bodySource.CollisionDetection,
				bodySource.SolverIterations, bodySource.SolverVelocityIterations,
				bodySource.MaximumDepenetrationVelocity, bodySource.MaximumLinearVelocity,
				source.ContactOffset, carrier.PrimaryCollider.sharedMaterial,
				contactSource.HeightOffset, contactSource.GroundAngleMaximumConstruction,
				contactSource.SmoothedLayerMask);
			// The profile must validate, the contact offset must be below the radius, the body
			// must be dynamic, colliding and grounded without jumping, with no position freeze,
			// and with the same fixed step as now.
			if (!(PlayerCarrierProfile.ValidateProfile(identity, out detail) && ValidNativeCapsule(nativeCapsule) &&
				ValidSwimProfile(bodyProfile) && bodyProfile.ContactOffset < nativeCapsule.Radius &&
				!bodySource.IsKinematic && bodySource.DetectCollisions && source.Enabled &&
				!source.IsTrigger && identity.Grounded && !identity.Observations.IsJumping &&
				(bodySource.Constraints & (RigidbodyConstraints.FreezePositionX |
					RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezePositionZ)) == 0 &&
				identity.Motion.FixedDeltaTime == Time.fixedDeltaTime)) return false;

			foreach (var active in Active)
				if (!active._disposed && active._entity.Pointer == entity.Pointer) return false;

			// Settings stay default because the native path never uses the controller settings.
			motor = new PlayerGroundMovement(bridge, entity, default, supportedModesAllowed)
			{
				_nativeGroundEnabled = true,
				_nativeCapsule = nativeCapsule,
				_swimProfile = bodyProfile,
				_nativeCarrier = carrier,
				_swimBody = carrier.Body,
				_swimCapsule = carrier.PrimaryCollider,
				_swimContacts = carrier.Contacts,
				_velocity = identity.Velocity,
				_crouched = identity.Crouched,
				_nativeCapsuleTransform = carrier.PrimaryCollider.transform,
				_nativeCapsuleObject = carrier.PrimaryCollider.gameObject,
				_readNativeGroundDynamics = readGroundDynamics,
				_readSwimDynamics = readSwimDynamics,
				_waterSettings = waterSettings,
				_waterContacts = waterContacts
			};
			// Enrolled before the remaining checks. The finally block disposes the motor on any
			// failure, which removes it again and unsubscribes.
			Active.Add(motor);
			bridge.Retired += motor.Dispose;
			// Optional release helpers are not body supports. Re-aim is exact bound;
			// other helper behavior retains its separately qualified policy.
			if (!motor.TryBindNativeStepHelper(stepHelper, stepHelperAllowed, out detail))
				return false;
			// Physics is expected to be inactive while prepared, hence active false.
			if (!motor.CarrierCurrent() || !motor.NativeCapsuleCurrent() ||
				!motor.BorrowedCarrierCurrent(active: false) ||
				!motor.SwimNativeProxiesQuiescent()) return false;
			var dynamics = readGroundDynamics();
			var swimDynamics = readSwimDynamics();
			// The same dynamics limits as activation: no jump in progress, blocked or timed.
			if (!motor.CarrierCurrent() || !ValidNativeGround(dynamics) ||
				!PlayerMovementModes.ValidDynamics(swimDynamics) ||
				swimDynamics.SwimmingJumpTimerRunning ||
				swimDynamics.WaterJump.HasValue && (swimDynamics.WaterJump.Value.IsJumping ||
					swimDynamics.WaterJump.Value.BlockWaterJump))
				return false;
			// The capsule the carrier currently uses, standing or crouched, must be clear.
			if (!motor.NativeCapsuleClear(
					identity.Crouched ? nativeCapsule.CrouchingHeight : nativeCapsule.StandingHeight,
					identity.Crouched ? nativeCapsule.CrouchingCenter : nativeCapsule.StandingCenter))
			{
				detail = "The exact native carrier capsule is obstructed or the overlap query is incomplete.";
				return false;
			}
			if (!motor.TryCreateWaterModes(preparing: true, out waterModes, out detail))
				return false;
			// Adopted before the receiver and body binding; the catch block disposes it on
			// failure.
			motor._movementModes = waterModes;
			motor._swimCurrentSpeed = dynamics.CurrentSpeed;
			// Captured here; TryActivate and RouteSwimming stop or refuse if it later changes.
			motor._swimWaterJumpsEnabled = swimDynamics.WaterJump.HasValue;
			motor.CreateSwimReceiver();
			if (!waterModes.TryBindSwimBody(motor._swimBody, out detail,
				motor._nativeStepCollider)) throw new InvalidOperationException(detail);
			// Use the restored physics contact as the current shared grounded fact.
			motor._swimGrounded = identity.Grounded;
			// All inputs above were already resolved while this candidate still owned the
			// restored dry body. Enrolling the actor-local timers at the end therefore
			// commits their write ownership without hiding a failed movement profile.
			if (!motor.Current() ||
				!motor.TryEnableStaminaAuthority(serverStats, staminaProfile,
					readStaminaConditions, out detail))
				throw new InvalidOperationException(detail);
			if (!motor.Current() || !supportedModesAllowed() || !motor.Current())
				throw new InvalidOperationException("Carrier changed during native motor preparation.");

			// A non-null movement tells the finally block to keep the motor.
			movement = motor;
			detail = "Native ground/swim motor and actor-local stamina prepared; physics and timers remain held.";
			return true;
		}
		catch (Exception error)
		{
			waterModes?.Dispose();
			motor?.Stop(error is InvalidOperationException ? error.Message :
				"Native movement preparation failed (" + error.GetType().Name + ").");
			detail = motor?.StopReason ?? "The native carrier is no longer available.";
			return false;
		}
		finally
		{
			// A live candidate remains owned by Active and the bridge. Earlier
			// returns still own their retained native carrier and must release body,
			// capsule, transition and stamina links before Dispose.
			if (movement == null)
			{
				waterModes?.Dispose();
				motor?.Dispose();
			}
		}
	}

	/// <summary>
	/// Passes when no carrier is borrowed. Otherwise it checks that the carrier's objects, body
	/// settings and capsule pose still match the recorded profile.
	/// </summary>
	private bool BorrowedCarrierCurrent(bool active)
	{
		if (_nativeCarrier == null) return true;
		// Borrowed capsules can legitimately ignore local transform-only entity-state
		// changes while the unpaused Bolt tick runs. Revalidate the exact carrier
		// graph and retained bounds at this actor's authoritative step boundary.
		var carrier = _nativeCarrier;
		// The physics-active state must match what the caller expects.
		if (!carrier.IsCurrentForMotor || carrier.IsPhysicsActive != active ||
			!SwimAlive(carrier.Entity) || carrier.Entity.Pointer != _entity.Pointer ||
			carrier.Body?.Pointer != _swimBody.Pointer ||
			carrier.PrimaryCollider?.Pointer != _swimCapsule.Pointer ||
			carrier.Contacts?.Pointer != _swimContacts.Pointer ||
			!SwimAlive(_nativeCapsuleTransform) || !SwimAlive(_nativeCapsuleObject))
			return false;
		var profile = carrier.Profile;
		var body = profile.Body;
		var left = _nativeCapsuleTransform;
		// The capsule child must sit within 0.0001 of its recorded local position (squared 1e-8)
		// and within 0.01° of its recorded local rotation, with body settings and fixed step
		// unchanged.
		if (_swimBody.constraints != body.Constraints ||
			_swimBody.interpolation != body.Interpolation ||
			_swimBody.sleepThreshold != body.SleepThreshold ||
			_swimBody.maxAngularVelocity != body.MaximumAngularVelocity ||
			!left.IsChildOf(_transform) || !UnitScale(left.lossyScale) ||
			!Upright(left.up) || _nativeCapsuleObject.layer != profile.CapsuleLayer ||
			(_transform.InverseTransformPoint(left.position) - profile.Geometry.LocalPosition)
				.sqrMagnitude >= 0.00000001f ||
			Quaternion.Angle(Quaternion.Inverse(_transform.rotation) * left.rotation,
				profile.Geometry.LocalRotation) >= 0.01f ||
			Time.fixedDeltaTime != profile.Motion.FixedDeltaTime) return false;
		return true;
	}

	/// <summary>
	/// Publish the already-prepared native movement force assignment. All mode,
	/// stamina and route-close predicates are revalidated by Step() before use.
	/// </summary>
	public bool TryEnableNativeGround(PlayerNativeCapsuleProfile capsule,
		System.Func<PlayerNativeGroundDynamics> readServerDynamics, out string detail)
	{
		// Default reason for refusal; exceptions give their own detail.
		detail = "A settled dry Ground/Swim motor, authoritative stamina and exact native profile are required.";
		// Enables native ground only on a controller motor already running swimming and stamina,
		// with no pending state, and with a valid capsule whose radius exceeds the contact offset.
		if (_disposed || System.Environment.CurrentManagedThreadId != _thread ||
			_insideMovementStep || Time.inFixedTimeStep || _swimActive || _swimAwaitingPhysics ||
			_nativeGroundEnabled || _movementModes == null || _staminaVitals == null ||
			_pendingState.Sequence != 0u || readServerDynamics == null ||
			!Dortelio.Loader.GameBuild.IsRecognized || !ValidNativeCapsule(capsule) ||
			_swimProfile.ContactOffset >= capsule.Radius) return false;
		var enabled = false;
		try
		{
			if (!Current() || !_groundModeAllowed() || !Current() || !StaminaCurrent()) return false;
			var dynamics = readServerDynamics();
			if (!Current() || !ValidNativeGround(dynamics)) return false;
			// Assigned before the clearance check, because NativeCapsuleClear takes its radius
			// from this field.
			_nativeCapsule = capsule;
			// A capsule larger than its current profile must be clear before ground
			// may publish forces or transition with the larger active geometry.
			if (!NativeCapsuleClear(_crouched ? capsule.CrouchingHeight : capsule.StandingHeight,
				_crouched ? capsule.CrouchingCenter : capsule.StandingCenter))
				return false;
			// The controller's grounded flag, read before the handoff disables it.
			var grounded = _controller.isGrounded;
			enabled = true;
			// EnterSwimBody disables the controller and makes the rigidbody dynamic; the next two
			// lines turn that into dry native ground rather than swimming.
			EnterSwimBody(grounded);
			_nativeGroundEnabled = true;
			_swimActive = false;
			_readNativeGroundDynamics = readServerDynamics;
			_swimCurrentSpeed = dynamics.CurrentSpeed;
			CopyNativeCapsule();
			if (!Current()) throw new InvalidOperationException(
				"Native ground body ownership changed.");
			detail = "Native dry-ground/air forces enabled on the shared body; special actions and step-helper remain adapter-owned.";
			return true;
		}
		catch (Exception error)
		{
			detail = "Native ground enrollment failed (" + error.GetType().Name + ").";
			// Once the body has been handed over, a failure stops the motor.
			if (enabled) Stop(detail);
			return false;
		}
	}

	/// <summary>
	/// Dry-ground step on the rigidbody. It computes a clamped velocity change toward the target
	/// and applies jump, stickiness, air control and gravity forces; publication waits for
	/// post-physics contacts.
	/// </summary>
	private void StepNativeGround(bool hasInput, PlayerMotionInput input, float dt)
	{
		var dynamics = _readNativeGroundDynamics();
		if (!Current() || !ValidNativeGround(dynamics) || !StaminaCurrent())
			throw new InvalidOperationException("The actor's native ground dynamics or stamina binding changed.");
		var buttons = hasInput ? input.MoveButtons : 0;
		// With no input, the crouch state is kept as it is.
		var crouch = hasInput ? (buttons & PlayerMoveButtons.Crouch) != 0 : _crouched;
		if (crouch != _crouched && (crouch || NativeCapsuleClear(
			_nativeCapsule.StandingHeight, _nativeCapsule.StandingCenter)))
		{
			_crouched = crouch;
			CopyNativeCapsule();
		}
		// Yaw goes to the body first, then to the transform, so both agree.
		if (hasInput) _swimBody.rotation = Quaternion.Euler(0f, input.ViewYaw, 0f);
		_transform.rotation = _swimBody.rotation;
		// Native velocity calculations use XZ info in local space, matching PAC.
		var moveInput = hasInput && !dynamics.InputBlocked
			? new Vector3(input.Movement.x, 0f, input.Movement.y) : Vector3.zero;
		// A deadzone of 0.1, then a cap of 1.1 on the magnitude.
		if (moveInput.magnitude < 0.1f) moveInput = Vector3.zero;
		moveInput = Vector3.ClampMagnitude(moveInput, 1.1f);
		// BasicMoveInput and camera turning both publish PAC's native helper bypass.
		// Released input recomputes its formula with zero movement, including while
		// a stationary player only turns and while its ZoomRotate tween still runs.
		UpdateNativeStepHelper(hasInput && !dynamics.InputBlocked ? input.Movement : Vector2.zero);
		var velocity = _swimBody.velocity;
		// Local input is turned into world space by the transform's yaw and scaled by the current
		// speed.
		var target = _transform.TransformDirection(moveInput) * _swimCurrentSpeed;
		var grounded = _swimGrounded;
		// The jump latch clears only once grounded and more than two steps after the jump; for
		// example, a jump at step 10 can clear at step 13.
		if (grounded && _nativeGroundStep - _nativeJumpStep > 2UL) _nativeJumping = false;
		var jump = hasInput && input.Sequence > _lastInput && NewJumpIntent(input) && grounded &&
			!_nativeJumping && dynamics.CanJump && !_crouched && !dynamics.InputBlocked;
		if (!Finite(velocity) || !float.IsFinite(velocity.sqrMagnitude) || !Finite(target))
			throw new InvalidOperationException("Native ground velocity is invalid.");
		if (jump)
		{
			// Slope fraction between the slide angles. For example, ground angle 40, start 30 and
			// end 50 give 0.5, and a multiplier of 1 - 0.35 = 0.65.
			var slope = Mathf.Clamp01((_swimContacts.GroundAngleVal - dynamics.SlideStartAngle) /
				(dynamics.SlideEndAngle - dynamics.SlideStartAngle));
			var slipperyMultiplier = dynamics.OnSlipperySlope ? 0.1f : 1f - slope * 0.7f;
			if (dynamics.JumpMultiplier > 1f) slipperyMultiplier = dynamics.JumpMultiplier;
			// Jump speed is sqrt(2 × height × multiplier × gravity); for example, height 1,
			// multiplier 1 and gravity 20 give about 6.32. On a slope it is bent toward straight
			// up.
			var jumpSpeed = Mathf.Sqrt(2f * dynamics.JumpHeight * slipperyMultiplier * dynamics.Gravity);
			velocity = Vector3.Slerp(new(velocity.x, jumpSpeed, velocity.z),
				new(0f, jumpSpeed, 0f), slope);
			if (!Finite(velocity)) throw new InvalidOperationException("Native jump speed is invalid.");
			ChargeOrdinaryJump();
			_swimBody.velocity = velocity;
			_nativeJumping = true;
			_nativeJumpStep = _nativeGroundStep;
		}
		// The velocity change per axis is clamped to ±MaximumVelocityChange, then scaled by
		// InputClamp; vertical change is zero.
		var force = target - velocity;
		force.x = Mathf.Clamp(force.x, -dynamics.MaximumVelocityChange, dynamics.MaximumVelocityChange)
			* dynamics.InputClamp;
		force.y = 0f;
		force.z = Mathf.Clamp(force.z, -dynamics.MaximumVelocityChange, dynamics.MaximumVelocityChange)
			* dynamics.InputClamp;
		if (!Finite(force)) throw new InvalidOperationException("Native ground velocity is invalid.");
		// Start position for the post-physics velocity.
		_swimStepPosition = _swimBody.position;
		_swimBody.useGravity = _swimProfile.UseGravity;
		// The profile is rebuilt with drag 0 and angular drag 0.05, then applied to the body, so
		// the SwimComponentsCurrent comparison still matches.
		_swimProfile = new PlayerSwimBodyProfile(_swimProfile.Mass, 0f, 0.05f,
			_swimProfile.UseGravity, _swimProfile.CollisionDetection,
			_swimProfile.SolverIterations, _swimProfile.SolverVelocityIterations,
			_swimProfile.MaximumDepenetrationVelocity, _swimProfile.MaximumLinearVelocity,
			_swimProfile.ContactOffset, _swimProfile.Material, _swimProfile.ContactHeightOffset,
			_swimProfile.GroundAngleMaximumConstruction, _swimProfile.SmoothedLayerMask);
		_swimBody.drag = _swimProfile.Drag;
		_swimBody.angularDrag = _swimProfile.AngularDrag;
		if (grounded)
		{
			// A zipline exit handler may apply the force itself; otherwise it is applied as a
			// velocity change.
			if (!PlayerFlightZipline.TryApplyGroundExitForces(_bridge, _swimBody, force))
				_swimBody.AddForce(force, ForceMode.VelocityChange);
			// Writes back the sampled velocity (after any jump), limited to MaximumVelocity.
			_swimBody.velocity = Vector3.ClampMagnitude(velocity, dynamics.MaximumVelocity);
			// Unstick downhill descent while preserving one-shot jumping energy.
			if (moveInput.magnitude > 0.05f && dynamics.CanJump && !_nativeJumping)
				_swimBody.AddForce(new(0f, -_swimBody.velocity.magnitude *
					_swimBody.mass * dynamics.GroundStickiness, 0f), ForceMode.Force);
		}
		else _nativeJumping = true;
		if (_nativeJumping)
		{
			// Air control decays by a factor of (1 - dt) each step; with dt 0.02 it is about 0.98.
			_nativeAirControl = Mathf.Lerp(_nativeAirControl, 0f, dt);
			var control = Vector3.Slerp(Vector3.zero, force * 0.9f, dt * 10f);
			control.x *= _nativeAirControl;
			control.z *= _nativeAirControl;
			control = Vector3.Slerp(control, force * 0.9f, dt * 10f);
			control.y = force.y;
			_swimBody.AddForce(control, ForceMode.VelocityChange);
			_swimBody.velocity = Vector3.ClampMagnitude(_swimBody.velocity, dynamics.MaximumVelocity);
		}
		else _nativeAirControl = 1f;
		_swimJumping = _nativeJumping;

		// PAC returns before ComputeRunSpeed whenever the pre-decision window matched.
		if (ApplyRunningStamina(
			hasInput && (buttons & PlayerMoveButtons.Sprint) != 0,
			dynamics.CanRun, dynamics.OverallSpeed, dynamics.WalkToRunThreshold, dt))
		{
			// turningL is 0 when moving forward (dot with -forward is -1, plus 0.6, clamped) and 1
			// when moving back. Speed blends from RunSpeed to the larger of backward-run and walk;
			// crouch-running is 1.75 times crouch speed.
			var turningL = Mathf.Clamp01(Vector3.Dot(target.normalized, -_transform.forward) + 0.6f);
			_swimCurrentSpeed = _crouched ? dynamics.CrouchSpeed * 1.75f :
				Mathf.Lerp(dynamics.RunSpeed, Mathf.Max(
					dynamics.BackwardSpeedMultiplier * dynamics.RunSpeed, dynamics.WalkSpeed), turningL);
		}
		else _swimCurrentSpeed = _crouched ? dynamics.CrouchSpeed : dynamics.WalkSpeed;
		// Gravity is added as a force scaled by mass unless the dynamics disable it.
		if (!dynamics.DisableGravity)
			_swimBody.AddForce(new(0f, -dynamics.Gravity * _swimBody.mass, 0f), ForceMode.Force);
		if (!Current()) throw new InvalidOperationException("Native ground force ownership ended.");
		// The step's move input, position, speed and any new input are stored for
		// CompleteSwimPhysics to publish.
		_bodyStepMove = new Vector2(moveInput.x, moveInput.z);
		_swimStepState = new PlayerMovementModeState(PlayerMovementMode.Ground, false, false, false,
			grounded, _nativeJumping, _swimStepPosition, velocity, null, Vector3.zero,
			_swimCurrentSpeed, Time.frameCount, Time.fixedTimeAsDouble);
		_swimStepInput = hasInput && input.Sequence > _lastInput ? input : default;
		_swimStepDelta = dt;
		_swimAwaitingPhysics = true;
	}

	/// <summary>
	/// Applies the radius and the standing or crouch height and centre, following _crouched.
	/// </summary>
	private void CopyNativeCapsule()
	{
		_swimCapsule.radius = _nativeCapsule.Radius;
		_swimCapsule.height = _crouched ? _nativeCapsule.CrouchingHeight : _nativeCapsule.StandingHeight;
		_swimCapsule.center = _crouched ? _nativeCapsule.CrouchingCenter : _nativeCapsule.StandingCenter;
	}

	/// <summary>
	/// With no sled, the live capsule must equal the native profile for the current crouch state
	/// exactly.
	/// </summary>
	private bool NativeCapsuleCurrent()
	{
		// PAC sled adoption mutates and later restores the same underlying geometry.
		// The sled authority then owns the check of those borrowed fields.
		if (_sledAuthority == null)
			return _swimCapsule.radius == _nativeCapsule.Radius &&
				_swimCapsule.height == (_crouched ? _nativeCapsule.CrouchingHeight : _nativeCapsule.StandingHeight) &&
				_swimCapsule.center.Equals(_crouched ? _nativeCapsule.CrouchingCenter : _nativeCapsule.StandingCenter);
		return _sledAuthority.IsCurrentForMotor;
	}

	private bool NativeCapsuleClear(float height, Vector3 center)
		=> NativeCapsuleClear(height, center, _nativeCapsule.Radius);

	/// <summary>Bounded overlap check for the native capsule at an explicit radius.</summary>
	private bool NativeCapsuleClear(float height, Vector3 center, float radius)
	{
		// Measured from the capsule child when there is one; otherwise from the root transform and
		// its layer.
		var transform = _nativeCapsuleTransform ?? _transform;
		var point = transform.TransformPoint(center);
		// Distance from the centre to each sphere centre: half the height minus the radius.
		var vertical = Vector3.up * (height * 0.5f - radius);
		var mask = 0;
		var layer = _nativeCapsuleObject != null ? _nativeCapsuleObject.layer : _layer;
		for (var candidate = 0; candidate < 32; candidate++)
			if (!Physics.GetIgnoreLayerCollision(layer, candidate)) mask |= 1 << candidate;
		if (!Physics.autoSyncTransforms) Physics.SyncTransforms();
		try
		{
			// The query radius is reduced by the contact offset so touching surfaces are not
			// counted.
			var count = Physics.defaultPhysicsScene.OverlapCapsule(point - vertical,
				point + vertical, radius - _swimProfile.ContactOffset,
				_overlaps, mask, QueryTriggerInteraction.Ignore);
			// A full buffer counts as an incomplete query.
			if (count < 0 || count >= _overlaps.Length) return false;
			for (var i = 0; i < count; i++)
			{
				var other = _overlaps[i];
				// The motor's own controller, capsule and step collider are ignored; any other
				// live overlap blocks.
				if (!SwimAlive(other) ||
					other.Pointer != _controller?.Pointer &&
					other.Pointer != _swimCapsule?.Pointer &&
					other.Pointer != _nativeStepCollider?.Pointer)
					return false;
			}
		}
		finally
		{
			for (var i = 0; i < _overlaps.Length; i++) _overlaps[i] = null;
		}
		return true;
	}

	/// <summary>
	/// Binds an optional step helper whose disabled, non-trigger capsule sits on the same body
	/// under the root, and records every checked value for later comparison.
	/// </summary>
	private bool TryBindNativeStepHelper(StepHelper helper, System.Func<bool> allowed, out string detail)
	{
		detail = "A step helper must have one disabled, actor-approved capsule on the same carrier body.";
		// Bind only the helper's exact bounded capsule here.
		if (helper is null) return allowed == null;
		if (!SwimAlive(helper) || helper.enabled || allowed == null) return false;
		var collider = helper._targetCollider;
		var transform = helper.transform;
		// Limits: radius 0.01 to 5, height from twice the radius up to 10, axis 0 to 2, contact
		// offset up to the radius, and a non-zero max magnitude of at least -1.
		if (!SwimAlive(collider) || !SwimAlive(transform) ||
			collider.enabled || collider.isTrigger ||
			collider.Pointer == _swimCapsule.Pointer ||
			collider.attachedRigidbody?.Pointer != _swimBody.Pointer ||
			collider.transform.Pointer != transform.Pointer ||
			transform.parent?.Pointer != _transform.Pointer ||
			!helper.gameObject.activeInHierarchy || !UnitScale(transform.localScale) ||
			!Range(collider.radius, 0.01f, 5f) ||
			!Range(collider.height, collider.radius * 2f, 10f) ||
			collider.direction is < 0 or > 2 ||
			!Finite(collider.center) ||
			!Range(collider.contactOffset, 0.0001f, collider.radius) ||
			!Finite(helper._movementOffset) || !Finite(helper._rotationOffset) ||
			!Range(helper._maxMagnitude, -1f, 100f) || helper._maxMagnitude == 0f ||
			!Finite(transform.localPosition) ||
			!float.IsFinite(helper._inputMovement.x) || !float.IsFinite(helper._inputMovement.y))
			return false;
		_nativeStepHelper = helper;
		_nativeStepCollider = collider;
		_nativeStepTransform = transform;
		_stepHelperAllowed = allowed;
		_nativeStepId = helper.GetInstanceID();
		_nativeStepColliderId = _nativeStepCollider.GetInstanceID();
		_nativeStepLayer = _nativeStepCollider.gameObject.layer;
		_nativeStepDirection = _nativeStepCollider.direction;
		_nativeStepRadius = _nativeStepCollider.radius;
		_nativeStepHeight = _nativeStepCollider.height;
		_nativeStepCenter = _nativeStepCollider.center;
		_nativeStepContactOffset = _nativeStepCollider.contactOffset;
		_nativeStepMaterial = _nativeStepCollider.sharedMaterial;
		_nativeStepOffset = helper._movementOffset;
		_nativeStepRotationOffset = helper._rotationOffset;
		_nativeStepPosition = _nativeStepTransform.localPosition;
		_nativeStepRotation = _nativeStepTransform.localRotation;
		_nativeStepMagnitude = helper._maxMagnitude;
		_nativeStepInput = helper._inputMovement;
		// The recorded values are confirmed right away.
		return NativeStepHelperCurrent();
	}

	private bool NativeStepHelperCurrent()
	{
		// With no helper, no collider may be recorded either.
		if (_nativeStepHelper is null) return _nativeStepCollider is null;
		if (!SwimAlive(_nativeStepHelper) || !SwimAlive(_nativeStepCollider) ||
			!SwimAlive(_nativeStepTransform) || _nativeStepHelper.GetInstanceID() != _nativeStepId ||
			_nativeStepHelper.enabled || _nativeStepCollider.GetInstanceID() != _nativeStepColliderId ||
			_nativeStepHelper._targetCollider?.Pointer != _nativeStepCollider.Pointer ||
			_nativeStepHelper.transform.Pointer != _nativeStepTransform.Pointer ||
			_nativeStepCollider.transform.Pointer != _nativeStepTransform.Pointer ||
			_nativeStepTransform.parent?.Pointer != _transform.Pointer ||
			!_nativeStepHelper.gameObject.activeInHierarchy ||
			!UnitScale(_nativeStepTransform.localScale) ||
			_nativeStepCollider.attachedRigidbody?.Pointer != _swimBody.Pointer ||
			_nativeStepCollider.enabled != _nativeStepEnabled || _nativeStepCollider.isTrigger ||
			_nativeStepCollider.direction != _nativeStepDirection ||
			_nativeStepCollider.gameObject.layer != _nativeStepLayer ||
			_nativeStepCollider.radius != _nativeStepRadius ||
			_nativeStepCollider.height != _nativeStepHeight ||
			!_nativeStepCollider.center.Equals(_nativeStepCenter) ||
			_nativeStepCollider.contactOffset != _nativeStepContactOffset ||
			_nativeStepCollider.sharedMaterial != _nativeStepMaterial ||
			!_nativeStepHelper._movementOffset.Equals(_nativeStepOffset) ||
			!_nativeStepHelper._rotationOffset.Equals(_nativeStepRotationOffset) ||
			_nativeStepHelper._maxMagnitude != _nativeStepMagnitude ||
			!_nativeStepHelper._inputMovement.Equals(_nativeStepInput) ||
			!_nativeStepTransform.localPosition.Equals(_nativeStepPosition) ||
			Quaternion.Angle(_nativeStepTransform.localRotation, _nativeStepRotation) >= 0.01f)
			return false;
		return true;
	}

	/// <summary>
	/// Pushes movement into the helper and sets its collider enabled only when allowed and the main
	/// capsule is enabled, then refreshes the recorded values the helper may change.
	/// </summary>
	private void UpdateNativeStepHelper(Vector2 input, bool forceDisabled = false)
	{
		if (_nativeStepHelper is null) return;
		// When forced off, the allow callback is not called.
		var active = !forceDisabled && _stepHelperAllowed();
		if (!Current() || !NativeStepHelperCurrent())
			throw new InvalidOperationException("Native step-helper ownership changed.");
		// This also runs from PAC's FreshMovePosition reset after capsule recovery.
		_nativeStepHelper.UpdateInputMovement(input);
		_nativeStepInput = input;
		_nativeStepMagnitude = _nativeStepHelper._maxMagnitude;
		_nativeStepPosition = _nativeStepTransform.localPosition;
		_nativeStepRotation = _nativeStepTransform.localRotation;
		_nativeStepEnabled = active && _swimCapsule.enabled;
		_nativeStepHelper.SetColliderEnabled(_nativeStepEnabled);
		// Checks that the helper left a finite local position and a magnitude between 0.0001 and
		// 100.
		if (!Finite(_nativeStepPosition) || !Range(_nativeStepMagnitude, 0.0001f, 100f) ||
			!Current() || !NativeStepHelperCurrent())
			throw new InvalidOperationException("Native step-helper input application lost its actor.");
	}

	private void DisposeNativeStepHelper()
	{
		// The collider is disabled first; a failure here only records a reason if none exists.
		try { if (SwimAlive(_nativeStepCollider)) _nativeStepCollider.enabled = false; }
		catch (Exception error) { StopReason ??= "Step-helper hold unconfirmed (" +
			error.GetType().Name + ")."; }
		_nativeStepHelper = null;
		_nativeStepCollider = null;
		_nativeStepTransform = null;
		_stepHelperAllowed = null;
		_nativeStepMaterial = null;
		_nativeStepEnabled = false;
	}

	/// <summary>
	/// Radius 0.05 to 2, heights from twice the radius to 5 with crouch ≤ standing, and both
	/// centres within 10 units.
	/// </summary>
	private static bool ValidNativeCapsule(PlayerNativeCapsuleProfile p) =>
		Range(p.Radius, 0.05f, 2f) && Range(p.StandingHeight, p.Radius * 2f, 5f) &&
		Range(p.CrouchingHeight, p.Radius * 2f, p.StandingHeight) && Finite(p.StandingCenter) &&
		Finite(p.CrouchingCenter) && p.StandingCenter.sqrMagnitude <= 100f &&
		p.CrouchingCenter.sqrMagnitude <= 100f;

	/// <summary>
	/// SlideEndAngle must exceed SlideStartAngle, so the slope fraction in StepNativeGround never
	/// divides by zero.
	/// </summary>
	private static bool ValidNativeGround(PlayerNativeGroundDynamics d) =>
		Range(d.CurrentSpeed, 0f, 100f) && Range(d.WalkSpeed, 0f, 100f) &&
		Range(d.RunSpeed, 0f, 100f) && Range(d.CrouchSpeed, 0f, 100f) &&
		Range(d.BackwardSpeedMultiplier, 0f, 10f) && Range(d.MaximumVelocityChange, 0f, 1000f) &&
		Range(d.InputClamp, 0f, 100f) && Range(d.MaximumVelocity, .01f, 1000f) &&
		Range(d.Gravity, 0f, 1000f) && Range(d.JumpHeight, 0f, 100f) &&
		Range(d.JumpMultiplier, 0f, 100f) && Range(d.GroundStickiness, 0f, 1000f) &&
		Range(d.SlideStartAngle, 0f, 180f) && Range(d.SlideEndAngle, 0f, 180f) &&
		d.SlideEndAngle > d.SlideStartAngle && Range(d.OverallSpeed, 0f, 1000f) &&
		Range(d.WalkToRunThreshold, 0f, 1000f);

	public bool StaminaAuthorityEnabled => !_disposed && _staminaVitals != null;

	/// <summary>
	/// Bind only the exact carrier's actor-local PAC state. A profile is rejected if
	/// its received ranges are outside those values or required callback is missing.
	/// </summary>
	public bool TryEnableStaminaAuthority(PlayerStats serverStats,
		PlayerStaminaProfile profile, System.Func<PlayerStaminaConditions> readServerConditions,
		out string detail)
	{
		// Default reason for refusal; a failed observation start supplies its own detail.
		detail = "Exact paused carrier PlayerStats/Vitals and authoritative stamina conditions are required.";
		// The profile is range-checked up front; ExhaustionWaitRemaining is capped at 0.9, the
		// length of a new exhaustion window.
		if (_disposed || System.Environment.CurrentManagedThreadId != _thread ||
			_insideMovementStep || Time.inFixedTimeStep ||
			_staminaVitals != null || readServerConditions == null ||
			!Dortelio.Loader.GameBuild.IsRecognized ||
			!Range(profile.RunCostPerSecond, 0f, 10000f) ||
			!Range(profile.TimeToRecover, 0f, 600f) ||
			!Range(profile.RecoveryRemaining, -600f, 600f) ||
			!Range(profile.ExhaustionWaitRemaining, 0f, .9f)) return false;
		try
		{
			// This enrollment accepts only the player's native empty stats carrier and
			// exact Vitals children. The callback then requalifies PAC's remaining
			// actor-local stamina/recovery state without reading its cross-actor fields.
			if (!Current() || !SwimAlive(serverStats) || serverStats.enabled ||
				!serverStats.transform.IsChildOf(_transform)) return false;
			var vitals = serverStats._vitals;
			if (!SwimAlive(vitals) || vitals.enabled || !vitals.transform.IsChildOf(_transform) ||
				vitals._stamina == null || vitals._vitality == null) return false;
			var conditions = readServerConditions();
			if (!Current() || !ValidStaminaConditions(conditions)) return false;

			_staminaStats = serverStats;
			_staminaVitals = vitals;
			_staminaStat = vitals._stamina;
			_staminaVitality = vitals._vitality;
			_staminaStatsId = serverStats.GetInstanceID();
			_staminaVitalsId = vitals.GetInstanceID();
			_staminaProfile = profile;
			_staminaRecovery = profile.RecoveryRemaining;
			// A non-zero remaining wait restarts in the exhausted state; the deadline is set
			// later, when observation starts.
			_staminaForceStop = profile.ExhaustionWaitRemaining > 0f;
			_staminaExhaustedUntil = float.NaN;
			_readStaminaConditions = readServerConditions;
			// Held gameplay must retain the remaining recovery and exhaustion window,
			// but a subscribed callback would spend it during the local startup bridge.
			if (!StaminaCurrent() || _activated && !TryStartStaminaObservation(out detail))
			{ DisposeStamina(); return false; }
			detail = _activated
				? "Actor-local run/jump stamina and recovery bound."
				: "Actor-local stamina bound; recovery and exhaustion timers remain held until activation.";
			return true;
		}
		catch (Exception error)
		{ DisposeStamina();
			detail = "Stamina enrollment failed (" + error.GetType().Name + ").";
			return false; }
	}

	/// <summary>Read the exact PAC stamina meter that owns soft moderation.</summary>
	public bool TryReadStaminaState(out PlayerStaminaState state)
	{
		state = default;
		// A yielded motor reads through the suspended identity check; otherwise Current() is
		// required.
		if (System.Environment.CurrentManagedThreadId != _thread ||
			(_nativeModeSuspended ? !NativeModeIdentityCurrent() : !Current()) || !StaminaCurrent()) return false;
		state = new PlayerStaminaState(_staminaStat._currentValue, _staminaVitality._currentValue,
			_staminaRunning, _staminaForceStop, _staminaRecovery, _staminaStats._staminaActionTime);
		return true;
	}

	/// <summary>
	/// Checks that the stats and vitals are the same instances, still disabled, children of the
	/// carrier, and linked to each other, with stamina and vitality inside their own finite bounds
	/// and cost and rate values within range.
	/// </summary>
	private bool StaminaCurrent()
	{
		return !_disposed && SwimAlive(_staminaStats) && SwimAlive(_staminaVitals) &&
			_staminaStats.GetInstanceID() == _staminaStatsId &&
			_staminaVitals.GetInstanceID() == _staminaVitalsId &&
			!_staminaStats.enabled && !_staminaVitals.enabled &&
			_staminaStats.transform.IsChildOf(_transform) &&
			_staminaVitals.transform.IsChildOf(_transform) &&
			_staminaStats._vitals?.Pointer == _staminaVitals.Pointer &&
			_staminaStat is not null && !_staminaStat.WasCollected &&
			_staminaVitality is not null && !_staminaVitality.WasCollected &&
			_staminaVitals._stamina?.Pointer == _staminaStat.Pointer &&
			_staminaVitals._vitality?.Pointer == _staminaVitality.Pointer &&
			Range(_staminaStat._currentValue, _staminaStat._min, _staminaStat._max) &&
			Range(_staminaVitality._currentValue, _staminaVitality._min, _staminaVitality._max) &&
			float.IsFinite(_staminaStat._min) && float.IsFinite(_staminaStat._max) &&
			float.IsFinite(_staminaVitality._min) && float.IsFinite(_staminaVitality._max) &&
			Range(_staminaStats._jumpStaminaCost, 0f, 10000f) &&
			Range(_staminaStats._staminaRecoverRate, 0f, 10000f) &&
			float.IsFinite(_staminaStats._staminaActionTime);
	}

	private PlayerStaminaConditions ReadStaminaConditions()
	{
		// The callback result is checked after the call, because the callback can change the
		// actor.
		if (!StaminaCurrent()) throw new InvalidOperationException("Carrier stamina ownership changed.");
		var conditions = _readStaminaConditions();
		if (!Current() || !StaminaCurrent() || !ValidStaminaConditions(conditions))
			throw new InvalidOperationException("Authoritative stamina conditions changed or are invalid.");
		return conditions;
	}

	/// <summary>PAC's ordered first-true guard with nonzero pressed-held sprints.</summary>
	private bool ApplyRunningStamina(bool sprint, bool canRun, float overallSpeed, float threshold, float dt)
	{
		// Running needs sprint held, both permissions, stamina above zero and the overall speed at
		// or above the walk-to-run threshold.
		var conditions = ReadStaminaConditions();
		_staminaRunning = sprint && canRun && conditions.CanRun &&
			_staminaStat._currentValue > 0f && overallSpeed >= threshold;
		if (_staminaRunning)
		{
			// The debit is cost × dt; for example, 10 per second with dt 0.02 takes 0.2.
			_staminaVitals.AdjustStamina(-_staminaProfile.RunCostPerSecond * dt);
			if (!StaminaCurrent())
				throw new InvalidOperationException("Run stamina debit lost its actor.");
			// Running out starts a 0.9-second forced stop, once per exhaustion.
			if (_staminaStat._currentValue <= 0f && !_staminaForceStop)
			{
				_staminaForceStop = true;
				_staminaExhaustedUntil = Time.time + 0.9f;
			}
		}
		return _staminaRunning;
	}

	private bool ApplyRunningStamina(bool sprint, float dt)
	{
		// Controller path: the permission, speed and threshold all come from the conditions
		// callback.
		var conditions = ReadStaminaConditions();
		return ApplyRunningStamina(sprint, conditions.CanRun, conditions.OverallSpeed,
			conditions.WalkToRunThreshold, dt);
	}

	/// <summary>Charge PAC's separate one-time jump variable without its optional screen wetness.</summary>
	private void ChargeOrdinaryJump()
	{
		// No charge when stamina is not bound.
		if (_staminaVitals == null) return;
		if (!StaminaCurrent()) throw new InvalidOperationException("Jump stamina lost its actor.");
		_staminaStats.OnJump();
		if (!StaminaCurrent()) throw new InvalidOperationException("Jump stamina debit lost its actor.");
	}

	/// <summary>
	/// Coroutine that calls RecoverStamina once per frame while the motor is activated, not yielded
	/// and in gameplay; it ends when stamina is unbound or the motor is disposed.
	/// </summary>
	private IEnumerator ObserveStamina()
	{
		while (!_disposed && _staminaVitals is not null)
		{
			// PAC starts recovery after a frame boundary.
			yield return null;
			if (_disposed || _staminaVitals is null) yield break;
			// While yielded to a native mode or outside gameplay, recovery remains closed.
			if (_activated && !_nativeModeSuspended && _bridge.IsGameplayActive)
			{
				_insideStaminaCoroutine = true;
				try { RecoverStamina(); }
				catch (Exception error) { Stop("Stamina recovery failed (" +
					error.GetType().Name + ")."); }
				finally { _insideStaminaCoroutine = false; }
			}
		}
	}

	/// <summary>
	/// Start PAC's actor-local recovery and exhaustion callback only after the
	/// player has actually entered the running gameplay bridge.
	/// </summary>
	private bool TryStartStaminaObservation(out string detail)
	{
		detail = "Stamina observation requires an active gameplay bridge and an exact bound actor.";
		// Refused if a coroutine already exists, so there is never a second one.
		if (!_bridge.IsGameplayActive || !StaminaCurrent() || _staminaCoroutine != null)
			return false;
		// The exhaustion deadline is re-armed from the profile's remaining wait.
		_staminaExhaustedUntil = _staminaForceStop ? Time.time + _staminaProfile.ExhaustionWaitRemaining : float.NaN;
		// Wait a real scheduler boundary before the first restoration, just as PAC's
		// actor-local DelayedAction does after it enters gameplay.
		if (!Dortelio.Loader.Coroutines.TryStartObserved(ObserveStamina(),
			StaminaCoroutineCompleted, out var coroutine, out detail)) return false;
		_staminaCoroutine = coroutine;
		return true;
	}

	private void RecoverStamina()
	{
		// At most one recovery per frame; resume marks its own frame so recovery starts on the
		// next one.
		if (_staminaFrame == Time.frameCount) return;
		// Conditions are intentionally sampled before the exit deadline but do not
		// advance any timer. PAC's recovery checks HasFinishedLoading every callback.
		var conditions = ReadStaminaConditions();
		var dt = Time.deltaTime;
		var now = Time.time;
		// Frame dt must be within [0, 1] seconds.
		if (!Range(dt, 0f, 1f) || !float.IsFinite(now)) throw new InvalidOperationException("Invalid stamina recovery time.");
		_staminaFrame = Time.frameCount;
		// When exhaustion ends, a recovery delay of TimeToRecover starts.
		if (_staminaForceStop && now >= _staminaExhaustedUntil)
		{
			_staminaForceStop = false;
			_staminaExhaustedUntil = float.NaN;
			_staminaRecovery = _staminaProfile.TimeToRecover;
		}
		// Stamina never recovers above the current vitality.
		if (_staminaStat._currentValue >= _staminaVitality._currentValue) return;
		// PAC's own run callback consumes frame deltas only after the server sets the
		// running flag. The remote ACK has arrived by Update; predicting its first run
		// owner here would consume PAC's normally nonexistent first recovery frame.
		if (_staminaRunning || _staminaRecovery > 0f || now - _staminaStats._staminaActionTime < 0.5f)
		{ if (_staminaRecovery > 0f) _staminaRecovery -= dt; return; }
		// Recovery is rate × dt × the conditions' multiplier.
		_staminaVitals.AdjustStamina(_staminaStats._staminaRecoverRate * dt * conditions.RecoveryMultiplier);
		if (!StaminaCurrent()) throw new InvalidOperationException("Stamina recovery lost its actor.");
	}

	private void StaminaCoroutineCompleted(bool completed, Exception error)
	{
		// When the coroutine ends while stamina is still bound, the motor stops.
		_staminaCoroutine = null;
		// Maintain the same no-actor-running recovery boundary during dispose.
		if (!_disposed && _staminaVitals is not null)
			Stop("Stamina recovery observation ended" + (error == null ? "." : " (" + error.GetType().Name + ")."));
	}

	private void DisposeStamina()
	{
		_staminaStats = null;
		_staminaVitals = null;
		_staminaStat = null;
		_staminaVitality = null;
		_readStaminaConditions = null;
		_staminaRunning = false;
		var coroutine = _staminaCoroutine;
		_staminaCoroutine = null;
		// From inside its own coroutine the coroutine is not stopped; its loop ends instead
		// because vitals is now null.
		if (coroutine != null && !_insideStaminaCoroutine)
		{
			try { Dortelio.Loader.Coroutines.StopOwned(coroutine); }
			catch (Exception error) { StopReason ??= "Stamina observation cleanup unconfirmed (" +
				error.GetType().Name + ")."; }
		}
	}

	private static bool ValidStaminaConditions(PlayerStaminaConditions c) =>
		Range(c.OverallSpeed, 0f, 1000f) && Range(c.WalkToRunThreshold, 0f, 1000f) &&
		Range(c.RecoveryMultiplier, 0f, 1000f);

	/// <summary>True when the server has connected the standalone Ground/Swim router.</summary>
	public bool SwimmingEnabled => !_disposed && _movementModes != null;

	/// <summary>
	/// True while the shared rigidbody, rather than the controller, owns movement.
	/// </summary>
	private bool DynamicBodyActive => _activated && !_nativeModeSuspended &&
		(_swimActive || _nativeGroundEnabled);

	/// <summary>
	/// Sled takes precedence over swim, and swim over ground.
	/// </summary>
	public PlayerMovementMode MovementMode =>
		_sledAuthority != null ? PlayerMovementMode.Sled :
		_swimActive ? PlayerMovementMode.Swim : PlayerMovementMode.Ground;

	/// <summary>
	/// Connect water movement to an already live, dry, held-ground motor. Call again
	/// after a future exact native carrier remap while grounded; stop and rebind otherwise.
	/// The native component owns wet gravity/drag/buoyancy, viewpoint pitch, speed and
	/// jump-over-water. This adapter disables the ground provider only after the
	/// exact rigidbody and capsule have been created and revalidated.
	/// </summary>
	public bool TryEnableSwimming(PlayerMovementModeSettings settings,
		PlayerSwimBodyProfile bodyProfile, System.Func<PlayerSwimDynamics> readServerDynamics,
		out string detail)
	{
		// Default reason for refusal; exceptions give their own detail.
		detail = "A live dry motor, native server profile and an idle non-physics boundary are required.";
		// Swimming is added to a live controller motor with no modes yet and no pending state.
		if (System.Environment.CurrentManagedThreadId != _thread || _disposed || _insideMovementStep ||
			Time.inFixedTimeStep || _movementModes != null || _pendingState.Sequence != 0u ||
			readServerDynamics == null || !ValidSwimProfile(bodyProfile) ||
			!Dortelio.Loader.GameBuild.IsRecognized) return false;

		PlayerMovementModes modes = null;
		var bodyRetired = false;
		try
		{
			if (!Current() || !_groundModeAllowed()) return false;
			// Requires automatic simulation and no rigidbody or contact-flag component yet; this
			// path creates its own.
			if (!Current() || !Physics.autoSimulation ||
				_entity.GetComponentsInChildren<Rigidbody>(true).Length != 0 ||
				_entity.GetComponentsInChildren<RigidBodyCollisionFlags>(true).Length != 0 ||
				!SwimNativeProxiesQuiescent()) return false;
			var currentDynamics = readServerDynamics();
			if (!Current() || !PlayerMovementModes.ValidDynamics(currentDynamics) ||
				currentDynamics.SwimmingJumpTimerRunning || currentDynamics.WaterJump.HasValue &&
				(currentDynamics.WaterJump.Value.IsJumping || currentDynamics.WaterJump.Value.BlockWaterJump))
				return false;
			// A failed modes creation changes nothing on the motor.
			if (!PlayerMovementModes.TryCreate(_bridge, settings, out modes, out detail)) return false;
			if (!Current())
			{ modes.Dispose(); return false; }

			_swimProfile = bodyProfile;
			_readSwimDynamics = readServerDynamics;
			_swimCurrentSpeed = currentDynamics.CurrentSpeed;
			_swimWaterJumpsEnabled = currentDynamics.WaterJump.HasValue;
			// Set before the body is created, so a failure stops the motor and its components are
			// destroyed.
			bodyRetired = true;
			CreateMovementBody();
			// Bound with no step collider; this path never has a helper.
			if (!modes.TryBindSwimBody(_swimBody, out detail, null)) throw new InvalidOperationException(detail);
			_movementModes = modes;
			// Starts the post-physics observer; failure throws and stops the motor.
			if (!Current() || !Dortelio.Loader.Coroutines.TryStartObserved(ObserveSwimPhysics(),
				SwimCoroutineCompleted, out _swimCoroutine, out detail))
				throw new InvalidOperationException(detail);
			if (!Current()) throw new InvalidOperationException("Carrier changed during swim enrollment.");
			detail = "Ground/Swim router enabled with exclusive motors and post-physics swim ACKs" +
				(_swimWaterJumpsEnabled ? "; native surface water jumps enabled." :
					"; no water-jump profile supplied.");
			return true;
		}
		catch (Exception error)
		{
			modes?.Dispose();
			detail = "Swim enrollment failed (" + error.GetType().Name + ").";
			if (bodyRetired) Stop(detail);
			return false;
		}
	}

	/// <summary>
	/// Creates a held rigidbody, a disabled capsule and disabled contact flags on the carrier, with
	/// rotation frozen, no interpolation and a sleep threshold of 0. Dynamic steps then control it
	/// without Unity moving it on its own.
	/// </summary>
	private void CreateMovementBody()
	{
		_swimBody = _entity.gameObject.AddComponent<Rigidbody>();
		_swimBody.isKinematic = true;
		_swimBody.detectCollisions = false;
		_swimBody.mass = _swimProfile.Mass;
		_swimBody.drag = _swimProfile.Drag;
		_swimBody.angularDrag = _swimProfile.AngularDrag;
		_swimBody.useGravity = _swimProfile.UseGravity;
		_swimBody.constraints = RigidbodyConstraints.FreezeRotationX |
			RigidbodyConstraints.FreezeRotationZ | RigidbodyConstraints.FreezeRotationY;
		_swimBody.interpolation = RigidbodyInterpolation.None;
		_swimBody.collisionDetectionMode = CollisionDetectionMode.Discrete;
		_swimBody.solverIterations = _swimProfile.SolverIterations;
		_swimBody.solverVelocityIterations = _swimProfile.SolverVelocityIterations;
		_swimBody.maxDepenetrationVelocity = _swimProfile.MaximumDepenetrationVelocity;
		_swimBody.maxLinearVelocity = _swimProfile.MaximumLinearVelocity;
		_swimBody.sleepThreshold = 0f;

		_swimCapsule = _entity.gameObject.AddComponent<CapsuleCollider>();
		_swimCapsule.enabled = false;
		CopySwimCapsule();
		_swimCapsule.contactOffset = _swimProfile.ContactOffset;
		_swimCapsule.sharedMaterial = _swimProfile.Material;

		// Created disabled and stepped manually. It owns only Sons' contact/grounded observation.
		_swimContacts = _entity.gameObject.AddComponent<RigidBodyCollisionFlags>();
		_swimContacts.enabled = false;
		_swimContacts._targetCollider = _swimCapsule;
		_swimContacts._capsuleCollider = _swimCapsule;
		_swimContacts._transform = _transform;
		_swimContacts._collType = RigidBodyCollisionFlags.ColliderType.TriAndHeight;
		_swimContacts._heightOffset = _swimProfile.ContactHeightOffset;
		_swimContacts._groundAngleMaxConstruction = _swimProfile.GroundAngleMaximumConstruction;
		_swimContacts._smoothedLayerMask = _swimProfile.SmoothedLayerMask;
		CreateSwimReceiver();
	}

	private void CreateSwimReceiver()
	{
		// PlayerSwimCollisionReceiver is the smallest native UnityEngine.Component
		// wrapper Il2CppInterop accepts. RigidBodyCollisionFlags inherits
		// VanillaMonoBehaviour here and therefore cannot be injected again.
		if (!_swimContactTypeRegistered)
		{
			ClassInjector.RegisterTypeInIl2Cpp<PlayerSwimCollisionReceiver>();
			_swimContactTypeRegistered = true;
		}
		_swimReceiver = _entity.gameObject.AddComponent<PlayerSwimCollisionReceiver>();
		// The receiver sends collisions to ReceiveSwimCollision on this motor.
		_swimReceiver.Owner = this;
	}

	/// <summary>
	/// Returns true when the step is consumed (swimming, pending, or stopped). Returning false lets
	/// Step continue with ground movement.
	/// </summary>
	private bool RouteSwimming(bool hasInput, PlayerMotionInput input, float dt)
	{
		if (_movementModes == null) return false;
		// A water-jump cooldown that has ended clears before this step's decision.
		AdvanceWaterJumpCooldown();
		// Ordinary walking has not yet consumed the physics capsule's grounded fact.
		// A dynamic predictor may hand that same answer between suspend/resume cycles.
		var previousGrounded = DynamicBodyActive ? _swimGrounded : _controller.isGrounded;
		var ordered = _movementModes.ResolveOrderedSwimming(previousGrounded, _swimJumping,
			out var preview, out var reason);
		if (ordered == BoltMigrationAdmission.Rejected) { Stop(reason); return true; }
		// Pending consumes the step without motion or publication.
		if (ordered == BoltMigrationAdmission.Pending) return true;
		// Ground selected: it leaves a swim body (or only clears the flag on native ground) and
		// hands the step back.
		if (preview.Mode == PlayerMovementMode.Ground)
		{
			// Preserve freshly observed physics contacts while Walking resumes.
			if (!_movementModes.RefreshSwimBodyTopology(out reason) ||
				!SwimNativeProxiesQuiescent()) { Stop(reason); return true; }
			if (_swimActive)
			{
				if (_nativeGroundEnabled) _swimActive = false;
				else LeaveSwimBody();
			}
			if (!preview.IsUnderwater) _swimJumpStarted = float.NaN;
			// Returns false so Step runs the ground motor this same tick, unless the motor
			// stopped.
			return _disposed;
		}
		if (preview.Mode != PlayerMovementMode.Swim) { Stop("The selected movement mode has no qualified server motor."); return true; }
		var newInput = hasInput && input.Sequence > _lastInput && NewJumpIntent(input);
		// A new surface jump without water-jump support stops the motor.
		if (newInput && !preview.IsUnderwater && !_swimWaterJumpsEnabled)
		{ Stop("Surface water-jump contact, edge multiplier and cooldown authority are not bound."); return true; }

		// Revalidate the exact reservoir immediately before admitting this step's first read.
		var dynamics = _readSwimDynamics();
		if (!Current() || !PlayerMovementModes.ValidDynamics(dynamics) ||
			dynamics.WaterJump.HasValue != _swimWaterJumpsEnabled ||
			!_swimWaterJumpsEnabled && dynamics.SwimmingJumpTimerRunning ||
			!SwimNativeProxiesQuiescent()) { Stop("The server swim profile or unsupported water-jump history changed."); return true; }
		// The server's speed is replaced with the motor's own carried speed.
		dynamics = dynamics with { CurrentSpeed = _swimCurrentSpeed };
		// Contact flags come from the rigidbody when it is active, otherwise from the controller.
		var collisionFlags = DynamicBodyActive ? _swimContacts._collFlags : _controller.collisionFlags;
		// Any swimming edge resolved earlier is committed before the body switch.
		if (!_movementModes.CommitResolvedSwimmingEntry(out reason)) { Stop(reason); return true; }
		if (!_swimActive)
		{
			if (_nativeGroundEnabled) _swimActive = true;
			else EnterSwimBody(previousGrounded);
		}
		if (_disposed) return true;
		// The step helper follows the swim input.
		UpdateNativeStepHelper(hasInput ? input.Movement : Vector2.zero);
		_swimStepPosition = _swimBody.position;
		if (hasInput) _swimBody.rotation = Quaternion.Euler(0f, input.ViewYaw, 0f);
		_transform.rotation = _swimBody.rotation;
		if (_swimWaterJumpsEnabled)
		{
			// A surface jump is applied before the timer is recalculated, so the step sees the
			// updated jump state.
			if (newInput && !preview.IsUnderwater && !TryApplySurfaceWaterJump(dynamics.WaterJump!.Value,
				collisionFlags, out reason)) { Stop(reason); return true; }
			// The server property is running from before this step. PAC then gates jump
			// and rewrites that property before executing its movement update.
			dynamics = dynamics with { SwimmingJumpTimerRunning = WaterJumpTimerRunning(dynamics.WaterJump!.Value) };
		}
		// The jump goes to the modes only when water jumps are not bound.
		var modeInput = new PlayerMovementModeInput(hasInput ? input.Movement : Vector2.zero,
			hasInput ? input.ViewPitch : 0f, newInput && !_swimWaterJumpsEnabled,
			hasInput && (input.MoveButtons & PlayerMoveButtons.Sprint) != 0);
		if (_staminaVitals != null)
		{
			var c = ReadStaminaConditions();
			dynamics = dynamics with { RunningAllowed = ApplyRunningStamina(modeInput.Sprint,
				dynamics.RunningAllowed, c.OverallSpeed, c.WalkToRunThreshold, dt) };
		}
		// A failed swim step stops the motor.
		if (!_movementModes.TryStepSwim(_swimBody, modeInput, dynamics,
			out preview, out reason)) { Stop(reason); return true; }
		// Air control resets after swimming.
		if (_nativeGroundEnabled) _nativeAirControl = 1f;
		_swimCurrentSpeed = preview.CurrentSpeed;
		// The modes' state snapshot, with the server jump latch added.
		_swimStepState = preview with { ServerJumping = _swimJumping };
		_swimStepInput = hasInput && input.Sequence > _lastInput ? input : default;
		_swimStepDelta = dt;
		_swimAwaitingPhysics = true;
		return true;
	}

	private void CopySwimCapsule()
	{
		// Vertical axis, solid. Native motors copy the profile; controller motors copy the
		// controller's geometry.
		_swimCapsule.direction = 1;
		_swimCapsule.isTrigger = false;
		if (_nativeGroundEnabled) { CopyNativeCapsule(); return; }
		_swimCapsule.radius = _controller.radius;
		_swimCapsule.height = _controller.height;
		_swimCapsule.center = _controller.center;
	}

	/// <summary>
	/// Moves a controller motor onto the rigidbody. The controller is disabled first and the body
	/// is then posed, made dynamic, given the carried velocity and woken.
	/// </summary>
	private void EnterSwimBody(bool grounded)
	{
		if (!Current() || !Finite(_velocity)) throw new InvalidOperationException("Invalid ground/swim handoff.");
		// Keep the rigidbody kinematic until exclusive controller/capsule ownership
		// is restored.
		CopySwimCapsule();
		var position = _transform.position;
		var rotation = _transform.rotation;
		_controller.enabled = false;
		_controller.detectCollisions = false;
		ResetSwimContacts();
		_swimBody.position = position;
		_swimBody.rotation = rotation;
		_swimBody.useGravity = _swimProfile.UseGravity;
		_swimBody.isKinematic = false;
		_swimBody.collisionDetectionMode = _swimProfile.CollisionDetection;
		_swimBody.velocity = _velocity;
		_swimBody.detectCollisions = true;
		_swimCapsule.enabled = true;
		_swimActive = true;
		_swimGrounded = grounded;
		_swimBody.WakeUp();
		if (!Current()) throw new InvalidOperationException("Exclusive swim body could not be established.");
	}

	private void LeaveSwimBody()
	{
		// Leaving is refused while a step awaits physics or if the controller capsule is blocked
		// at the body's pose.
		if (_swimAwaitingPhysics || !Current()) throw new InvalidOperationException("Invalid swim/ground handoff.");
		var velocity = _swimBody.velocity;
		var position = _swimBody.position;
		var rotation = _swimBody.rotation;
		if (!Finite(velocity) || !Finite(position) || !CapsuleClear(_controller.height))
			throw new InvalidOperationException("The swim/ground capsule boundary is obstructed or invalid.");
		_swimCapsule.enabled = false;
		_swimBody.detectCollisions = false;
		_swimBody.collisionDetectionMode = CollisionDetectionMode.Discrete;
		_swimBody.isKinematic = true;
		// The transform takes the body's pose and the body is held again; the carried grounded
		// fact goes to the controller's first step.
		_transform.SetPositionAndRotation(position, rotation);
		_velocity = velocity;
		_groundAfterSwim = true;
		_groundAfterSwimGrounded = _swimGrounded;
		ResetSwimContacts();
		_swimActive = false;
		_controller.detectCollisions = true;
		_controller.enabled = true;
		if (!Current()) throw new InvalidOperationException("Exclusive ground controller could not be restored.");
	}

	/// <summary>Receive only Unity's already-completed physics timestep for ACK publication.</summary>
	private System.Collections.IEnumerator ObserveSwimPhysics()
	{
		var wait = new WaitForFixedUpdate();
		while (!_disposed)
		{
			yield return wait;
			if (_disposed) yield break;
			_insideSwimCoroutine = true;
			try { CompleteSwimPhysics(); }
			finally { _insideSwimCoroutine = false; }
		}
	}

	/// <summary>
	/// Runs after physics. It checks that the fixed time and dt still match the routed step, steps
	/// contact flags by hand, updates grounded and velocity, and commits and publishes the awaited
	/// input.
	/// </summary>
	private void CompleteSwimPhysics()
	{
		if (!_swimAwaitingPhysics) return;
		try
		{
			// Any drift in timing, ownership or topology since Step stops the motor.
			if (!Current() || !DynamicBodyActive ||
				_insideMovementStep || !SupportedModeAllowed() || !Current() ||
				Time.fixedTimeAsDouble != _lastFixedTime ||
				Time.fixedDeltaTime != _swimStepDelta ||
				!_movementModes.RefreshSwimBodyTopology(out var topologyReason) ||
				!SwimNativeProxiesQuiescent())
			{ Stop("The swim post-physics boundary or supported-modes policy changed."); return; }
			_swimAwaitingPhysics = false;
			// A manual contact update gives the grounded fact for this step.
			_swimContacts.FixedUpdate();
			_swimGrounded = _swimContacts.AnyPointBelow;
			// Native ground input may be read from the next step on.
			if (_nativeGroundEnabled) _nativeContactsReady = true;
			// Grounded after the jump start time clears the jump latch.
			if (_swimGrounded && Time.time > _swimJumpStarted) _swimJumping = false;
			var position = _swimBody.position;
			// Contact, remapping and held-sample callbacks can complete Unity's next
			// fixed tick while the actor is skipped or held. Replacing the stored delta
			// with that later time would publish an inflated/stale velocity for the
			// current authenticated sample. Re-anchor only after setup/remap commits.
			var velocity = (position - _swimStepPosition) / _swimStepDelta;
			_velocity = _swimBody.velocity;
			if (!Finite(position) || !Finite(_velocity) || !Finite(velocity))
			{ Stop("The resolved swim pose or velocity is invalid."); return; }
			if (_swimStepState.Mode == PlayerMovementMode.Ground)
			{
				// Locomotion animation is published only for native ground steps.
				_animation?.Publish(_bodyStepMove, velocity, _swimStepDelta);
				if (!Current()) { Stop("Carrier changed during native ground publication."); return; }
			}
			var input = _swimStepInput;
			_swimStepInput = default;
			// Sequence 0 means no new input was carried, so nothing is committed.
			if (input.Sequence != 0u)
			{
				_stateSequence = Math.Max(_stateSequence, _bridge.LastSentStateSequence);
				if (_stateSequence == uint.MaxValue ||
					!_bridge.TryCommitSimulatedInput(input.Sequence))
				{ Stop("The post-physics swim input could not be committed."); return; }
				_lastInput = input.Sequence;
				_lastJumpSequence = input.JumpSequence;
				_lastButtons = input.MoveButtons;
				var rotation = CanonicalRotation(_swimBody.rotation);
				// Flags combine mode, underwater, grounded and crouched.
				var flags = (_swimStepState.Mode == PlayerMovementMode.Swim ? PlayerMotionFlags.Swimming : PlayerMotionFlags.None)
					| (_swimStepState.IsUnderwater ? PlayerMotionFlags.Underwater : PlayerMotionFlags.None)
					| (_swimGrounded ? PlayerMotionFlags.Grounded : PlayerMotionFlags.None)
					| (_crouched ? PlayerMotionFlags.Crouched : PlayerMotionFlags.None);
				_pendingState = new PlayerMotionState(_bridge.Plan.Id, _bridge.Plan.Generation,
					_bridge.NetworkId, ++_stateSequence, input.Sequence, position, rotation,
					velocity, flags) { MovementTransitionSequence = input.MovementTransitionSequence };
			}
			FlushMovementState();
		}
		catch (Exception error)
		{ Stop("Swim post-physics publication failed (" + error.GetType().Name + ")."); }
	}

	private bool FlushMovementState()
	{
		// No publishing while disposed, before activation, outside gameplay or while yielded.
		if (_disposed || !_activated || !_bridge.IsGameplayActive || _nativeModeSuspended)
			return false;
		if (_pendingState.Sequence == 0u) return true;
		// Queued clears the pending state; WindowFull keeps it for retry; any other result stops
		// the motor.
		var result = _bridge.SendState(_pendingState);
		if (result == DatagramSendResult.Queued)
			_pendingState = default;
		else if (result != DatagramSendResult.WindowFull)
		{ Stop("Authoritative movement publication failed (" + result + ")."); return false; }
		return true;
	}

	/// <summary>
	/// Checks that modes, body, capsule, contacts and receiver are alive, owned and on the entity,
	/// and that their held or dynamic state matches DynamicBodyActive. Every body and contact
	/// setting must still equal the swim profile.
	/// </summary>
	private bool SwimComponentsCurrent()
	{
		if (!_movementModes.IsDisposed && Physics.autoSimulation && SwimAlive(_swimBody) &&
			SwimAlive(_swimCapsule) &&
			SwimAlive(_swimContacts) && SwimAlive(_swimReceiver) &&
			ReferenceEquals(_swimReceiver.Owner, this) && _swimReceiver.enabled &&
			!_swimContacts.enabled && _swimBody.gameObject.Pointer == _entity.gameObject.Pointer &&
			(_nativeCarrier != null || _swimCapsule.gameObject.Pointer == _entity.gameObject.Pointer) &&
			_swimContacts.gameObject.Pointer == _entity.gameObject.Pointer &&
			_swimReceiver.gameObject.Pointer == _entity.gameObject.Pointer &&
			_swimBody.isKinematic == !DynamicBodyActive &&
			_swimBody.detectCollisions == DynamicBodyActive &&
			_swimCapsule.enabled == DynamicBodyActive &&
			!_swimCapsule.isTrigger && _swimCapsule.direction == 1 &&
			(_nativeCarrier != null ||
				_swimBody.constraints == (RigidbodyConstraints.FreezeRotationX |
					RigidbodyConstraints.FreezeRotationZ | RigidbodyConstraints.FreezeRotationY) &&
				_swimBody.interpolation == RigidbodyInterpolation.None &&
				_swimBody.sleepThreshold == 0f) &&
			BorrowedCarrierCurrent(DynamicBodyActive) && NativeStepHelperCurrent() &&
			_swimBody.mass == _swimProfile.Mass && _swimBody.drag == _swimProfile.Drag &&
			_swimBody.angularDrag == _swimProfile.AngularDrag &&
			_swimBody.solverIterations == _swimProfile.SolverIterations &&
			_swimBody.solverVelocityIterations == _swimProfile.SolverVelocityIterations &&
			_swimBody.maxDepenetrationVelocity == _swimProfile.MaximumDepenetrationVelocity &&
			_swimBody.maxLinearVelocity == _swimProfile.MaximumLinearVelocity &&
			_swimBody.collisionDetectionMode == (DynamicBodyActive ?
				_swimProfile.CollisionDetection : CollisionDetectionMode.Discrete) &&
			_swimCapsule.contactOffset == _swimProfile.ContactOffset &&
			_swimCapsule.sharedMaterial == _swimProfile.Material &&
			_swimContacts._targetCollider?.Pointer == _swimCapsule.Pointer &&
			_swimContacts._capsuleCollider?.Pointer == _swimCapsule.Pointer &&
			_swimContacts._transform?.Pointer == _transform.Pointer &&
			_swimContacts._collType == RigidBodyCollisionFlags.ColliderType.TriAndHeight &&
			_swimContacts._heightOffset == _swimProfile.ContactHeightOffset &&
			_swimContacts._groundAngleMaxConstruction == _swimProfile.GroundAngleMaximumConstruction &&
			_swimContacts._smoothedLayerMask.value == _swimProfile.SmoothedLayerMask)
		{
			// Controller geometry must still match the settings for the crouch state.
			if (_controller != null)
			{
				var height = _crouched ? _settings.CrouchingHeight : _settings.StandingHeight;
				if (!_nativeGroundEnabled && (_controller.radius != _settings.Radius ||
					_controller.height != height ||
					!_controller.center.Equals(new Vector3(0f, _settings.FootOffset + height * 0.5f, 0f))))
					return false;
			}
			// The replacement can still be present for its activation boundary while
			// its root/nested capsule and adopted body are already held as its temporary
			// exact profile. Use the same carrier contract TryActivate will enforce.
			if (_nativeGroundEnabled)
			{
				// Native ground checks the capsule against the native profile.
				if (!NativeCapsuleCurrent()) return false;
			}
			else if (_swimActive && (_swimCapsule.radius != _controller.radius ||
				_swimCapsule.height != _controller.height || !_swimCapsule.center.Equals(_controller.center)))
				return false;
			// The modes must still be bound to this body and the collider that currently owns
			// movement.
			return _movementModes.BoundSwimBodyCurrent(_swimBody,
				_nativeGroundEnabled || DynamicBodyActive ? _swimCapsule : (Collider)_controller) &&
				(!DynamicBodyActive || _swimCapsule.attachedRigidbody?.Pointer == _swimBody.Pointer);
		}
		return false;
	}

	/// <summary>
	/// Fills three reused lists with the entity's collision proxies. Any proxy found makes the
	/// result false.
	/// </summary>
	private bool SwimNativeProxiesQuiescent()
	{
		_swimEnterProxies ??= new(1);
		_swimStayProxies ??= new(1);
		_swimExitProxies ??= new(1);
		_entity.GetComponentsInChildren(true, _swimEnterProxies);
		_entity.GetComponentsInChildren(true, _swimStayProxies);
		_entity.GetComponentsInChildren(true, _swimExitProxies);
		// Two contact-flag owners or live proxies would make grounded, velocity and
		// ACK authority ambiguous.
		return _swimEnterProxies.Count == 0 && _swimStayProxies.Count == 0 && _swimExitProxies.Count == 0;
	}

	/// <summary>
	/// Clears contact lists, counters and flags so no stale contact carries into the next manual
	/// update.
	/// </summary>
	private void ResetSwimContacts()
	{
		_swimContacts._collCheck.Clear();
		_swimContacts._contacts.Clear();
		_swimContacts._anyPointBelow = false;
		_swimContacts._testBelow = false;
		_swimContacts._collFlags = CollisionFlags.None;
		// Reset the same Sons [Out] transition state FixedUpdate consumes.
		_swimContacts._inContact = false;
		_swimContacts._collisionCount = 0;
		_swimContacts._lowStuckPointCount = 0;
		_swimContacts._stuckPointCount = 0;
		_swimGrounded = false;
	}

	/// <summary>
	/// Collision callbacks from the receiver: kind 0 is enter, 1 is stay, any other value is exit.
	/// </summary>
	internal void ReceiveSwimCollision(Collision collision, int kind)
	{
		if (_disposed || !DynamicBodyActive) return;
		try
		{
			// Accepted only while a step awaits physics, with at most 64 contacts per collision
			// and at most 64 tracked checks.
			if (!Current() || !_swimAwaitingPhysics || collision == null ||
				collision.WasCollected || collision.contactCount > 64 ||
				_swimContacts._collCheck.Count > 64) { Stop("Swim contact ownership, timing or bounded contact capacity changed."); return; }
			if (kind == 0) _swimContacts.OnCollisionEnterProxied(collision);
			else if (kind == 1) _swimContacts.OnCollisionStayProxied(collision);
			else _swimContacts.OnCollisionExitProxied(collision);
		}
		catch (Exception error) { Stop("Native swim contact processing failed (" + error.GetType().Name + ")."); }
	}

	private void SwimCoroutineCompleted(bool completed, Exception error)
	{
		// When the observer ends on a live motor, the motor stops.
		_swimCoroutine = null;
		if (!_disposed) Stop("Swim post-physics observation ended" +
			(error == null ? "." : " (" + error.GetType().Name + ")."));
	}

	/// <summary>
	/// Tears down sled, helper and swim state. It disables components before destroying them, and
	/// destroys only components this motor created (never a borrowed carrier's).
	/// </summary>
	private void DisposeSwimming()
	{
		DisposeSledRouting();
		DisposeNativeStepHelper();
		_swimAwaitingPhysics = false;
		_swimStepInput = default;
		_readSwimDynamics = null;
		_swimWaterJumpsEnabled = false;
		_swimJumping = false;
		_swimJumpStarted = _swimJumpBlockedUntil = float.NaN;
		_movementModes?.Dispose();
		_movementModes = null;
		var coroutine = _swimCoroutine;
		_swimCoroutine = null;
		if (coroutine != null && !_insideSwimCoroutine)
		{
			try { Dortelio.Loader.Coroutines.StopOwned(coroutine); }
			catch (Exception error) { StopReason ??= "Swim observation cleanup unconfirmed (" +
				error.GetType().Name + ")."; }
		}
		// Disable nested/loaded siblings before removing the held root body so a
		// qualified sled state cannot schedule the old body after reinsertion.
		try { if (SwimAlive(_swimReceiver)) { _swimReceiver.Owner = null; _swimReceiver.enabled = false;
			UnityEngine.Object.Destroy(_swimReceiver); } }
		catch (Exception error) { StopReason ??= "Swim receiver cleanup unconfirmed (" +
			error.GetType().Name + ")."; }
		try { if (SwimAlive(_swimCapsule)) { _swimCapsule.enabled = false;
			if (_nativeCarrier == null) UnityEngine.Object.Destroy(_swimCapsule); } }
		catch (Exception error) { StopReason ??= "Swim capsule cleanup unconfirmed (" +
			error.GetType().Name + ")."; }
		try { if (SwimAlive(_swimContacts)) { _swimContacts.enabled = false;
			if (_nativeCarrier == null) UnityEngine.Object.Destroy(_swimContacts); }
		} catch (Exception error) { StopReason ??= "Swim contacts cleanup unconfirmed (" +
			error.GetType().Name + ")."; }
		try { if (SwimAlive(_swimBody)) { _swimBody.detectCollisions = false;
			_swimBody.collisionDetectionMode = CollisionDetectionMode.Discrete;
			if (!_swimBody.isKinematic) { _swimBody.velocity = Vector3.zero;
				_swimBody.angularVelocity = Vector3.zero; }
			_swimBody.isKinematic = true;
			if (_nativeCarrier == null) UnityEngine.Object.Destroy(_swimBody); } }
		catch (Exception error) { StopReason ??= "Swim body cleanup unconfirmed (" +
			error.GetType().Name + ")."; }
		_swimActive = false;
		_nativeGroundEnabled = false;
		_nativeContactsReady = false;
		_readNativeGroundDynamics = null;
		_nativeCarrier = null;
		_nativeCapsuleTransform = null;
		_nativeCapsuleObject = null;
	}

	/// <summary>
	/// Alive means a non-null wrapper that is not collected, has a non-zero pointer and passes
	/// Unity's null check.
	/// </summary>
	private static bool SwimAlive(UnityEngine.Object value) =>
		value is not null && !value.WasCollected && value.Pointer != IntPtr.Zero && value != null;

	/// <summary>
	/// Limits: mass 0.001 to 100000, drag up to 1000, solver iterations 1 to 255, contact offset
	/// 0.0001 to 1, and a material that is either null or alive.
	/// </summary>
	private static bool ValidSwimProfile(PlayerSwimBodyProfile p) =>
		Range(p.Mass, .001f, 100000f) && Range(p.Drag, 0f, 1000f) && Range(p.AngularDrag, 0f, 1000f) &&
		p.CollisionDetection is CollisionDetectionMode.Discrete or CollisionDetectionMode.Continuous or
			CollisionDetectionMode.ContinuousDynamic or CollisionDetectionMode.ContinuousSpeculative &&
		p.SolverIterations is >= 1 and <= 255 && p.SolverVelocityIterations is >= 1 and <= 255 &&
		Range(p.MaximumDepenetrationVelocity, .01f, 1000f) && Range(p.MaximumLinearVelocity, .01f, 1000f) &&
		Range(p.ContactOffset, .0001f, 1f) && Range(p.ContactHeightOffset, -5f, 5f) &&
		Range(p.GroundAngleMaximumConstruction, 0f, 90f) && (p.Material is null || SwimAlive(p.Material));

	/// <summary>True only when Swim's own surface-water jump component is qualified.</summary>
	public bool SurfaceWaterJumpsEnabled => SwimmingEnabled && _swimWaterJumpsEnabled;

	/// <summary>
	/// Clears the cooldown and the jump latch once the current time passes the block time.
	/// </summary>
	private void AdvanceWaterJumpCooldown()
	{
		var now = Time.time;
		if (!float.IsFinite(now)) throw new InvalidOperationException("Invalid water-jump time.");
		// PAC's cooldown callback clears the request which the preceding idle decision read.
		if (!float.IsNaN(_swimJumpBlockedUntil) && now >= _swimJumpBlockedUntil)
		{ _swimJumpBlockedUntil = float.NaN; _swimJumping = false; }
	}

	private bool WaterJumpTimerRunning(PlayerSwimJumpDynamics profile)
	{
		// Running while less than TimerInterval seconds have passed since the jump started.
		return !float.IsNaN(_swimJumpStarted) && Time.time - _swimJumpStarted < profile.TimerInterval;
	}

	/// <summary>
	/// Computes a surface water jump, scaled up at an edge. A non-edge jump starts a one-second
	/// cooldown; a jump during cooldown is consumed with no force.
	/// </summary>
	private bool TryApplySurfaceWaterJump(PlayerSwimJumpDynamics profile, CollisionFlags contacts,
		out string detail)
	{
		detail = "The server water-jump geometry could not be qualified.";
		bool allowEdge, blockMultiplier;
		if (!TryObserveWaterJumpGeometry(out allowEdge, out blockMultiplier, out detail))
			return false;
		// A side contact without an active blocker also counts as an edge.
		var edge = allowEdge || !blockMultiplier && contacts == CollisionFlags.Sides;
		if (!edge && !float.IsNaN(_swimJumpBlockedUntil))
		{
			// Native consumes the jump request but performs no force while blocked.
			detail = "Surface water-jump input ignored during its native cooldown.";
			return true;
		}
		var multiplier = profile.OnSlipperySlope ? 0.1f : 1f;
		if (profile.JumpMultiplier > 1f) multiplier = profile.JumpMultiplier;
		// Jump speed is half of sqrt(2 × height × multiplier × gravity). For example, height 1,
		// multiplier 1 and gravity 20 give about 3.16, then the edge multiplier applies.
		var jump = Mathf.Sqrt(profile.JumpHeight * 2f * multiplier * profile.Gravity) * 0.5f;
		// The authenticated edge answer is published before this server fixed step.
		if (edge) jump *= profile.EdgeMultiplier;
		var now = Time.time;
		var velocity = new Vector3(_velocity.x, jump, _velocity.z);
		if (!Finite(velocity) || !float.IsFinite(now) || !Current()) return false;
		_swimBody.velocity = velocity;
		_velocity = velocity;
		_swimJumpStarted = now;
		_swimJumping = true;
		// Only non-edge jumps start the one-second cooldown.
		if (!edge) _swimJumpBlockedUntil = now + 1f;
		detail = edge ? "Server edge water jump applied." : "Server surface water jump applied.";
		return true;
	}

	/// <summary>
	/// Overlaps the swim capsule with triggers and collects edge and blocker components from the
	/// overlapping triggers. It returns false when the query is incomplete, the answers conflict,
	/// or the pose moved.
	/// </summary>
	private bool TryObserveWaterJumpGeometry(out bool allowEdge, out bool blockMultiplier,
		out string detail)
	{
		allowEdge = blockMultiplier = false;
		detail = "Water-jump overlap or native trigger dispatch is incomplete or ambiguous.";
		_waterJumpOverlaps ??= new(64);
		_waterJumpDetectors ??= new(4);
		_waterJumpBlockers ??= new(4);
		var position = _transform.position;
		var rotation = _transform.rotation;
		var center = position + rotation * _swimCapsule.center;
		var vertical = rotation * Vector3.up * (_swimCapsule.height * 0.5f - _swimCapsule.radius);
		var mask = 0;
		for (var layer = 0; layer < 32; layer++)
			if (!Physics.GetIgnoreLayerCollision(_layer, layer)) mask |= 1 << layer;
		if (!Physics.autoSyncTransforms) Physics.SyncTransforms();
		try
		{
			// This query includes triggers; a full 64-entry buffer counts as incomplete.
			var count = Physics.defaultPhysicsScene.OverlapCapsule(center - vertical, center + vertical,
				_swimCapsule.radius, _waterJumpOverlaps, mask, QueryTriggerInteraction.Collide);
			if (count < 0 || count >= _waterJumpOverlaps.Length) return false;
			bool? edgeResult = null;
			for (var i = 0; i < count; i++)
			{
				var other = _waterJumpOverlaps[i];
				if (!SwimAlive(other)) return false;
				// Only real penetration by foreign triggers counts.
				if (!other.isTrigger || other.transform.IsChildOf(_transform) ||
					Physics.GetIgnoreCollision(_swimCapsule, other) ||
					!Physics.ComputePenetration(_swimCapsule, position, rotation, other,
						other.transform.position, other.transform.rotation, out _, out _)) continue;
				// Native component lookup prefers collider then attached Rigidbody.
				if (!ObserveWaterJumpComponents(other.gameObject, position, rotation,
					ref edgeResult, ref blockMultiplier) ||
					SwimAlive(other.attachedRigidbody) && other.attachedRigidbody.gameObject.Pointer !=
						other.gameObject.Pointer && !ObserveWaterJumpComponents(
						other.attachedRigidbody.gameObject, position, rotation, ref edgeResult, ref blockMultiplier))
					return false;
			}
			// The pose must be unchanged from when the query started.
			allowEdge = edgeResult == true;
			return Current() && _transform.position.Equals(position) &&
				_transform.rotation.Equals(rotation);
		}
		finally { for (var i = 0; i < _waterJumpOverlaps.Length; i++) _waterJumpOverlaps[i] = null; }
	}

	private bool ObserveWaterJumpComponents(GameObject owner, Vector3 position,
		Quaternion rotation, ref bool? edgeResult, ref bool blockMultiplier)
	{
		// More than four detectors or blockers on one object refuse the observation.
		owner.GetComponents(_waterJumpDetectors);
		owner.GetComponents(_waterJumpBlockers);
		if (_waterJumpDetectors.Count > 4 || _waterJumpBlockers.Count > 4) return false;
		for (var i = 0; i < _waterJumpDetectors.Count; i++)
		{
			var detector = _waterJumpDetectors[i];
			// Only exact native component classes that are enabled and have valid thresholds are
			// accepted.
			if (!SwimAlive(detector) || !detector.isActiveAndEnabled ||
				IL2CPP.il2cpp_object_get_class(detector.Pointer) !=
					Il2CppClassPointerStore<PlayerJumpOutOfWaterDetection>.NativeClassPtr ||
				!SwimAlive(detector._collider) || !detector._collider.enabled || !Range(detector._angleThreshold, 0f, 180f))
				return false;
			var direction = detector._collider.bounds.center - position;
			direction.y = 0f;
			var forward = rotation * Vector3.forward;
			forward.y = 0f;
			if (!Finite(direction) || !Finite(forward)) return false;
			// An edge when the horizontal angle from facing to the detector's collider is within
			// its threshold; different answers from two detectors refuse.
			var result = Vector3.Angle(direction.normalized, forward.normalized) <= detector._angleThreshold;
			if (edgeResult.HasValue && edgeResult.Value != result) return false;
			edgeResult = result;
		}
		for (var i = 0; i < _waterJumpBlockers.Count; i++)
		{
			var blocker = _waterJumpBlockers[i];
			if (!SwimAlive(blocker) || IL2CPP.il2cpp_object_get_class(blocker.Pointer) !=
				Il2CppClassPointerStore<PlayerBlockJumpOutOfWaterMultiplier>.NativeClassPtr)
				return false;
			// Any enabled blocker sets the block flag.
			if (blocker.isActiveAndEnabled) blockMultiplier = true;
		}
		return true;
	}
}
