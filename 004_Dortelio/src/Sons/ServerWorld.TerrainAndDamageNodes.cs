/*
 * Takes snapshots of engine state so that a later read can be checked against an earlier one: the
 * terrain tile under a point, a damage node's fields, a player impact route, and several identity
 * values. Terrain capture scans Terrain.activeTerrains and keeps every tile, then selects the
 * single tile whose XZ footprint holds the point. It gives up with a status code on layouts it
 * cannot model. Damage node capture records each referenced object by wrapper, native pointer and
 * instance id, together with every scalar field. The usual sequence is to capture with TryCapture,
 * then later call Matches or IsCurrent. These succeed only on bit-exact equality of every recorded
 * value.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Text;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.Weapon;
using UnityEngine;

namespace Dortelio.Sons;

public static partial class ServerWorld
{
	internal sealed partial class TerrainHeightObservation
	{
		/// <summary>
		/// Snapshot of one terrain tile. It exists only for tiles whose transform is a pure
		/// translation, so the world-space box from Position and Size describes the tile exactly.
		/// </summary>
		private sealed class TerrainCandidate
		{
			internal readonly Terrain Terrain;

			/// <summary>
			/// Compared along with the Terrain object itself, both in Matches and in the outer
			/// TryCapture duplicate scan.
			/// </summary>
			internal readonly int TerrainId;

			/// <summary>
			/// Value of Terrain.GetPosition() at capture. TryCapture requires it to equal
			/// transform.position and the matrix translation bit for bit.
			/// </summary>
			internal readonly Vector3 Position;

			/// <summary>
			/// terrainData.size, with every component strictly positive after TryCapture. Contains
			/// uses only X and Z.
			/// </summary>
			internal readonly Vector3 Size;

			private readonly TerrainData _data;

			private readonly Transform _transform;

			private readonly int _dataId;

			private readonly int _transformId;

			/// <summary>
			/// localToWorldMatrix at capture. Matches compares all sixteen entries, so any later
			/// move, rotation or scale makes the snapshots differ.
			/// </summary>
			private readonly Matrix4x4 _matrix;

			/// <summary>
			/// Private, so TryCapture is the only way to build a candidate, and every instance has
			/// passed its checks.
			/// </summary>
			private TerrainCandidate(Terrain terrain, TerrainData data, Transform transform, Vector3 position, Vector3 size, Matrix4x4 matrix)
			{
				Terrain = terrain;
				TerrainId = terrain.GetInstanceID();
				_data = data;
				_dataId = data.GetInstanceID();
				_transform = transform;
				_transformId = transform.GetInstanceID();
				Position = position;
				Size = size;
				_matrix = matrix;
			}

			/// <summary>
			/// Fails without a candidate if the terrain, its data or its transform is not live, or
			/// if the geometry is not axis-aligned and unscaled. The caller treats any failure here
			/// as UnsupportedProfile for the whole read.
			/// </summary>
			internal static bool TryCapture(Terrain terrain, out TerrainCandidate candidate)
			{
				candidate = null;
				// A disabled or inactive terrain is rejected outright rather than skipped.
				if (!global::Dortelio.Sons.ServerWorld.LiveBallisticObject(terrain) || !((Behaviour)terrain).isActiveAndEnabled)
				{
					return false;
				}
				TerrainData terrainData = terrain.terrainData;
				Transform transform = ((Component)terrain).transform;
				if (!global::Dortelio.Sons.ServerWorld.LiveBallisticObject(terrainData) || !global::Dortelio.Sons.ServerWorld.LiveBallisticObject(transform))
				{
					return false;
				}
				// The position is read both through the Terrain and through its Transform, so the
				// check below can require the two sources to agree.
				Vector3 position = terrain.GetPosition();
				Vector3 size = terrainData.size;
				Vector3 position2 = transform.position;
				Matrix4x4 localToWorldMatrix = transform.localToWorldMatrix;
				// The sums reject boxes whose far corner overflows: position.x 3e38 plus size.x
				// 1e38 is infinity and fails. The matrix must be identity in rotation and scale: a
				// scale of 2 on X gives m00 = 2, and any rotation makes some off-diagonal entry
				// nonzero; either fails. The != 0f tests accept -0f, but the translation column
				// must match Position exactly through SameFloat.
				if (!global::Dortelio.Sons.ServerWorld.Finite(position) || !global::Dortelio.Sons.ServerWorld.Finite(size) || !global::Dortelio.Sons.ServerWorld.Finite(position2) || size.x <= 0f || size.y <= 0f || size.z <= 0f || !float.IsFinite(position.x + size.x) || !float.IsFinite(position.y + size.y) || !float.IsFinite(position.z + size.z) || !SameVector(position, position2) || localToWorldMatrix.m00 != 1f || localToWorldMatrix.m11 != 1f || localToWorldMatrix.m22 != 1f || localToWorldMatrix.m33 != 1f || localToWorldMatrix.m01 != 0f || localToWorldMatrix.m02 != 0f || localToWorldMatrix.m10 != 0f || localToWorldMatrix.m12 != 0f || localToWorldMatrix.m20 != 0f || localToWorldMatrix.m21 != 0f || localToWorldMatrix.m30 != 0f || localToWorldMatrix.m31 != 0f || localToWorldMatrix.m32 != 0f || !SameFloat(localToWorldMatrix.m03, position.x) || !SameFloat(localToWorldMatrix.m13, position.y) || !SameFloat(localToWorldMatrix.m23, position.z))
				{
					return false;
				}
				candidate = new TerrainCandidate(terrain, terrainData, transform, position, size, localToWorldMatrix);
				return true;
			}

			/// <summary>
			/// Inclusive on all four XZ edges and ignores height. With Position (0,0,0) and Size
			/// (1000,600,1000), the point (1000, 50, 500) is inside. A point on the shared edge of
			/// two adjacent tiles is therefore inside both, and the outer TryCapture reports that
			/// as ambiguous.
			/// </summary>
			internal bool Contains(System.Numerics.Vector3 point)
			{
				if (point.X >= Position.x && point.X <= Position.x + Size.x && point.Z >= Position.z)
				{
					return point.Z <= Position.z + Size.z;
				}
				return false;
			}

			/// <summary>
			/// Identity is checked first by object and by instance id for the terrain, data and
			/// transform. Then Position and Size are compared bitwise, then all matrix entries. A
			/// tile that moved by even one ulp no longer matches.
			/// </summary>
			internal bool Matches(TerrainCandidate other)
			{
				if (!global::Dortelio.Sons.ServerWorld.SameBallisticObject(Terrain, other.Terrain) || TerrainId != other.TerrainId || !global::Dortelio.Sons.ServerWorld.SameBallisticObject(_data, other._data) || _dataId != other._dataId || !global::Dortelio.Sons.ServerWorld.SameBallisticObject(_transform, other._transform) || _transformId != other._transformId || !SameVector(Position, other.Position) || !SameVector(Size, other.Size))
				{
					return false;
				}
				Matrix4x4 matrix = other._matrix;
				if (SameFloat(_matrix.m00, matrix.m00) && SameFloat(_matrix.m01, matrix.m01) && SameFloat(_matrix.m02, matrix.m02) && SameFloat(_matrix.m03, matrix.m03) && SameFloat(_matrix.m10, matrix.m10) && SameFloat(_matrix.m11, matrix.m11) && SameFloat(_matrix.m12, matrix.m12) && SameFloat(_matrix.m13, matrix.m13))
				{
					return SameFloat(_matrix.m20, matrix.m20) && SameFloat(_matrix.m21, matrix.m21) && SameFloat(_matrix.m22, matrix.m22) && SameFloat(_matrix.m23, matrix.m23) && SameFloat(_matrix.m30, matrix.m30) && SameFloat(_matrix.m31, matrix.m31) && SameFloat(_matrix.m32, matrix.m32) && SameFloat(_matrix.m33, matrix.m33);
				}
				return false;
			}
		}

		/// <summary>
		/// Status starts at SurfaceUnavailable and is changed only for specific failures. Every
		/// active terrain must capture cleanly and be distinct, and exactly one must contain the
		/// point. The world/frame context must still be current after the scan.
		/// </summary>
		internal static bool TryCapture(WorldRecordContext world, int frame, System.Numerics.Vector3 point, out TerrainHeightObservation observation, out CollisionReadStatus status)
		{
			observation = null;
			status = CollisionReadStatus.SurfaceUnavailable;
			Il2CppReferenceArray<Terrain> activeTerrains = Terrain.activeTerrains;
			// A null array reads as no surface, while a collected array below is reported as
			// UnsupportedProfile.
			if ((object)activeTerrains == null)
			{
				return false;
			}
			if (((Il2CppObjectBase)activeTerrains).WasCollected)
			{
				status = CollisionReadStatus.UnsupportedProfile;
				return false;
			}
			int length = activeTerrains.Length;
			// No active terrains means no surface under the point, so the result is false with
			// SurfaceUnavailable.
			if (length == 0)
			{
				return false;
			}
			// Checked before allocating, so an oversized terrain set reports BufferFull without
			// capturing any tile.
			if (length > global::Dortelio.Sons.ServerWorld.MaximumTerrainCandidates)
			{
				status = CollisionReadStatus.BufferFull;
				return false;
			}
			// All candidates are kept, not just the selected one, so Matches can detect a tile
			// added, removed or moved anywhere in the set.
			TerrainCandidate[] array = new TerrainCandidate[length];
			TerrainCandidate terrainCandidate = null;
			for (int i = 0; i < length; i++)
			{
				TerrainCandidate candidate;
				// One uncapturable tile fails the whole read, even if another tile already
				// contains the point.
				if (!TerrainCandidate.TryCapture(activeTerrains[i], out candidate))
				{
					status = CollisionReadStatus.UnsupportedProfile;
					return false;
				}
				// Pairwise scan against earlier tiles; a repeated object or instance id rejects
				// the set. Matches depends on ids being unique.
				for (int j = 0; j < i; j++)
				{
					if (global::Dortelio.Sons.ServerWorld.SameBallisticObject(candidate.Terrain, array[j].Terrain) || candidate.TerrainId == array[j].TerrainId)
					{
						status = CollisionReadStatus.UnsupportedProfile;
						return false;
					}
				}
				array[i] = candidate;
				if (!candidate.Contains(point))
				{
					continue;
				}
				// A second containing tile makes the surface ambiguous, for example a point
				// exactly on a shared edge, so the read fails rather than picking one.
				if (terrainCandidate != null)
				{
					status = CollisionReadStatus.UnsupportedProfile;
					return false;
				}
				terrainCandidate = candidate;
			}
			// Checked after the scan, so a context that changed while the terrains were read is
			// caught. Both the result and the status then come from CollisionChanged.
			if (!global::Dortelio.Sons.ServerWorld.CollisionContextCurrent(world, frame))
			{
				return global::Dortelio.Sons.ServerWorld.CollisionChanged(out status);
			}
			// Every tile was valid but none holds the point, so status stays SurfaceUnavailable.
			if (terrainCandidate == null)
			{
				return false;
			}
			observation = new TerrainHeightObservation(world, frame, array, terrainCandidate);
			status = CollisionReadStatus.Success;
			return true;
		}

		/// <summary>
		/// World is compared by reference, then the frame, the candidate count and the selected
		/// tile. Order is ignored: each own candidate must find a match somewhere in the other set.
		/// Because TryCapture rejects duplicate ids, equal counts plus this one-way search pair the
		/// sets one to one.
		/// </summary>
		internal bool Matches(TerrainHeightObservation other)
		{
			if ((object)World != (object)other.World || Frame != other.Frame || _candidates.Length != other._candidates.Length || !_selected.Matches(other._selected))
			{
				return false;
			}
			foreach (TerrainCandidate terrainCandidate in _candidates)
			{
				bool matched = false;
				foreach (TerrainCandidate otherCandidate in other._candidates)
				{
					if (terrainCandidate.Matches(otherCandidate))
					{
						matched = true;
						break;
					}
				}
				if (!matched)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Compares raw bit patterns, so 0f and -0f differ (0 versus int.MinValue), and two NaNs
		/// are equal only when their bits are the same.
		/// </summary>
		internal static bool SameFloat(float first, float second)
		{
			return BitConverter.SingleToInt32Bits(first) == BitConverter.SingleToInt32Bits(second);
		}

		/// <summary>
		/// Component-wise SameFloat, so the same sign-of-zero and NaN rules apply.
		/// </summary>
		private static bool SameVector(Vector3 first, Vector3 second)
		{
			if (SameFloat(first.x, second.x) && SameFloat(first.y, second.y))
			{
				return SameFloat(first.z, second.z);
			}
			return false;
		}
	}

	/// <summary>
	/// Records the receiver, controller and owner of an impact with their instance ids, plus the
	/// two callbacks, so a later route can be checked for identity with Matches.
	/// </summary>
	internal readonly struct PlayerImpactRoute
	{
		private readonly DamageCallbackMono Receiver;

		private readonly DamageController Controller;

		private readonly UnityEngine.Object Owner;

		private readonly Il2CppSystem.Delegate NodeCallback;

		private readonly Il2CppSystem.Delegate OwnerCallback;

		private readonly int _receiverInstanceId;

		private readonly int _controllerInstanceId;

		private readonly int _ownerInstanceId;

		/// <summary>
		/// Null when Receiver is null or is not a DamageNode, since TryCast returns null on a
		/// failed cast.
		/// </summary>
		internal DamageNode DirectNode => ((Il2CppObjectBase)Receiver)?.TryCast<DamageNode>();

		/// <summary>
		/// Instance ids are read here, so receiver, controller and owner must all be non-null
		/// references.
		/// </summary>
		internal PlayerImpactRoute(DamageCallbackMono receiver, DamageController controller, UnityEngine.Object owner, Il2CppSystem.Delegate nodeCallback, Il2CppSystem.Delegate ownerCallback)
		{
			Receiver = receiver;
			Controller = controller;
			Owner = owner;
			NodeCallback = nodeCallback;
			OwnerCallback = ownerCallback;
			_receiverInstanceId = ((UnityEngine.Object)receiver).GetInstanceID();
			_controllerInstanceId = ((UnityEngine.Object)controller).GetInstanceID();
			_ownerInstanceId = owner.GetInstanceID();
		}

		/// <summary>
		/// The integer ids are compared first as a cheap filter, then object identity through
		/// SameBallisticObject, then both callbacks through SameImpactDelegate.
		/// </summary>
		internal bool Matches(PlayerImpactRoute other)
		{
			if (_receiverInstanceId == other._receiverInstanceId && _controllerInstanceId == other._controllerInstanceId && _ownerInstanceId == other._ownerInstanceId && global::Dortelio.Sons.ServerWorld.SameBallisticObject(Receiver, other.Receiver) && global::Dortelio.Sons.ServerWorld.SameBallisticObject(Controller, other.Controller) && global::Dortelio.Sons.ServerWorld.SameBallisticObject(Owner, other.Owner) && global::Dortelio.Sons.ServerWorld.SameImpactDelegate(NodeCallback, other.NodeCallback))
			{
				return global::Dortelio.Sons.ServerWorld.SameImpactDelegate(OwnerCallback, other.OwnerCallback);
			}
			return false;
		}
	}

	/// <summary>
	/// A DamageNodeFields snapshot bound to the context it was read in. The hit path sets Hit with
	/// a null MeleeRequest; the melee path does the reverse.
	/// </summary>
	internal sealed class DamageNodeObservation : DamageNodeFields
	{
		internal CollisionHit Hit { get; }

		internal MeleeImpactRequest MeleeRequest { get; }

		internal WorldRecordContext World { get; }

		internal PlayerHandle Binding { get; }

		internal int Frame { get; }

		private DamageNodeObservation(CollisionHit hit, MeleeImpactRequest meleeRequest, WorldRecordContext world, int frame, PlayerHandle binding, DamageNode node)
			: base(node, meleeRequest != null)
		{
			Hit = hit;
			MeleeRequest = meleeRequest;
			World = world;
			Binding = binding;
			Frame = frame;
		}

		/// <summary>
		/// The status steps through a ladder. A null node gives ReceiverUnsupported, a dead node or
		/// GameObject gives ReceiverUnavailable, and a null hit or binding or an invalid snapshot
		/// gives InvalidDamageNode. Node liveness is tested before the hit and binding arguments.
		/// </summary>
		internal static bool TryCapture(CollisionHit hit, PlayerHandle binding, DamageNode node, out DamageNodeObservation observation, out CollisionReadStatus status)
		{
			observation = null;
			status = CollisionReadStatus.ReceiverUnsupported;
			if ((object)node == null)
			{
				return false;
			}
			status = CollisionReadStatus.ReceiverUnavailable;
			if (!global::Dortelio.Sons.ServerWorld.LiveBallisticObject(node) || !global::Dortelio.Sons.ServerWorld.LiveBallisticObject(((Component)node).gameObject))
			{
				return false;
			}
			status = CollisionReadStatus.InvalidDamageNode;
			if (hit == null || binding == null)
			{
				return false;
			}
			// World and frame come from the hit, so the observation is tied to the moment the
			// collision was read.
			DamageNodeObservation damageNodeObservation = new DamageNodeObservation(hit, null, hit.World, hit.Frame, binding, node);
			// Rejects snapshots with a dangling reference or a non-finite float field.
			if (!damageNodeObservation.Valid())
			{
				return false;
			}
			observation = damageNodeObservation;
			status = CollisionReadStatus.Success;
			return true;
		}

		/// <summary>
		/// Same status ladder as TryCapture, but the context comes from the melee request. Passing
		/// a non-null request also makes the base constructor capture the melee multipliers.
		/// </summary>
		internal static bool TryCaptureMelee(MeleeImpactRequest request, PlayerHandle binding, DamageNode node, out DamageNodeObservation observation, out CollisionReadStatus status)
		{
			observation = null;
			status = CollisionReadStatus.ReceiverUnsupported;
			if ((object)node == null)
			{
				return false;
			}
			status = CollisionReadStatus.ReceiverUnavailable;
			if (!global::Dortelio.Sons.ServerWorld.LiveBallisticObject(node) || !global::Dortelio.Sons.ServerWorld.LiveBallisticObject(((Component)node).gameObject))
			{
				return false;
			}
			status = CollisionReadStatus.InvalidDamageNode;
			if (request == null || binding == null)
			{
				return false;
			}
			DamageNodeObservation damageNodeObservation = new DamageNodeObservation(null, request, request.World, request.Frame, binding, node);
			if (!damageNodeObservation.Valid())
			{
				return false;
			}
			observation = damageNodeObservation;
			status = CollisionReadStatus.Success;
			return true;
		}

		/// <summary>
		/// Cheap identity check first; then it re-reads every field from the live node under the
		/// same context and compares the full snapshot. Example: if the node took damage after
		/// capture, AppliedNodeDamage differs and the result is false.
		/// </summary>
		internal bool IsCurrent(DamageNode node)
		{
			if (!MatchesNode(node))
			{
				return false;
			}
			// Passing MeleeRequest through keeps the melee-settings presence the same as the
			// original, so MatchesFields does not fail on that alone.
			DamageNodeObservation other = new DamageNodeObservation(Hit, MeleeRequest, World, Frame, Binding, node);
			if (other.Valid())
			{
				return Matches(other);
			}
			return false;
		}

		/// <summary>
		/// Binding, world and node/GameObject identity only. Frame, hit and all mutable fields are
		/// ignored, unlike Matches.
		/// </summary>
		internal bool HasSameNodeIdentity(DamageNodeObservation other)
		{
			if (other != null && (object)Binding == (object)other.Binding && (object)World == (object)other.World)
			{
				return SameNode(other);
			}
			return false;
		}

		/// <summary>
		/// Context objects are compared by reference and the frame by value before any field
		/// comparison.
		/// </summary>
		internal bool Matches(DamageNodeObservation other)
		{
			if (other != null && (object)Hit == (object)other.Hit && (object)MeleeRequest == (object)other.MeleeRequest && (object)World == (object)other.World && (object)Binding == (object)other.Binding && Frame == other.Frame)
			{
				return MatchesFields(other);
			}
			return false;
		}
	}

	/// <summary>
	/// Flat copy of a DamageNode's references and scalar state, compared bitwise to detect any
	/// change between two reads.
	/// </summary>
	internal class DamageNodeFields
	{
		/// <summary>
		/// Remembers a Unity object by wrapper, native pointer and instance id. A null value is
		/// absent and counts as valid.
		/// </summary>
		private readonly struct UnityReference
		{
			private readonly UnityEngine.Object _value;

			private readonly nint _pointer;

			internal int InstanceId { get; }

			internal bool Present => (object)_value != null;

			/// <summary>
			/// A present value is valid only while it still passes the liveness check, has a
			/// nonzero pointer, keeps the captured pointer and reports the captured instance id. A
			/// value that was dead at capture stored pointer zero, so it stays invalid.
			/// </summary>
			internal bool Valid
			{
				get
				{
					if (!Present)
					{
						return true;
					}
					if (global::Dortelio.Sons.ServerWorld.LiveBallisticObject(_value) && _pointer != IntPtr.Zero && ((Il2CppObjectBase)_value).Pointer == _pointer)
					{
						return _value.GetInstanceID() == InstanceId;
					}
					return false;
				}
			}

			/// <summary>
			/// Pointer and id are read only from live objects; otherwise both are left zero.
			/// </summary>
			internal UnityReference(UnityEngine.Object value)
			{
				_value = value;
				bool live = global::Dortelio.Sons.ServerWorld.LiveBallisticObject(value);
				_pointer = (live ? ((Il2CppObjectBase)value).Pointer : IntPtr.Zero);
				InstanceId = (live ? value.GetInstanceID() : 0);
			}

			/// <summary>
			/// Checks a live object against the snapshot. A present snapshot needs the same pointer
			/// and id; an absent one needs current to be null.
			/// </summary>
			internal bool Matches(UnityEngine.Object current)
			{
				if (Valid)
				{
					if (Present)
					{
						if (global::Dortelio.Sons.ServerWorld.LiveBallisticObject(current) && ((Il2CppObjectBase)current).Pointer == _pointer)
						{
							return current.GetInstanceID() == InstanceId;
						}
						return false;
					}
					return (object)current == null;
				}
				return false;
			}

			/// <summary>
			/// Two absent references both hold pointer 0 and id 0, so they match each other.
			/// </summary>
			internal bool Matches(UnityReference other)
			{
				if (Valid && other.Valid && Present == other.Present && _pointer == other._pointer)
				{
					return InstanceId == other.InstanceId;
				}
				return false;
			}
		}

		/// <summary>
		/// Like UnityReference but for interop objects without instance ids; liveness is judged
		/// only by WasCollected and pointer equality.
		/// </summary>
		private readonly struct NativeReference
		{
			private readonly Il2CppObjectBase _value;

			private readonly nint _pointer;

			internal bool Present => (object)_value != null;

			internal bool Valid
			{
				get
				{
					if (Present)
					{
						if (!_value.WasCollected && _pointer != IntPtr.Zero)
						{
							return _value.Pointer == _pointer;
						}
						return false;
					}
					return true;
				}
			}

			internal NativeReference(Il2CppObjectBase value)
			{
				_value = value;
				// A collected value stores pointer zero, which makes Valid false for a present
				// value.
				_pointer = (((object)value != null && !value.WasCollected) ? value.Pointer : IntPtr.Zero);
			}

			internal bool Matches(NativeReference other)
			{
				if (Valid && other.Valid && Present == other.Present)
				{
					return _pointer == other._pointer;
				}
				return false;
			}
		}

		private readonly UnityReference _node;

		private readonly UnityReference _gameObject;

		private readonly UnityReference _parent;

		private readonly UnityReference _child;

		private readonly NativeReference _validation;

		private readonly NativeReference _break;

		private readonly NativeReference _block;

		private readonly NativeReference _dismember;

		private readonly NativeReference _teamType;

		internal int NodeInstanceId => _node.InstanceId;

		internal float ProjectileMultiplier { get; }

		internal MeleeNodeSettings MeleeSettings { get; }

		internal float AbsorptionRemaining { get; }

		internal bool UseBreak { get; }

		internal float BreakAmount { get; }

		internal float AppliedNodeDamage { get; }

		internal bool TakeDamageAfterBreak { get; }

		internal bool UpdateRemainingDamage { get; }

		internal bool IsBroken { get; }

		internal bool IsEnabled { get; }

		internal bool ActiveInHierarchy { get; }

		internal bool IsDodging { get; }

		internal bool IsParrying { get; }

		internal bool IsArmour { get; }

		internal bool CanBlock { get; }

		internal bool IsBlocking { get; }

		internal bool VerifyBlockDirection { get; }

		internal bool UsesTeamDamage { get; }

		internal float TeamDamageMultiplier { get; }

		internal bool HasParent => _parent.Present;

		internal bool HasChild => _child.Present;

		internal bool HasValidationOverride => _validation.Present;

		internal bool HasBreakCallback => _break.Present;

		internal bool HasBlockCallback => _block.Present;

		internal bool HasDismemberCallback => _dismember.Present;

		internal bool HasTeamStimuliType => _teamType.Present;

		internal int LastImpactId { get; }

		internal float LastImpactTime { get; }

		internal bool IsBaseDamageNode { get; }

		/// <summary>
		/// Reads node.gameObject directly, so node must be non-null. Callers check that before
		/// constructing.
		/// </summary>
		internal DamageNodeFields(DamageNode node, bool includeMeleeSettings)
		{
			_node = new UnityReference(node);
			GameObject gameObject = ((Component)node).gameObject;
			_gameObject = new UnityReference(gameObject);
			_parent = new UnityReference(node._parentDamageNode);
			_child = new UnityReference(node._childDamageNode);
			_validation = new NativeReference(((DamageCallbackMono)node)._impactValidateOverrideCallback);
			_break = new NativeReference(((DamageCallbackMono)node)._breakReceivers);
			_block = new NativeReference(((DamageCallbackMono)node)._blockReceivers);
			_dismember = new NativeReference(node._dismemberImpactReceivers);
			_teamType = new NativeReference(node._teamStimuliType);
			ProjectileMultiplier = node._damageMultiplierProjectile;
			// Left null when not requested. Valid and SameMeleeSettings treat null as a legitimate
			// state.
			if (includeMeleeSettings)
			{
				MeleeSettings = new MeleeNodeSettings(node._damageMultiplierBlunt, node._damageMultiplierSharp, node._damageMultiplierBlocking);
			}
			AbsorptionRemaining = node._damageAbsorptionAmount;
			UseBreak = node._useBreak;
			BreakAmount = node._breakAmount;
			AppliedNodeDamage = node._currentAppliedNodeDamage;
			TakeDamageAfterBreak = node._takeDamageAfterBreak;
			UpdateRemainingDamage = node._updateImpactDamage;
			IsBroken = node._isBroken;
			IsEnabled = ((Behaviour)node).enabled;
			ActiveInHierarchy = gameObject.activeInHierarchy;
			IsDodging = node._isDodging;
			IsParrying = node._isParrying;
			IsArmour = node._isArmour;
			CanBlock = node._canBlock;
			IsBlocking = node._isBlocking;
			VerifyBlockDirection = node._verifyBlockDirection;
			UsesTeamDamage = node._useTeamDamage;
			TeamDamageMultiplier = node._teamDamageMultiplier;
			LastImpactId = node._lastImpactId;
			LastImpactTime = node._lastImpactTime;
			// True only when the runtime interop type is exactly DamageNode; a derived type yields
			// false.
			IsBaseDamageNode = ((Il2CppObjectBase)((Il2CppSystem.Object)node).GetIl2CppType()).Pointer == ((Il2CppObjectBase)Il2CppType.Of<DamageNode>()).Pointer;
		}

		/// <summary>
		/// Node and GameObject must be present and every reference still valid. Every float must be
		/// finite, including the melee multipliers when they were captured. LastImpactId is an int
		/// and needs no range check.
		/// </summary>
		internal bool Valid()
		{
			if (_node.Present && _gameObject.Present && _node.Valid && _gameObject.Valid && _parent.Valid && _child.Valid && _validation.Valid && _break.Valid && _block.Valid && _dismember.Valid && _teamType.Valid && float.IsFinite(ProjectileMultiplier) && float.IsFinite(AbsorptionRemaining) && float.IsFinite(BreakAmount) && float.IsFinite(AppliedNodeDamage) && float.IsFinite(TeamDamageMultiplier) && float.IsFinite(LastImpactTime))
			{
				if (MeleeSettings != null)
				{
					if (float.IsFinite(MeleeSettings.BluntMultiplier) && float.IsFinite(MeleeSettings.SharpMultiplier))
					{
						return float.IsFinite(MeleeSettings.BlockingMultiplier);
					}
					return false;
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Identity only: the live node and its GameObject must be the captured objects. No field
		/// values are compared.
		/// </summary>
		internal bool MatchesNode(DamageNode node)
		{
			if (_node.Matches((UnityEngine.Object)node))
			{
				return _gameObject.Matches((UnityEngine.Object)((Component)node).gameObject);
			}
			return false;
		}

		/// <summary>
		/// Requires this side to hold a node and GameObject; Matches then also requires the other
		/// side to be valid with the same pointers and ids.
		/// </summary>
		internal bool SameNode(DamageNodeFields other)
		{
			if (_node.Present && _gameObject.Present && _node.Matches(other._node))
			{
				return _gameObject.Matches(other._gameObject);
			}
			return false;
		}

		/// <summary>
		/// Every reference, bool and int must be equal, and every float bit-identical. The melee
		/// settings must be both absent or bitwise equal, and the exact-type flag must agree.
		/// </summary>
		internal bool MatchesFields(DamageNodeFields other)
		{
			if (other == null)
			{
				return false;
			}
			if (_node.Matches(other._node) && _gameObject.Matches(other._gameObject) && _parent.Matches(other._parent) && _child.Matches(other._child) && _validation.Matches(other._validation) && _break.Matches(other._break) && _block.Matches(other._block) && _dismember.Matches(other._dismember) && _teamType.Matches(other._teamType) && SameBits(ProjectileMultiplier, other.ProjectileMultiplier) && SameMeleeSettings(MeleeSettings, other.MeleeSettings) && SameBits(AbsorptionRemaining, other.AbsorptionRemaining) && UseBreak == other.UseBreak && SameBits(BreakAmount, other.BreakAmount) && SameBits(AppliedNodeDamage, other.AppliedNodeDamage) && TakeDamageAfterBreak == other.TakeDamageAfterBreak && UpdateRemainingDamage == other.UpdateRemainingDamage && IsBroken == other.IsBroken && IsEnabled == other.IsEnabled && ActiveInHierarchy == other.ActiveInHierarchy && IsDodging == other.IsDodging && IsParrying == other.IsParrying && IsArmour == other.IsArmour && CanBlock == other.CanBlock && IsBlocking == other.IsBlocking && VerifyBlockDirection == other.VerifyBlockDirection && UsesTeamDamage == other.UsesTeamDamage && SameBits(TeamDamageMultiplier, other.TeamDamageMultiplier) && LastImpactId == other.LastImpactId && SameBits(LastImpactTime, other.LastImpactTime))
			{
				return IsBaseDamageNode == other.IsBaseDamageNode;
			}
			return false;
		}

		/// <summary>
		/// Same bitwise rule as SameFloat: -0f differs from 0f.
		/// </summary>
		private static bool SameBits(float left, float right)
		{
			return BitConverter.SingleToInt32Bits(left) == BitConverter.SingleToInt32Bits(right);
		}

		/// <summary>
		/// A null on one side matches only a null on the other.
		/// </summary>
		private static bool SameMeleeSettings(MeleeNodeSettings left, MeleeNodeSettings right)
		{
			if (left != null)
			{
				if (right != null && SameBits(left.BluntMultiplier, right.BluntMultiplier) && SameBits(left.SharpMultiplier, right.SharpMultiplier))
				{
					return SameBits(left.BlockingMultiplier, right.BlockingMultiplier);
				}
				return false;
			}
			return right == null;
		}
	}

	/// <summary>
	/// Value type over connection, transport and player pointers, connection and network ids, and a
	/// flag. Equality, hashing and text cover all six fields.
	/// </summary>
	private readonly struct RangeBinding : IEquatable<RangeBinding>
	{
		private readonly nint _connectionPointer;

		private readonly uint _connectionId;

		private readonly nint _transportPointer;

		private readonly nint _playerPointer;

		private readonly ulong _playerNetworkId;

		private readonly bool _dedicatedIdentity;

		/// <summary>
		/// init accessors allow the fields to be set only during construction or an object
		/// initializer.
		/// </summary>
		public nint ConnectionPointer
		{
			get
			{
				return _connectionPointer;
			}
			init
			{
				_connectionPointer = value;
			}
		}

		public uint ConnectionId
		{
			get
			{
				return _connectionId;
			}
			init
			{
				_connectionId = value;
			}
		}

		public ulong PlayerNetworkId
		{
			get
			{
				return _playerNetworkId;
			}
			init
			{
				_playerNetworkId = value;
			}
		}

		public bool DedicatedIdentity
		{
			get
			{
				return _dedicatedIdentity;
			}
			init
			{
				_dedicatedIdentity = value;
			}
		}

		public nint TransportPointer
		{
			get
			{
				return _transportPointer;
			}
			init
			{
				_transportPointer = value;
			}
		}

		public nint PlayerPointer
		{
			get
			{
				return _playerPointer;
			}
			init
			{
				_playerPointer = value;
			}
		}

		/// <summary>
		/// Produces text of the form "RangeBinding { ConnectionPointer = 0, ..., DedicatedIdentity
		/// = False }".
		/// </summary>
		public override string ToString()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("RangeBinding");
			stringBuilder.Append(" { ");
			// PrintMembers always returns true, so a space always precedes the closing brace.
			if (PrintMembers(stringBuilder))
			{
				stringBuilder.Append(' ');
			}
			stringBuilder.Append('}');
			return stringBuilder.ToString();
		}

		private bool PrintMembers(StringBuilder builder)
		{
			builder.Append("ConnectionPointer = ");
			builder.Append(ConnectionPointer);
			builder.Append(", ConnectionId = ");
			builder.Append(ConnectionId);
			builder.Append(", TransportPointer = ");
			builder.Append(TransportPointer);
			builder.Append(", PlayerPointer = ");
			builder.Append(PlayerPointer);
			builder.Append(", PlayerNetworkId = ");
			builder.Append(PlayerNetworkId);
			builder.Append(", DedicatedIdentity = ");
			builder.Append(DedicatedIdentity);
			return true;
		}

		public static bool operator !=(RangeBinding left, RangeBinding right)
		{
			return !(left == right);
		}

		public static bool operator ==(RangeBinding left, RangeBinding right)
		{
			return left.Equals(right);
		}

		public override int GetHashCode()
		{
			// Combines all six fields in declaration order with the multiplier -1521134295, so
			// equal values under Equals give equal hashes.
			return ((((EqualityComparer<nint>.Default.GetHashCode(_connectionPointer) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(_connectionId)) * -1521134295 + EqualityComparer<nint>.Default.GetHashCode(_transportPointer)) * -1521134295 + EqualityComparer<nint>.Default.GetHashCode(_playerPointer)) * -1521134295 + EqualityComparer<ulong>.Default.GetHashCode(_playerNetworkId)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(_dedicatedIdentity);
		}

		public override bool Equals(object obj)
		{
			if (obj is RangeBinding)
			{
				return Equals((RangeBinding)obj);
			}
			return false;
		}

		/// <summary>
		/// Field-by-field equality over all six fields; two default instances are equal.
		/// </summary>
		public bool Equals(RangeBinding other)
		{
			if (EqualityComparer<nint>.Default.Equals(_connectionPointer, other._connectionPointer) && EqualityComparer<uint>.Default.Equals(_connectionId, other._connectionId) && EqualityComparer<nint>.Default.Equals(_transportPointer, other._transportPointer) && EqualityComparer<nint>.Default.Equals(_playerPointer, other._playerPointer) && EqualityComparer<ulong>.Default.Equals(_playerNetworkId, other._playerNetworkId))
			{
				return EqualityComparer<bool>.Default.Equals(_dedicatedIdentity, other._dedicatedIdentity);
			}
			return false;
		}

		/// <summary>
		/// Outputs follow the constructor's parameter order, so positional deconstruction and
		/// reconstruction round-trip.
		/// </summary>
		public void Deconstruct(out nint ConnectionPointer, out uint ConnectionId, out nint TransportPointer, out nint PlayerPointer, out ulong PlayerNetworkId, out bool DedicatedIdentity)
		{
			ConnectionPointer = this.ConnectionPointer;
			ConnectionId = this.ConnectionId;
			TransportPointer = this.TransportPointer;
			PlayerPointer = this.PlayerPointer;
			PlayerNetworkId = this.PlayerNetworkId;
			DedicatedIdentity = this.DedicatedIdentity;
		}

		public RangeBinding(nint ConnectionPointer, uint ConnectionId, nint TransportPointer, nint PlayerPointer, ulong PlayerNetworkId, bool DedicatedIdentity)
		{
			_connectionPointer = ConnectionPointer;
			_connectionId = ConnectionId;
			_transportPointer = TransportPointer;
			_playerPointer = PlayerPointer;
			_playerNetworkId = PlayerNetworkId;
			_dedicatedIdentity = DedicatedIdentity;
		}
	}

	private readonly partial record struct PlacementTransformFrame : IEquatable<PlacementTransformFrame>
	{
		/// <summary>
		/// Two native pointers are held together with a transform matrix and rotation.
		/// </summary>
		private readonly nint _firstPointer;

		private readonly nint _secondPointer;

		private readonly System.Numerics.Matrix4x4 _matrix;

		private readonly System.Numerics.Quaternion _rotation;
	}
}
