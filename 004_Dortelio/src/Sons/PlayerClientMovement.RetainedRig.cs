/*
 * Captures the local player's rig (character controller, rigidbody, camera, colliders and a set of
 * LocalPlayer references) at construction and later re-checks that each object is still the same
 * live instance, in the same hierarchy, scene, layer and physics setup. RetainedRig also confirms
 * that a replacement Bolt entity has taken over from the original, and reads ground, swim and
 * motion-flag state from the character. ReplicaPresentation hides a remote replica's renderers by
 * setting forceRenderingOff. It re-scans and re-validates before each HDRP camera render and
 * switches back on only the renderers it turned off when released.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Bolt;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using RedLoader;
using Sons.Areas;
using Sons.Events;
using Sons.Environment;
using Sons.Gameplay;
using Sons.Gui;
using Sons.Input;
using Sons.Multiplayer;
using Sons.Multiplayer.Client;
using TheForest.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace Dortelio.Sons;

public sealed partial class PlayerClientMovement : IDisposable
{
	private readonly partial record struct RigPhysics
	{
		public CollisionDetectionMode CollisionMode { get; init; }
		/// <summary>
		/// Snapshot of the rig's current character and body settings, taken at call time, so the
		/// values can be compared or reapplied later.
		/// </summary>
		internal static RigPhysics Read(RetainedRig rig)
		{
			return new RigPhysics
			{
				CharacterEnabled = rig.Character.enabled,
				Kinematic = rig.Body.isKinematic,
				Collisions = rig.Body.detectCollisions,
				Gravity = rig.Body.useGravity,
				Constraints = rig.Body.constraints,
				Interpolation = rig.Body.interpolation,
				CollisionMode = rig.Body.collisionDetectionMode
			};
		}
		/// <summary>
		/// Enables tuple-style deconstruction of all seven values, in declaration order.
		/// </summary>
		public void Deconstruct(out bool CharacterEnabled, out bool Kinematic, out bool Collisions, out bool Gravity, out RigidbodyConstraints Constraints, out RigidbodyInterpolation Interpolation, out CollisionDetectionMode CollisionMode)
		{
			CharacterEnabled = this.CharacterEnabled;
			Kinematic = this.Kinematic;
			Collisions = this.Collisions;
			Gravity = this.Gravity;
			Constraints = this.Constraints;
			Interpolation = this.Interpolation;
			CollisionMode = this.CollisionMode;
		}
	}

	/// <summary>
	/// Holds the local player's rig objects captured at construction, plus baseline scene, layer
	/// and rigidbody settings; callers use the Matches methods to check the rig still holds before
	/// trusting it.
	/// </summary>
	public sealed class RetainedRig
	{
		internal readonly FirstPersonCharacter Character;
		internal readonly PlayerAnimatorControl Animation;
		internal readonly Rigidbody Body;
		internal readonly Transform CameraTransform;
		internal readonly GameObject Root;
		/// <summary>
		/// The original entity and its network id are kept so MatchesReplacement can confirm the
		/// original is detached and can no longer be found by id.
		/// </summary>
		internal readonly BoltEntity Original;
		internal readonly ulong OriginalNetworkId;
		internal readonly Collider[] Colliders;
		internal bool Consumed;
		/// <summary>
		/// One RigSlot per tracked object, in the order added; every slot must still match for
		/// MatchesObjects to pass.
		/// </summary>
		private readonly List<RigSlot> _slots = new List<RigSlot>();
		/// <summary>
		/// Reusable buffers for topology validation; their capacities of 1 and 16 equal the only
		/// counts the checks accept.
		/// </summary>
		private readonly Il2CppSystem.Collections.Generic.List<Rigidbody> _bodyBuffer = new Il2CppSystem.Collections.Generic.List<Rigidbody>(1);
		private readonly Il2CppSystem.Collections.Generic.List<Collider> _colliderBuffer = new Il2CppSystem.Collections.Generic.List<Collider>(16);
		private readonly Transform _rootTransform;
		private readonly int _scene;
		private readonly int _layer;
		private readonly RigidbodyConstraints _constraints;
		private readonly RigidbodyInterpolation _interpolation;
		private readonly CollisionDetectionMode _collisionMode;
		/// <summary>
		/// Thread that built the rig; MatchesObjects returns false when called from any other
		/// thread.
		/// </summary>
		private readonly int _thread = Environment.CurrentManagedThreadId;
		/// <summary>
		/// Reads LocalPlayer statics, so it must run while they refer to the rig being retained;
		/// throws if any tracked object is missing, or if the root has no colliders or more than
		/// 16.
		/// </summary>
		internal RetainedRig(PlayerRigBindings bindings)
		{
			Root = bindings.Root;
			Original = bindings.OriginalEntity;
			OriginalNetworkId = bindings.OriginalNetworkId;
			Character = LocalPlayer.FpCharacter;
			Animation = LocalPlayer.AnimControl;
			Body = LocalPlayer.Rigidbody;
			CameraTransform = LocalPlayer.MainCamTr;
			_rootTransform = Root.transform;
			_scene = Root.scene.handle;
			_layer = Root.layer;
			_constraints = Body.constraints;
			_interpolation = Body.interpolation;
			_collisionMode = Body.collisionDetectionMode;
			// Each RigSlot calls its lambda once at creation and keeps it, so later checks detect
			// a LocalPlayer static that now returns a different object.
			Add(() => (UnityEngine.Object?)this.Root);
			Add(() => (UnityEngine.Object?)this.Original);
			Add(() => (UnityEngine.Object?)LocalPlayer._instance);
			Add(() => (UnityEngine.Object?)LocalPlayer.GameObject);
			Add(() => (UnityEngine.Object?)LocalPlayer.Transform);
			Add(() => (UnityEngine.Object?)LocalPlayer.PlayerBase);
			Add(() => (UnityEngine.Object?)LocalPlayer.FpCharacter);
			Add(() => (UnityEngine.Object?)LocalPlayer.Rigidbody);
			// These go through the captured Character field rather than LocalPlayer, so they track
			// the retained character's own rigidbody and primary collider.
			Add(() => (UnityEngine.Object?)Character._rigidbody);
			Add(() => (UnityEngine.Object?)Character._primaryCollider);
			Add(() => (UnityEngine.Object?)LocalPlayer.MainCam);
			Add(() => (UnityEngine.Object?)LocalPlayer.MainCamTr);
			Add(() => (UnityEngine.Object?)LocalPlayer.InventoryCam);
			Add(() => (UnityEngine.Object?)LocalPlayer.Inventory);
			Add(() => (UnityEngine.Object?)LocalPlayer.Stats);
			Add(() => (UnityEngine.Object?)LocalPlayer.Animator);
			Add(() => (UnityEngine.Object?)LocalPlayer.AnimControl);
			Add(() => (UnityEngine.Object?)LocalPlayer.CamRotator);
			Add(() => (UnityEngine.Object?)LocalPlayer.MainRotator);
			Add(() => (UnityEngine.Object?)LocalPlayer.ScriptSetup);
			Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Collider> found = Root.GetComponentsInChildren<Collider>(true);
			if (found.Length == 0 || found.Length > 16) throw new InvalidOperationException("Unsupported retained collider count.");
			Colliders = new Collider[found.Length];
			for (int i = 0; i < found.Length; i++)
			{
				// A per-iteration local is needed because every closure would share the loop
				// variable i, which equals found.Length after the loop.
				Collider current = found[i];
				Colliders[i] = current;
				Add(() => (UnityEngine.Object?)current);
			}
		}
		private void Add(Func<UnityEngine.Object?> read) => _slots.Add(new RigSlot(read));
		/// <summary>
		/// Object checks run first; &amp;&amp; short-circuits, so the replacement is examined only
		/// when the retained objects still hold.
		/// </summary>
		internal bool Matches(BoltEntity replacement, bool validateTopology = false, bool nativeMode = false)
		{
			return MatchesObjects(validateTopology, nativeMode) && MatchesReplacement(replacement);
		}
		/// <summary>
		/// Needs a live, unfailed owner that blocks movement and accepts the rig. Passing the owner
		/// also allows a disabled character and turns off the zipline-parent allowance in every
		/// slot check.
		/// </summary>
		internal bool MatchesLife(BoltEntity replacement, PlayerBridge bridge, PlayerLifePresentation? owner)
		{
			return owner != null && !owner.IsDisposed && owner.FailureReason == null && owner.BlocksMovement
				&& owner.TryValidateRig(bridge, Character, out _)
				&& MatchesObjects(true, false, owner)
				&& MatchesReplacement(replacement);
		}
		/// <summary>
		/// The replacement must be alive and be LocalPlayer.Entity with the same state, and differ
		/// from the original and from the root's GameObject. The original must be detached with no
		/// native entity, and neither BoltNetwork nor BoltCore may find its id.
		/// </summary>
		private bool MatchesReplacement(BoltEntity replacement)
		{
			BoltEntity? local = LocalPlayer.Entity;
			return Alive(replacement) && !Same(replacement, Original) && !Same(replacement.gameObject, Root)
				&& Same(local, replacement) && Same(LocalPlayer.State, replacement.GetState<IPlayerState>())
				&& !Original.isAttached && Original._entity == null
				&& BoltNetwork.FindEntity(new NetworkId(OriginalNetworkId)) == null
				&& BoltCore.FindEntity(new NetworkId(OriginalNetworkId)) == null;
		}
		internal bool MatchesObjects(bool validateTopology = false, bool nativeMode = false)
		{
			return MatchesObjects(validateTopology, nativeMode, null);
		}
		/// <summary>
		/// Order is thread, then slots, then structure; the slot checks pass life == null as their
		/// zipline allowance.
		/// </summary>
		private bool MatchesObjects(bool validateTopology, bool nativeMode, PlayerLifePresentation? life)
		{
			if (Environment.CurrentManagedThreadId != _thread) return false;
			foreach (RigSlot slot in _slots) if (!slot.Matches(life == null)) return false;
			// The body must stay on the root with the character under it, at unit scale, active,
			// in the captured scene and layer, in the default physics scene, with auto simulation
			// on. A parent is tolerated only in nativeMode and only if it passes
			// IsRetainedZiplineParent; rigidbody settings are checked only outside nativeMode.
			if (!Same(Body.gameObject, Root) || !Character.transform.IsChildOf(_rootTransform)
				|| !Same(Body, Character._rigidbody) || !Same(Root.transform, _rootTransform)
				|| (_rootTransform.parent != null && (!nativeMode || !IsRetainedZiplineParent(_rootTransform, _rootTransform.parent)))
				|| !UnitScale(_rootTransform.lossyScale) || !Root.activeInHierarchy
				|| Root.scene.handle != _scene || Root.layer != _layer
				|| (!nativeMode && (!Character.enabled && life == null || Body.isKinematic || !Body.detectCollisions
				|| Body.constraints != _constraints || Body.interpolation != _interpolation
				|| Body.collisionDetectionMode != _collisionMode))
				|| Root.scene.GetPhysicsScene() != Physics.defaultPhysicsScene || !Physics.autoSimulation) return false;
			// Full child scans cost more, so they run only when topology validation is requested.
			if (!validateTopology) return true;
			Root.GetComponentsInChildren<Rigidbody>(true, _bodyBuffer);
			// The hierarchy must contain exactly one rigidbody, and it must be the retained body.
			if (_bodyBuffer.Count != 1 || !Same(_bodyBuffer[0], Body)) return false;
			Root.GetComponentsInChildren<Collider>(true, _colliderBuffer);
			// Colliders are compared by index, so a changed hierarchy order fails even if the set
			// is the same; each must also still attach to Body.
			if (_colliderBuffer.Count != Colliders.Length) return false;
			for (int i = 0; i < _colliderBuffer.Count; i++)
			{
				Collider current = _colliderBuffer[i];
				if (!Same(current, Colliders[i]) || !Same((UnityEngine.Object?)current.attachedRigidbody, Body))
					return false;
			}
			return true;
		}
		/// <summary>
		/// True only when no lock, sitting, swimming, gravity-off, override, mid-action, raft,
		/// dynamic-object or slippery-slope state is set. Exit velocity is allowed only for a
		/// retained zipline exit, the primary collider must be enabled and non-trigger, and the
		/// body's up axis must pass Upright.
		/// </summary>
		internal bool GroundMode()
		{
			return !Character.Locked && !Character._movementLocked
				&& !Character._sitting
				&& !Character._isAnimControllerSwimming && !Character._disableGravity
				&& !Character._hasOverrideMovement && !Character._isInMidAction
				&& !Character._blockFullBodyInteraction
				&& (!Character._doingExitVelocity || IsRetainedZiplineExit(Character))
				&& !Character.standingOnRaft && !Character.StandingOnDynamicObject
				&& !Character.onSlipperySlope && Character._primaryCollider.enabled
				&& !Character._primaryCollider.isTrigger
				&& Upright(Body.rotation * Vector3.up);
		}
		/// <summary>
		/// Unlike GroundMode, this needs swimming in both the character and the animator, and
		/// ignores gravity-off and slippery slopes.
		/// </summary>
		internal bool SwimMode()
		{
			return !Character.Locked && !Character._movementLocked && !Character._sitting
				&& Character._isAnimControllerSwimming
				&& Animation.IsSwimming && !Character._hasOverrideMovement
				&& !Character._isInMidAction && !Character._blockFullBodyInteraction
				&& (!Character._doingExitVelocity || IsRetainedZiplineExit(Character))
				&& !Character.standingOnRaft && !Character.StandingOnDynamicObject
				&& Character._primaryCollider.enabled && !Character._primaryCollider.isTrigger
				&& Upright(Body.rotation * Vector3.up);
		}
		/// <summary>
		/// Example: grounded and crouched gives Grounded | Crouched; Underwater is added only while
		/// swimming, so an underwater reading alone adds nothing.
		/// </summary>
		internal PlayerMotionFlags ReadMotionFlags()
		{
			PlayerMotionFlags flags = (Character._isGrounded ? PlayerMotionFlags.Grounded : PlayerMotionFlags.None)
				| (Character._IsCrouchActive_k__BackingField ? PlayerMotionFlags.Crouched : PlayerMotionFlags.None);
			if (Character._isAnimControllerSwimming)
			{
				flags |= PlayerMotionFlags.Swimming;
				if (Animation.IsUnderwater) flags |= PlayerMotionFlags.Underwater;
			}
			return flags;
		}
	}

	/// <summary>
	/// Binds one rig object through its accessor, recording its instance id, owning GameObject,
	/// transform and parent; construction throws if the accessor returns null or the object or
	/// owner is not Alive.
	/// </summary>
	private sealed class RigSlot
	{
		private readonly Func<UnityEngine.Object?> _read;
		private readonly UnityEngine.Object _value;
		private readonly int _instance;
		private readonly GameObject _owner;
		private readonly Transform _transform;
		private readonly Transform? _parent;
		internal RigSlot(Func<UnityEngine.Object?> read)
		{
			_read = read;
			_value = read() ?? throw new InvalidOperationException("A retained rig object is unavailable.");
			if (!Alive(_value)) throw new InvalidOperationException("A retained rig object is unavailable.");
			_instance = _value.GetInstanceID();
			// A GameObject owns itself and a Component uses its gameObject; any other object type
			// throws.
			_owner = _value.TryCast<GameObject>() ?? _value.TryCast<Component>()?.gameObject
				?? throw new InvalidOperationException("A retained rig owner is unavailable.");
			if (!Alive(_owner)) throw new InvalidOperationException("A retained rig owner is unavailable.");
			_transform = _owner.transform;
			_parent = _transform.parent;
		}
		/// <summary>
		/// Re-invokes the accessor to confirm it still returns the same object. A parent change is
		/// tolerated only when allowed, the object had no parent at capture, and the new parent
		/// passes IsRetainedZiplineParent.
		/// </summary>
		internal bool Matches(bool allowZiplineParent = true)
		{
			if (!Alive(_value) || _value.GetInstanceID() != _instance || !Same(_read(), _value)
				|| !Alive(_owner) || !Alive(_transform) || !Same(_owner.transform, _transform)
				|| (!Same(_transform.parent, _parent)
					&& !(allowZiplineParent && _parent == null && IsRetainedZiplineParent(_transform, _transform.parent)))) return false;
			// The owner is derived again from the value, so the component must still sit on the
			// captured GameObject.
			GameObject? owner = _value.TryCast<GameObject>() ?? _value.TryCast<Component>()?.gameObject;
			return Same(owner, _owner);
		}
	}

	/// <summary>
	/// Keeps a remote replica's renderers hidden with forceRenderingOff while it lives, and
	/// restores the ones it wrote when released.
	/// </summary>
	private sealed class ReplicaPresentation
	{
		/// <summary>
		/// Caps scanned renderers, tracked slots and each native link list.
		/// </summary>
		private const int MaximumRenderers = 512;
		private readonly PlayerClientMovement _owner;
		private readonly BoltEntity _entity;
		private readonly global::Bolt.Entity _attachment;
		private readonly GameObject _root;
		private readonly Transform _transform;
		private readonly Transform? _parent;
		private readonly int _instance;
		private readonly int _scene;
		private readonly CoopPlayerRemoteSetup _setup;
		private readonly HDRenderPipeline? _pipeline;
		private readonly Il2CppSystem.Action<ScriptableRenderContext, Camera> _beforeCamera;
		private bool _subscriptionAttempted;
		private bool _refreshing;
		private bool _released;
		private readonly Il2CppSystem.Collections.Generic.List<Renderer> _renderers = new Il2CppSystem.Collections.Generic.List<Renderer>(32);
		/// <summary>
		/// Renderers under the retained rig at construction, by instance id, used to detect one
		/// moving into the replica hierarchy.
		/// </summary>
		private readonly Dictionary<int, Renderer> _retainedRenderers = new Dictionary<int, Renderer>();
		/// <summary>
		/// _byInstance and _slots are always added to and removed from together.
		/// </summary>
		private readonly Dictionary<int, RendererSlot> _byInstance = new Dictionary<int, RendererSlot>();
		private readonly List<RendererSlot> _slots = new List<RendererSlot>();
		/// <summary>
		/// Requires exactly one CoopPlayerRemoteSetup under the entity and binds the HDRP pipeline
		/// current now; Validate runs before the retained renderers are captured.
		/// </summary>
		internal ReplicaPresentation(PlayerClientMovement owner, BoltEntity entity)
		{
			_owner = owner;
			_entity = entity;
			_attachment = entity._entity;
			_root = entity.gameObject;
			_transform = _root.transform;
			_parent = _transform.parent;
			_instance = _root.GetInstanceID();
			_scene = _root.scene.handle;
			_pipeline = RenderPipelineManager.currentPipeline?.TryCast<HDRenderPipeline>();
			Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<CoopPlayerRemoteSetup> setups = _root.GetComponentsInChildren<CoopPlayerRemoteSetup>(true);
			if (setups.Length != 1) throw new InvalidOperationException("Replica presentation requires one native remote setup.");
			_setup = setups[0];
			// Created once and kept so Release can unsubscribe the same delegate instance.
			_beforeCamera = new Action<ScriptableRenderContext, Camera>(BeforeCamera);
			Validate();
			_owner._rig.Root.GetComponentsInChildren<Renderer>(true, _renderers);
			for (int i = 0; i < _renderers.Count; i++) { Renderer? renderer = _renderers[i]; if (Alive(renderer)) _retainedRenderers.Add(renderer.GetInstanceID(), renderer); }
			_renderers.Clear();
		}
		/// <summary>
		/// Refresh runs before subscribing so renderers are hidden before the first camera. The
		/// flag is set before += so Release still attempts removal if subscribing throws.
		/// </summary>
		internal void Start()
		{
			Refresh();
			_subscriptionAttempted = true;
			RenderPipelineManager.beginCameraRendering += _beforeCamera;
			Validate();
		}
		private bool RootMatches() => Alive(_entity) && Alive(_root) && Alive(_transform) && _root.GetInstanceID() == _instance
			&& Same(_entity.gameObject, _root) && Same(_root.transform, _transform) && Same(_transform.parent, _parent)
			&& _root.scene.handle == _scene;
		private bool SeparateRig() => Alive(_owner._rig.Root)
			&& !_transform.IsChildOf(_owner._rig.Root.transform) && !_owner._rig.Root.transform.IsChildOf(_transform);
		private void Validate()
		{
			// Passes only on a client, for an attached entity it does not own, whose network id
			// equals the bridge's. The root must be unchanged, the replica and rig hierarchies
			// disjoint, the same pipeline current, and the setup still bound under the root.
			if (_released || !_owner.Current(false) || _released || _owner._bridge.IsServer || !RootMatches() || !SeparateRig()
				|| !Same(_entity._entity, _attachment) || !_entity.isAttached || _entity.isOwner
				|| _entity.networkId.PackedValue != _owner._bridge.NetworkId || !Live(_pipeline)
				|| !Same(RenderPipelineManager.currentPipeline, _pipeline)
				|| !Alive(_setup) || !Same(_setup.entity, _entity) || !_setup.transform.IsChildOf(_transform))
				throw new InvalidOperationException("Replica presentation lifetime, native setup or HDRP binding changed.");
			RequireLocalLinks(_setup._visibilityLinkedGameObjects);
			RequireLocalLinks(_setup._activeLinkedObjects);
		}
		/// <summary>
		/// A link list must exist and hold at most 512 entries; every alive link must lie under the
		/// replica root, and dead entries are skipped.
		/// </summary>
		private void RequireLocalLinks(Il2CppSystem.Collections.Generic.List<GameObject>? links)
		{
			if (!Live(links) || links!.Count > MaximumRenderers) throw new InvalidOperationException("Replica presentation links are unavailable or unbounded.");
			for (int i = 0; i < links.Count; i++) { GameObject? link = links[i]; if (Alive(link) && !link!.transform.IsChildOf(_transform)) throw new InvalidOperationException("Native replica presentation links outside its root are unsupported."); }
		}
		internal void Refresh()
		{
			// Guards against re-entry, such as a render callback arriving during a refresh.
			if (_refreshing) throw new InvalidOperationException("Replica presentation reentered during a renderer update.");
			_refreshing = true;
			try
			{
				Validate();
				// Iterates backward so RemoveAt does not skip slots; dead renderers are dropped
				// and survivors must still be in place and still hidden.
				for (int i = _slots.Count - 1; i >= 0; i--)
				{
					RendererSlot slot = _slots[i];
					if (!Alive(slot.Renderer)) { _byInstance.Remove(slot.Instance); _slots.RemoveAt(i); continue; }
					if (!slot.Matches(_transform) || !slot.Renderer.forceRenderingOff)
						throw new InvalidOperationException("A replica renderer moved or its suppression was changed externally.");
				}
				_root.GetComponentsInChildren<Renderer>(true, _renderers);
				// An empty replica is rejected as well as one over the cap.
				if (_renderers.Count == 0 || _renderers.Count > MaximumRenderers) throw new InvalidOperationException("Replica renderer count is unsupported.");
				for (int i = 0; i < _renderers.Count; i++)
				{
					Renderer renderer = _renderers[i]; if (!Alive(renderer)) throw new InvalidOperationException("A replica renderer disappeared during capture.");
					int instance = renderer.GetInstanceID();
					// A retained-rig renderer found under the replica root is treated as an
					// ownership breach.
					if (_retainedRenderers.TryGetValue(instance, out Renderer? retained) && Same(renderer, retained))
						throw new InvalidOperationException("An original-rig renderer moved into the replica hierarchy.");
					// Already tracked renderers are skipped; the same id on a different object
					// throws.
					if (_byInstance.TryGetValue(instance, out RendererSlot existing)) { if (!Same(renderer, existing.Renderer)) throw new InvalidOperationException("Replica renderer identity was reused."); continue; }
					if (_slots.Count == MaximumRenderers) throw new InvalidOperationException("Replica renderer lifetime count is unsupported.");
					RendererSlot created = new RendererSlot(renderer);
					if (!created.Matches(_transform) || _released) throw new InvalidOperationException("Replica renderer ownership changed during capture.");
					// The slot is added before Suppress, so if the read-back throws it stays
					// tracked and Release can restore it.
					_slots.Add(created); _byInstance.Add(instance, created); created.Suppress();
				}
				Validate();
			}
			finally { _refreshing = false; }
		}
		/// <summary>
		/// Ignored after release, after owner disposal or off the owner's thread; a failed Refresh
		/// stops the owner with the message instead of throwing into the render loop.
		/// </summary>
		private void BeforeCamera(ScriptableRenderContext context, Camera camera)
		{
			if (_released || _owner._disposed) return;
			if (Environment.CurrentManagedThreadId != _owner._thread) return;
			try { Refresh(); } catch (Exception ex) { _owner.Stop("Replica presentation stopped (" + ex.Message + ")."); }
		}
		/// <summary>
		/// Runs once; later calls return null. Returns null when everything is confirmed, otherwise
		/// a message, e.g. two failures with callback removed gives "…: 2 renderer(s), callback
		/// removal confirmed."
		/// </summary>
		internal string? Release()
		{
			if (_released) return null;
			_released = true;
			bool callbackFailed = false;
			if (_subscriptionAttempted) { try { RenderPipelineManager.beginCameraRendering -= _beforeCamera; } catch (Exception) { callbackFailed = true; } _subscriptionAttempted = false; }
			int failedRenderers = 0;
			foreach (RendererSlot slot in _slots)
				if (slot.Written) try
					{
						// Only slots with Written set are restored; renderers already off before
						// capture stay off, and one already back on is skipped without counting as
						// a failure.
						if (!Alive(slot.Renderer) || !slot.Renderer.forceRenderingOff) continue;
						// A renderer is restored only if the root, separation and its own
						// placement still hold; a detached entity with a null native entity is
						// accepted.
						if (!RootMatches() || (Alive(_owner._rig.Root) && !SeparateRig()) || (_entity._entity != null && !Same(_entity._entity, _attachment)) || !slot.Matches(_transform))
						{ failedRenderers++; continue; }
						slot.Renderer.forceRenderingOff = false;
						// Read-back confirms the write took effect; if not, it counts as a
						// failure.
						if (slot.Renderer.forceRenderingOff) failedRenderers++;
					}
					catch (Exception) { failedRenderers++; }
			// All tracking is cleared whatever the outcome, so no renderer is touched again.
			_slots.Clear(); _byInstance.Clear(); _renderers.Clear(); _retainedRenderers.Clear();
			return failedRenderers == 0 && !callbackFailed ? null : "Replica presentation cleanup unconfirmed: " + failedRenderers + " renderer(s), callback removal " + (callbackFailed ? "failed." : "confirmed.");
		}
		private sealed class RendererSlot
		{
			internal readonly Renderer Renderer;
			internal readonly int Instance;
			private readonly GameObject _object;
			private readonly Transform _transform;
			private readonly Transform? _parent;
			/// <summary>
			/// True only when Suppress itself changed the flag, which marks the renderer for
			/// restoration.
			/// </summary>
			internal bool Written { get; private set; }
			internal RendererSlot(Renderer renderer)
			{
				Renderer = renderer; Instance = renderer.GetInstanceID(); _object = renderer.gameObject;
				_transform = renderer.transform; _parent = _transform.parent;
			}
			internal bool Matches(Transform root) => Alive(Renderer) && Renderer.GetInstanceID() == Instance
				&& Alive(_object) && Alive(_transform) && Same(Renderer.gameObject, _object)
				&& Same(Renderer.transform, _transform) && Same(_transform.parent, _parent)
				&& _transform.IsChildOf(root);
			/// <summary>
			/// Does nothing if rendering is already forced off, leaving Written false; otherwise
			/// writes and throws if the value does not read back.
			/// </summary>
			internal void Suppress() { if (Renderer.forceRenderingOff) return; Written = true; Renderer.forceRenderingOff = true; if (!Renderer.forceRenderingOff) throw new InvalidOperationException("Replica renderer suppression did not read back."); }
		}
	}

	/// <summary>
	/// Backed by a byte: Ground is 0 and the following modes run consecutively up to 8.
	/// </summary>
	public enum NativeMode : byte
	{
		Ground = 0,
		HangGlider,
		GolfCartDriver,
		GolfCartPassenger,
		RopeClimb,
		WallClimb,
		CraneClimb,
		ZiplineToAnchorA,
		ZiplineToAnchorB,
	}

	/// <summary>
	/// Returns whether an anchor network id was resolved for the given action, giving it through
	/// the out parameter.
	/// </summary>
	public delegate bool ResolveHangGliderAnchor(PlayerHangGliderAction action, out ulong anchorNetworkId);

    public delegate bool ValidateClimbAnchor(Guid migrationId, ulong generation, ulong networkId, PlayerClientMovement.NativeModeKey key, Transform anchor);
}
