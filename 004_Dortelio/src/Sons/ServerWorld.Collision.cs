#if !DORTELIO_SERVER_TOOLS
using System;
using System.Numerics;
using Bolt;
using UdpKit;
using UnityEngine;
using Ballistics;
using TheForest.Utils;
using Sons.Input;
using PathologicalGames;

namespace Dortelio.Sons;

public static partial class ServerWorld
{
	public static bool TryTraceBallisticExit(System.Numerics.Vector3 currentPosition, System.Numerics.Vector3 nextPosition,
		ReadOnlySpan<BallisticSurface> surfaces, int layerMask, CollisionTriggers triggers,
		out CollisionHit hit, out int surfaceIndex, out CollisionReadStatus status)
	{
		hit = null;
		surfaceIndex = -1;
		status = CollisionReadStatus.Unavailable;
		bool locked = false;
		try
		{
			if (!TryCollisionContext(out var world, out int attempt, out status))
				return false;
			if (surfaces.Length == 0 || surfaces.Length > MaximumRetainedBallisticSurfaces || layerMask == 0 ||
				(triggers != CollisionTriggers.Ignore && triggers != CollisionTriggers.Collide) ||
				!TrySegment(nextPosition, currentPosition, out var segment, out float maxDistance))
			{
				status = CollisionReadStatus.InvalidQuery;
				return false;
			}
			if (!ReserveCollisionRead(world, attempt, out status))
				return false;
			_collisionReading = locked = true;
			if (!CurrentBallisticSurfaces(surfaces, world, out status))
				return false;
			if (!_collisionSynced)
			{
				if (!Physics.autoSyncTransforms)
					Physics.SyncTransforms();
				_collisionSynced = true;
			}
			var scene = Physics.defaultPhysicsScene;
			if (!scene.IsValid())
				return CollisionUnavailable(out status);
			_ballisticExitHits ??= new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit>(MaximumBallisticExitHits);
			int count = scene.Raycast(new UnityEngine.Vector3(nextPosition.X, nextPosition.Y, nextPosition.Z),
				segment, _ballisticExitHits, maxDistance, layerMask,
				triggers == CollisionTriggers.Collide ? QueryTriggerInteraction.Collide :
				QueryTriggerInteraction.Ignore);
			if (count < 0 || count > MaximumBallisticExitHits)
			{
				status = CollisionReadStatus.Failed;
				return false;
			}
			if (count == MaximumBallisticExitHits)
			{
				status = CollisionReadStatus.BufferFull;
				return false;
			}
			if (!CollisionContextCurrent(world, attempt))
			{
				status = CollisionReadStatus.StaleHit;
				return false;
			}
			if (!CurrentBallisticSurfaces(surfaces, world, out status))
				return false;
			float earliest = 0f;
			int earliestIndex = -1;
			int earliestSurface = -1;
			for (int index = 0; index < count; index++)
			{
				RaycastHit value = _ballisticExitHits[index];
				float distance = value.distance;
				Transform transform = value.transform;
				if (!float.IsFinite(distance) || distance < 0f || distance > maxDistance ||
					!Finite(value.point) || !Finite(value.normal) || !LiveCollider(value.collider) ||
					!LiveBallisticObject(transform))
					return CollisionChanged(out status);
				if (distance <= earliest)
					continue;
				int boundSurface = -1;
				for (int candidate = surfaces.Length - 1; candidate >= 0; candidate--)
				{
					CollisionHit entry = surfaces[candidate].EntryHit;
					if (SameBallisticObject(transform, entry.SurfaceTransform) &&
						transform.GetInstanceID() == entry.SurfaceTransformInstanceId)
						boundSurface = candidate;
				}
				if (boundSurface >= 0)
				{
					earliest = distance;
					earliestIndex = index;
					earliestSurface = boundSurface;
				}
			}
			if (!CollisionContextCurrent(world, attempt))
			{
				status = CollisionReadStatus.StaleHit;
				return false;
			}
			if (!CurrentBallisticSurfaces(surfaces, world, out status))
				return false;
			if (!CollisionContextCurrent(world, attempt))
			{
				status = CollisionReadStatus.StaleHit;
				return false;
			}
			if (earliestIndex < 0)
			{
				status = CollisionReadStatus.Miss;
				return true;
			}
			if (!TryCreateCollisionHit(world, attempt, nextPosition, currentPosition, layerMask,
				triggers, _ballisticExitHits[earliestIndex], maxDistance, out var exitHit, out status))
				return false;
			if (!CurrentBallisticSurfaces(surfaces, world, out status))
				return false;
			if (!CollisionContextCurrent(world, attempt) || !SameCollision(exitHit))
				return CollisionChanged(out status);
			hit = exitHit;
			surfaceIndex = earliestSurface;
			status = CollisionReadStatus.Success;
			return true;
		}
		catch (Exception exception)
		{
			status = CollisionReadStatus.Failed;
			ReportFailure(exception);
			return false;
		}
		finally
		{
			if (locked)
				_collisionReading = false;
		}
	}

	private static bool CurrentBallisticSurfaces(ReadOnlySpan<BallisticSurface> surfaces, WorldRecordContext world,
		out CollisionReadStatus status)
	{
		status = CollisionReadStatus.StaleHit;
		foreach (var surface in surfaces)
		{
			if (surface == null || !ReferenceEquals(world, surface.EntryHit.World))
				return false;
			if (!SameBallisticSurface(surface))
				return CollisionChanged(out status);
		}
		status = CollisionReadStatus.Success;
		return true;
	}

	private static bool SameBallisticSurface(BallisticSurface surface)
	{
		if (!SameCollision(surface.EntryHit) ||
			!LiveBallisticObject(surface.Material) ||
			surface.Material.GetInstanceID() != surface.MaterialInstanceId)
			return false;
		BallisticObject owner = surface.BallisticObject;
		return !surface.HasBallisticObject || (LiveBallisticObject(owner) &&
			owner.GetInstanceID() == surface.BallisticObjectInstanceId &&
			SameBallisticObject(owner.transform, surface.EntryHit.SurfaceTransform));
	}

	private static bool ValidBallisticMaterial(BallisticMaterial value) =>
		float.IsFinite(value.EnergyLossPerUnit) &&
		float.IsFinite(value.Spread) &&
		float.IsFinite(value.SpreadRicochet) &&
		float.IsFinite(value.RicochetProbabilityMin) &&
		float.IsFinite(value.RicochetProbabilityMax) &&
		float.IsFinite(value.Bounciness);

	public static bool TryReadBallisticImpactSound(BallisticSurface surface,
		out BallisticImpactSound sound, out CollisionReadStatus status)
	{
		sound = BallisticImpactSound.None;
		status = CollisionReadStatus.Unavailable;
		bool locked = false;
		try
		{
			if (!TryCollisionContext(out var world, out int attempt, out status))
				return false;
			if (surface == null || !ReferenceEquals(world, surface.EntryHit.World))
			{
				status = CollisionReadStatus.StaleHit;
				return false;
			}
			if (!ReserveCollisionRead(world, attempt, out status))
				return false;
			_collisionReading = locked = true;
			if (!SameBallisticSurface(surface))
				return CollisionChanged(out status);
			var material = surface.Material;
			bool doNotSpawn = material.doNotTriggerSpawningOfProjectileImpactObjects;
			var impactSource = material.impactObject;
			IntPtr impactPointer = impactSource == null ? IntPtr.Zero : impactSource.Pointer;
			bool liveImpact = LiveBallisticObject(impactSource);
			int impactInstanceId = liveImpact ? impactSource.GetInstanceID() : 0;
			var projectileImpact = liveImpact ? impactSource.TryCast<ProjectileImpactObject>() : null;
			bool liveProjectileImpact = LiveBallisticObject(projectileImpact);
			bool enabled = false;
			string audio = null;
			int replicationType = 0;
			if (liveProjectileImpact)
			{
				if (projectileImpact.Pointer != impactPointer ||
					projectileImpact.GetInstanceID() != impactInstanceId)
					return CollisionChanged(out status);
				enabled = projectileImpact.enabled;
				audio = projectileImpact._impactAudioEvent;
				replicationType = (int)projectileImpact._impactReplicationType;
			}
			var classified = BallisticImpactSound.None;
			if (!doNotSpawn && liveProjectileImpact && enabled)
			{
				if (replicationType == 9 &&
					string.Equals(audio, "event:/SotF Events/Combat/Bullets/bullet_impact_generic",
						StringComparison.Ordinal))
					classified = BallisticImpactSound.HardSurface;
				else if (replicationType == 10 &&
					string.Equals(audio, "event:/SotF Events/Combat/Bullets/bullet_impact_body",
						StringComparison.Ordinal))
					classified = BallisticImpactSound.Flesh;
				else if (replicationType == 5 &&
					string.Equals(audio, "event:/SotF Events/Combat/Bullets/bullet_dirt_impact",
						StringComparison.Ordinal))
					classified = BallisticImpactSound.Wood;
			}
			if (!CollisionContextCurrent(world, attempt) || !SameBallisticSurface(surface))
				return CollisionChanged(out status);
			var currentImpact = material.impactObject;
			IntPtr currentPointer = currentImpact == null ? IntPtr.Zero : currentImpact.Pointer;
			bool currentLive = LiveBallisticObject(currentImpact);
			if (currentPointer != impactPointer || currentLive != liveImpact ||
				(currentLive && currentImpact.GetInstanceID() != impactInstanceId) ||
				material.doNotTriggerSpawningOfProjectileImpactObjects != doNotSpawn)
				return CollisionChanged(out status);
			var currentProjectile = currentLive ? currentImpact.TryCast<ProjectileImpactObject>() : null;
			if (LiveBallisticObject(currentProjectile) != liveProjectileImpact)
				return CollisionChanged(out status);
			if (liveProjectileImpact && (currentProjectile.Pointer != impactPointer ||
				currentProjectile.GetInstanceID() != impactInstanceId ||
				currentProjectile.enabled != enabled ||
				!string.Equals(currentProjectile._impactAudioEvent, audio, StringComparison.Ordinal) ||
				(int)currentProjectile._impactReplicationType != replicationType))
				return CollisionChanged(out status);
			if (!CollisionContextCurrent(world, attempt) || !SameBallisticSurface(surface))
				return CollisionChanged(out status);
			sound = classified;
			status = CollisionReadStatus.Success;
			return true;
		}
		catch (Exception exception)
		{
			status = CollisionReadStatus.Failed;
			ReportFailure(exception);
			return false;
		}
		finally
		{
			if (locked)
				_collisionReading = false;
		}
	}

	public static bool TryReadPlayerLife(PlayerHandle binding, out PlayerLifeSnapshot snapshot,
		out WorldReadStatus status)
	{
		snapshot = null;
		try
		{
			if (!TryValidatePlayerBinding(binding, out status))
				return false;
			IPlayerState state = binding.Player.GetState<IPlayerState>();
			if (state == null || state.WasCollected)
			{
				status = WorldReadStatus.PlayerStateUnavailable;
				return false;
			}
			int dying = state.Dying;
			int view = state.CurrentView;
			int tiedUp = state.TiedUpState;
			EntitySnapshot entity;
			if (!TryReadPlayerBinding(binding, out entity, out status))
				return false;
			IPlayerState finalState = binding.Player.GetState<IPlayerState>();
			if (state.WasCollected || finalState == null || finalState.WasCollected ||
				finalState.Pointer != state.Pointer)
			{
				status = WorldReadStatus.PlayerStateUnavailable;
				return false;
			}
			snapshot = new PlayerLifeSnapshot(binding, entity, dying, view, tiedUp);
			status = WorldReadStatus.Success;
			return true;
		}
		catch (Exception exception)
		{
			RetireEndedPlayerBinding(binding);
			status = WorldReadStatus.Failed;
			ReportFailure(exception);
			return false;
		}
	}

	/// <summary>
	/// The expected identity is the session's; the player's network id is known only once a range
	/// check has run on an unchanged binding.
	/// </summary>
	private static NativeRangeResult RangeResult(NativeRangeStatus status, ServerSession session,
		ulong? playerNetworkId = null) =>
		new(status, session, session?.RegisteredSteamId ?? 0, playerNetworkId, null);

	public static NativeRangeResult ValidatePositionRange(ServerSession session, ulong expectedSteamId,
		System.Numerics.Vector3 worldPosition, int maxDistance)
	{
		if (expectedSteamId == 0 || maxDistance < 0)
			return RangeResult(NativeRangeStatus.InvalidArgument, session);
		if (!float.IsFinite(worldPosition.X) || !float.IsFinite(worldPosition.Y) ||
			!float.IsFinite(worldPosition.Z))
			return RangeResult(NativeRangeStatus.NonFinitePosition, session);
		try
		{
			var sourceStatus = CaptureRangeSource(session, expectedSteamId, out var first, out var connection);
			if (sourceStatus.HasValue)
				return RangeResult(sourceStatus.Value, session);
			bool within = CoopServerCallbacks.ValidateEvent(
				new UnityEngine.Vector3(worldPosition.X, worldPosition.Y, worldPosition.Z),
				connection, maxDistance);
			sourceStatus = CaptureRangeSource(session, expectedSteamId, out var second, out _);
			if (sourceStatus.HasValue)
				return RangeResult(sourceStatus.Value, session);
			if (first != second)
				return RangeResult(NativeRangeStatus.BindingChanged, session);
			return RangeResult(within ? NativeRangeStatus.Accepted : NativeRangeStatus.Rejected,
				session, first.PlayerNetworkId);
		}
		catch (Exception exception)
		{
			ReportFailure(exception);
			return RangeResult(NativeRangeStatus.Failed, session);
		}

		// The position check has no target; the expected Steam id is the caller's.
		NativeRangeResult RangeResult(NativeRangeStatus status, ServerSession? source, ulong? playerNetworkId = null) =>
			new(status, source, expectedSteamId, playerNetworkId, null);
	}

	public static NativeRangeResult ValidateStructureHitRange(ServerSession session, ulong expectedSteamId,
		ulong targetNetworkId, float maxDistance)
	{
		if (expectedSteamId == 0 || targetNetworkId == 0 || !float.IsFinite(maxDistance) ||
			maxDistance < 0f)
			return RangeResult(NativeRangeStatus.InvalidArgument, session);
		try
		{
			var status = CaptureRangeSource(session, expectedSteamId, out var first, out var connection);
			if (status.HasValue)
				return RangeResult(status.Value, session);
			status = CaptureRangeTarget(targetNetworkId, out var target);
			if (status.HasValue)
				return RangeResult(status.Value, session);
			IntPtr targetPointer = target.Pointer;
			bool within = CoopServerCallbacks.ValidateStructureHitEvent(target, connection,
				maxDistance, out var compressedOrigin);
			status = CaptureRangeSource(session, expectedSteamId, out var second, out _);
			if (status.HasValue)
				return RangeResult(status.Value, session);
			if (first != second)
				return RangeResult(NativeRangeStatus.BindingChanged, session);
			if (!IsLiveRangeEntity(compressedOrigin) ||
				compressedOrigin.Pointer != first.PlayerPointer ||
				compressedOrigin.networkId.PackedValue != first.PlayerNetworkId)
				return RangeResult(NativeRangeStatus.NativePlayerMismatch, session);
			status = CaptureRangeTarget(targetNetworkId, out var currentTarget);
			if (status.HasValue)
				return RangeResult(status.Value, session);
			if (currentTarget.Pointer != targetPointer)
				return RangeResult(NativeRangeStatus.BindingChanged, session);
			return RangeResult(within ? NativeRangeStatus.Accepted : NativeRangeStatus.Rejected,
				session, first.PlayerNetworkId);
		}
		catch (Exception exception)
		{
			ReportFailure(exception);
			return RangeResult(NativeRangeStatus.Failed, session);
		}

		NativeRangeResult RangeResult(NativeRangeStatus status, ServerSession? source, ulong? playerNetworkId = null) =>
			new(status, source, expectedSteamId, playerNetworkId, targetNetworkId);
	}

	private static NativeRangeStatus? CaptureRangeSource(ServerSession session, ulong expectedSteamId,
		out RangeBinding binding, out BoltConnection connection)
	{
		binding = default;
		connection = null;
		switch (CheckContext())
		{
			case WorldReadStatus.Success: break;
			case WorldReadStatus.WrongThread: return NativeRangeStatus.WrongThread;
			case WorldReadStatus.NotServer: return NativeRangeStatus.NotServer;
			default: return NativeRangeStatus.Unavailable;
		}
		connection = ServerSessions.ResolveCurrent(session);
		if (connection == null)
			return ServerSessions.HooksInstalled ? NativeRangeStatus.SessionUnavailable : NativeRangeStatus.Unavailable;
		IntPtr connectionPointer = connection.Pointer;
		uint connectionId = connection.ConnectionId;
		var udp = connection._udp;
		if (udp == null || udp.WasCollected || !udp.IsConnected)
			return NativeRangeStatus.TransportUnavailable;
		bool dedicated = global::Sons.Multiplayer.GameServerManager.IsDedicatedServer;
		ulong steam;
		if (dedicated)
		{
			Steamworks.CSteamID registered = default;
			if (!global::Sons.Multiplayer.GameServerManager.GetRegisteredClient(connection, ref registered))
				return NativeRangeStatus.IdentityUnavailable;
			steam = registered.m_SteamID;
		}
		else steam = global::Sons.Multiplayer.MultiplayerUtilities.GetSteamId(connection);
		if (steam == 0 || steam != expectedSteamId)
			return NativeRangeStatus.IdentityUnavailable;
		var player = global::Sons.Multiplayer.MultiplayerUtilities.GetEntityFromBoltConnectionForServer(connection);
		if (!MatchesPlayerSession(player, connection, session))
			return NativeRangeStatus.PlayerUnavailable;
		IntPtr playerPointer = player.Pointer;
		ulong playerId = player.networkId.PackedValue;
		if (playerId == 0)
			return NativeRangeStatus.PlayerUnavailable;
		var userData = connection.UserData;
		var native = userData == null || userData.WasCollected ? null : userData.TryCast<BoltEntity>();
		if (!IsLiveRangeEntity(native) || native.Pointer != playerPointer ||
			native.networkId.PackedValue != playerId)
			return NativeRangeStatus.NativePlayerMismatch;
		var playerPosition = CheckRangePosition(player, NativeRangeStatus.PlayerUnavailable);
		if (playerPosition.HasValue)
			return playerPosition;
		binding = new RangeBinding(connectionPointer, connectionId, udp.Pointer, playerPointer,
			playerId, dedicated);
		return null;
	}

	private static NativeRangeStatus? CaptureRangeTarget(ulong networkId, out BoltEntity target)
	{
		target = BoltNetwork.FindEntity(new Bolt.NetworkId(networkId));
		if (!IsLiveRangeEntity(target) || target.networkId.PackedValue != networkId)
			return NativeRangeStatus.TargetUnavailable;
		return CheckRangePosition(target, NativeRangeStatus.TargetUnavailable);
	}

	private static bool IsLiveRangeEntity(BoltEntity entity) =>
		entity != null && !entity.WasCollected && entity && entity.isAttached;

	private static NativeRangeStatus? CheckRangePosition(BoltEntity entity, NativeRangeStatus unavailable)
	{
		var transform = entity.transform;
		if (transform == null || transform.WasCollected || !transform)
			return unavailable;
		var position = transform.position;
		return float.IsFinite(position.x) && float.IsFinite(position.y) && float.IsFinite(position.z)
			? null : NativeRangeStatus.NonFinitePosition;
	}

	public static bool TryResolveBlueprintPose(BlueprintPlacementRequest request,
		out BlueprintPoseSnapshot snapshot, out PlacementReadStatus status)
	{
		snapshot = null;
		try
		{
			status = CheckPlacementContext(request);
			if (status != PlacementReadStatus.Success)
				return false;
			var position = request.RequestedPosition;
			var rotation = request.RequestedRotation;
			if (!IsFinitePlacementPose(position, rotation))
			{
				status = PlacementReadStatus.NonFinitePose;
				return false;
			}
			ulong parentId = request.RequestedParentNetworkId;
			if (parentId != 0)
			{
				status = CaptureBlueprintParent(parentId, out var parent, out var before);
				if (status != PlacementReadStatus.Success)
					return false;
				var worldPosition = parent.TransformPoint(new UnityEngine.Vector3(
					position.X, position.Y, position.Z));
				var worldRotation = new UnityEngine.Quaternion(before.Rotation.X, before.Rotation.Y,
					before.Rotation.Z, before.Rotation.W) * new UnityEngine.Quaternion(
					rotation.X, rotation.Y, rotation.Z, rotation.W);
				position = new System.Numerics.Vector3(worldPosition.x, worldPosition.y, worldPosition.z);
				rotation = new System.Numerics.Quaternion(worldRotation.x, worldRotation.y,
					worldRotation.z, worldRotation.w);
				status = CaptureBlueprintParent(parentId, out var after, out var afterFrame);
				if (status != PlacementReadStatus.Success)
					return false;
				if (before != afterFrame)
				{
					status = PlacementReadStatus.ParentChanged;
					return false;
				}
				if (!IsFinitePlacementPose(position, rotation))
				{
					status = PlacementReadStatus.NonFinitePose;
					return false;
				}
			}
			snapshot = new BlueprintPoseSnapshot(position, rotation, parentId);
			status = PlacementReadStatus.Success;
			return true;
		}
		catch (Exception exception)
		{
			status = PlacementReadStatus.Failed;
			ReportFailure(exception);
			return false;
		}
	}

	private static PlacementReadStatus CaptureBlueprintParent(ulong networkId, out Transform transform,
		out PlacementTransformFrame frame)
	{
		transform = null;
		frame = default;
		var entity = BoltNetwork.FindEntity(new Bolt.NetworkId(networkId));
		if (entity == null || entity.WasCollected || !entity || !entity.isAttached ||
			entity.networkId.PackedValue != networkId)
			return PlacementReadStatus.ParentUnavailable;
		transform = entity.transform;
		return CapturePlacementTransform(entity.Pointer, transform, out frame);
	}

	private static PlacementReadStatus CheckPlacementContext(ConstructionRequest request)
	{
		switch (CheckContext())
		{
			case WorldReadStatus.Success: break;
			case WorldReadStatus.WrongThread: return PlacementReadStatus.WrongThread;
			case WorldReadStatus.NotServer: return PlacementReadStatus.NotServer;
			default: return PlacementReadStatus.Unavailable;
		}
		if (request == null)
			return PlacementReadStatus.InvalidRequest;
		if (!request.IsDispatchOpen)
			return PlacementReadStatus.RequestClosed;
		return PlacementReadStatus.Success;
	}

	private static PlacementReadStatus CapturePlacementTransform(IntPtr ownerPointer,
		Transform transform, out PlacementTransformFrame frame)
	{
		frame = default;
		if (transform == null || transform.WasCollected || !transform)
			return PlacementReadStatus.ParentUnavailable;
		var matrix = transform.localToWorldMatrix;
		var value = new System.Numerics.Matrix4x4(
			matrix.m00, matrix.m01, matrix.m02, matrix.m03,
			matrix.m10, matrix.m11, matrix.m12, matrix.m13,
			matrix.m20, matrix.m21, matrix.m22, matrix.m23,
			matrix.m30, matrix.m31, matrix.m32, matrix.m33);
		var rotation = transform.rotation;
		var rotationValue = new System.Numerics.Quaternion(rotation.x, rotation.y,
			rotation.z, rotation.w);
		if (!IsFinitePlacementMatrix(value) ||
			!IsFinitePlacementPose(System.Numerics.Vector3.Zero, rotationValue))
			return PlacementReadStatus.NonFinitePose;
		frame = new PlacementTransformFrame(ownerPointer, transform.Pointer, value, rotationValue);
		return PlacementReadStatus.Success;
	}

	private static bool IsFinitePlacementPose(System.Numerics.Vector3 position,
		System.Numerics.Quaternion rotation) =>
		float.IsFinite(position.X) && float.IsFinite(position.Y) && float.IsFinite(position.Z) &&
		float.IsFinite(rotation.X) && float.IsFinite(rotation.Y) &&
		float.IsFinite(rotation.Z) && float.IsFinite(rotation.W);

	private static bool IsFinitePlacementMatrix(System.Numerics.Matrix4x4 value) =>
		float.IsFinite(value.M11) && float.IsFinite(value.M12) && float.IsFinite(value.M13) && float.IsFinite(value.M14) &&
		float.IsFinite(value.M21) && float.IsFinite(value.M22) && float.IsFinite(value.M23) && float.IsFinite(value.M24) &&
		float.IsFinite(value.M31) && float.IsFinite(value.M32) && float.IsFinite(value.M33) && float.IsFinite(value.M34) &&
		float.IsFinite(value.M41) && float.IsFinite(value.M42) && float.IsFinite(value.M43) && float.IsFinite(value.M44);
}
#endif
