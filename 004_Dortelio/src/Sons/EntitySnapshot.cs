/*
 * Defines the result objects that server-side world reads hand back: entity snapshots and batches,
 * player handles and identity migrations, weapon and waterline readings, water, ocean and terrain
 * heights, and collision overlaps, sweeps and hits. Each type is filled once through an internal
 * constructor and read through getters; several wrap a ServerWorld observation and forward each
 * read to it instead of copying its fields. PlayerWaterVolume, PlayerOceanHeight and
 * PlayerWaterEnvironment pair a waterline reading with a surface reading and derive whether the
 * player is below it. The only members that can change after construction are on PlayerHandle and
 * PlayerIdentityMigration, whose Expire retires the original and any replacement handle.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Bolt;

namespace Dortelio.Sons
{
    /// <summary>
    /// One entity's network identity, prefab, pose and ownership at the moment it was read. The
    /// connection ids are nullable, so an entity with no source or controller connection carries
    /// null there rather than a zero id.
    /// </summary>
    public sealed class EntitySnapshot
    {
        internal EntitySnapshot(ulong networkId, int prefabId, Vector3 position, Quaternion rotation,
            bool isServerOwned, uint? sourceConnectionId, uint? controllerConnectionId,
            ServerSession sourceSession, ServerSession controllerSession)
        {
            NetworkId = networkId;
            PrefabId = prefabId;
            Position = position;
            Rotation = rotation;
            IsServerOwned = isServerOwned;
            SourceConnectionId = sourceConnectionId;
            ControllerConnectionId = controllerConnectionId;
            SourceSession = sourceSession;
            ControllerSession = controllerSession;
            // Stamped when the snapshot object is built, so it records when this result was
            // assembled, not a time taken from the world data itself.
            ObservedAt = DateTimeOffset.UtcNow;
        }

        public ulong NetworkId { get; }
        public int PrefabId { get; }
        public Vector3 Position { get; }
        public Quaternion Rotation { get; }
        public bool IsServerOwned { get; }
        public uint? SourceConnectionId { get; }
        public uint? ControllerConnectionId { get; }
        public ServerSession SourceSession { get; }
        public ServerSession ControllerSession { get; }
        public DateTimeOffset ObservedAt { get; }
    }

    /// <summary>
    /// Pairs the id that was asked for with the read's status and snapshot, so a caller can see
    /// which request a failed or empty read belongs to.
    /// </summary>
    public sealed class EntityReadResult
    {
        internal EntityReadResult(ulong requestedNetworkId, EntitySnapshot snapshot, WorldReadStatus status)
        {
            RequestedNetworkId = requestedNetworkId;
            Snapshot = snapshot;
            Status = status;
        }

        public ulong RequestedNetworkId { get; }
        public WorldReadStatus Status { get; }
        public EntitySnapshot Snapshot { get; }
    }

    /// <summary>
    /// Result of reading several entities at once, keeping the requested count next to the entries
    /// actually returned.
    /// </summary>
    public sealed class EntityBatchSnapshot
    {
        internal EntityBatchSnapshot(int requestedCount, EntityReadResult[] entries)
        {
            RequestedCount = requestedCount;
            // Array.AsReadOnly wraps the array without copying it, so the caller that built the
            // entries array must not change it after passing it in.
            Entries = Array.AsReadOnly(entries);
            ObservedAt = DateTimeOffset.UtcNow;
        }

        public int RequestedCount { get; }
        public IReadOnlyList<EntityReadResult> Entries { get; }
        /// <summary>
        /// True whenever fewer entries came back than were asked for: a request for 5 that yields 3
        /// entries reports Truncated, while 5 of 5 does not.
        /// </summary>
        public bool Truncated => Entries.Count < RequestedCount;
        public DateTimeOffset ObservedAt { get; }
    }

    /// <summary>
    /// Live reference to a player's Bolt entity and its attachment, plus the sessions and network
    /// id it was bound with. Once retired, only the id, sessions and local flag stay usable.
    /// </summary>
    public sealed class PlayerHandle
    {
        internal PlayerHandle(BoltEntity player, Entity attachment,
            ServerSession session, bool local, ulong networkId,
            ServerSession playerSession)
        {
            Player = player;
            Attachment = attachment;
            SourceSession = session;
            PlayerSession = playerSession;
            IsLocalPlayer = local;
            NetworkId = networkId;
        }

        /// <summary>
        /// Set to null by Retire, so internal code must check IsRetired before dereferencing Player
        /// or Attachment.
        /// </summary>
        internal BoltEntity Player { get; private set; }
        internal Entity Attachment { get; private set; }
        public bool IsRetired { get; private set; }
        public ServerSession SourceSession { get; }
        public ServerSession PlayerSession { get; }
        public bool IsLocalPlayer { get; }
        public ulong NetworkId { get; }

        /// <summary>
        /// Marks the handle dead and drops its engine references. NetworkId, the sessions and
        /// IsLocalPlayer are left as they were, so callers can still identify a retired handle.
        /// </summary>
        internal void Retire()
        {
            IsRetired = true;
            // The null-forgiving operator only silences the nullable warning; the property really
            // holds null from here on.
            Player = null!;
            Attachment = null!;
        }
    }

    /// <summary>
    /// Tracks moving a player from an original handle to a replacement under a Bolt migration
    /// session. The internal flags record whether the move was attempted, committed or expired, and
    /// the public ids follow those flags.
    /// </summary>
    public sealed class PlayerIdentityMigration
    {
        internal BoltMigrationSession? Migration;
        internal PlayerHandle? Replacement;
        internal bool Attempted;
        internal bool Committed;
        internal bool Expired;

        /// <summary>
        /// The migration argument is dereferenced at once to read its Peer, so it must not be null
        /// here.
        /// </summary>
        internal PlayerIdentityMigration(
            ServerSession session, BoltMigrationSession migration, PlayerHandle original)
        {
            PlayerSession = session;
            Migration = migration;
            // Peer is captured now so that it stays available after Expire clears Migration.
            Peer = migration.Peer;
            Original = original;
        }

        public ServerSession PlayerSession { get; }
        /// <summary>
        /// Still readable after Expire, because Retire keeps the handle's NetworkId.
        /// </summary>
        public ulong OldNetworkId => Original.NetworkId;
        /// <summary>
        /// Reports 0 unless the migration is committed and not expired. Replacement is assumed set
        /// whenever Committed is true; committed with no replacement would throw here.
        /// </summary>
        public ulong NewNetworkId => Committed && !Expired ? Replacement!.NetworkId : 0UL;
        internal ControlPeer Peer { get; }
        /// <summary>
        /// Falls back in order: the replacement's id, then the id the migration session expects,
        /// then 0. Once a replacement exists its id wins over the session's, and after Expire the
        /// replacement's id is still returned while a migration without a replacement yields 0.
        /// </summary>
        internal ulong ExpectedNewNetworkId =>
            Replacement?.NetworkId ?? Migration?.NewNetworkId ?? 0UL;
        internal PlayerHandle Original { get; }

        /// <summary>
        /// Ends the migration for good: both handles are retired and the session is dropped, so
        /// NewNetworkId then reads 0 even if the migration had been committed.
        /// </summary>
        internal void Expire()
        {
            Expired = true;
            Original.Retire();
            Replacement?.Retire();
            Migration = null;
        }
    }

    /// <summary>
    /// Wraps one weapon transform observation and forwards every value to it on each read.
    /// </summary>
    public sealed class WeaponTransformSnapshot
    {
        internal WeaponTransformSnapshot(
            ServerWorld.WeaponTransformObservation observation)
        {
            Observation = observation;
        }

        internal ServerWorld.WeaponTransformObservation Observation { get; }
        public PlayerHandle Binding => Observation.Binding;
        public int Frame => Observation.Frame;
        /// <summary>
        /// Returns the same constant for every snapshot; it is not read from the observation.
        /// </summary>
        public int WeaponItemId => 355;
        public WeaponTransformSource Source => Observation.Source;
        public Vector3 Position => Observation.Position;
        public Quaternion Rotation => Observation.Rotation;
        public bool ItemActiveInHierarchy => Observation.ItemActive;
        public bool WeaponActiveInHierarchy => Observation.WeaponActive;
        public bool TransformActiveInHierarchy => Observation.TransformActive;
        public bool RenderableIsLoaded => Observation.RenderableIsLoaded;
        public bool UseVisualTransformForSpawn => Observation.UseVisualTransformForSpawn;
        public float TraceForwardOffset => Observation.TraceForwardOffset;
        public bool PhysicalSpawnMatchesProjectilePoint =>
            Observation.PhysicalSpawnMatchesProjectilePoint;
    }

    /// <summary>
    /// A water surface reading stored together with the query that produced it (search position,
    /// radius, layer masks, selection and required tag), so a reading can be traced back to its
    /// inputs.
    /// </summary>
    public sealed class WaterColumn
    {
        internal WaterColumn(WorldRecordContext world, int frame,
            Vector3 position, float searchRadius, int waterLayerMask, int blockerLayerMask,
            float height, float depth, float volumeTop, Vector3 normal,
            int colliderInstanceId, WaterSelection selection, string requiredTag)
        {
            World = world;
            Frame = frame;
            SearchPosition = position;
            SearchRadius = searchRadius;
            WaterLayerMask = waterLayerMask;
            BlockerLayerMask = blockerLayerMask;
            Height = height;
            Depth = depth;
            VolumeTop = volumeTop;
            Normal = normal;
            ColliderInstanceId = colliderInstanceId;
            Selection = selection;
            RequiredTag = requiredTag;
        }

        /// <summary>
        /// Held by reference, which lets other results be tested for coming from the same world
        /// context by identity.
        /// </summary>
        internal WorldRecordContext World { get; }
        public int Frame { get; }
        public Vector3 SearchPosition { get; }
        public float SearchRadius { get; }
        public int WaterLayerMask { get; }
        public int BlockerLayerMask { get; }
        public WaterSelection Selection { get; }
        public string RequiredTag { get; }
        public float Height { get; }
        public float Depth { get; }
        public float VolumeTop { get; }
        public Vector3 Normal { get; }
        public int ColliderInstanceId { get; }
    }

    /// <summary>
    /// Forwards a player's waterline observation: the root position, the vertical offset and the
    /// resulting point used in water comparisons.
    /// </summary>
    public sealed class PlayerWaterlineSnapshot
    {
        internal PlayerWaterlineSnapshot(
            ServerWorld.PlayerWaterlineObservation observation)
        {
            Observation = observation;
        }

        internal ServerWorld.PlayerWaterlineObservation Observation { get; }
        public PlayerHandle Binding => Observation.Binding;
        public int Frame => Observation.Frame;
        public Vector3 RootPosition => Observation.RootPosition;
        public float VerticalOffset => Observation.VerticalOffset;
        public Vector3 Position => Observation.Position;
        public bool ControllerEnabled => Observation.ControllerEnabled;
    }

    /// <summary>
    /// Joins a waterline reading with a water column to answer whether the player's waterline point
    /// lies under that column's height.
    /// </summary>
    public sealed class PlayerWaterVolume
    {
        internal PlayerWaterVolume(
            PlayerWaterlineSnapshot waterline, WaterColumn water)
        {
            Waterline = waterline;
            Water = water;
        }

        public PlayerWaterlineSnapshot Waterline { get; }
        public WaterColumn Water { get; }
        /// <summary>
        /// Strict comparison on the Y axis: with a column height of 4, a waterline at 3.9 is below,
        /// and a waterline at exactly 4 is not.
        /// </summary>
        public bool IsBelowSurface => Waterline.Position.Y < Water.Height;
    }

    /// <summary>
    /// An ocean surface height at a position. Frame, sea level and sample time come from the
    /// observation, while position, height and the minimum spatial length are passed in separately.
    /// </summary>
    public sealed class OceanHeight
    {
        internal OceanHeight(ServerWorld.OceanHeightObservation observation,
            Vector3 position, float minimumSpatialLength, float height)
        {
            Observation = observation;
            Position = position;
            MinimumSpatialLength = minimumSpatialLength;
            Height = height;
        }

        internal ServerWorld.OceanHeightObservation Observation { get; }
        public int Frame => Observation.Frame;
        public Vector3 Position { get; }
        public float MinimumSpatialLength { get; }
        public float Height { get; }
        public float SeaLevel => Observation.SeaLevel;
        public float SampleTime => Observation.SampleTime;
    }

    /// <summary>
    /// Same test as PlayerWaterVolume, but against the ocean height instead of a water column.
    /// </summary>
    public sealed class PlayerOceanHeight
    {
        internal PlayerOceanHeight(
            PlayerWaterlineSnapshot waterline, OceanHeight ocean)
        {
            Waterline = waterline;
            Ocean = ocean;
        }

        public PlayerWaterlineSnapshot Waterline { get; }
        public OceanHeight Ocean { get; }
        /// <summary>
        /// Strict as well: a waterline at 2 with an ocean height of 2 is not below the surface.
        /// </summary>
        public bool IsBelowSurface => Waterline.Position.Y < Ocean.Height;
    }

    /// <summary>
    /// Counts the water colliders found near a point, sorted into exactly one bucket each, so the
    /// four counts always add up to NearbyColliderCount.
    /// </summary>
    public sealed class WaterCoverage
    {
        private readonly ServerWorld.WaterCoverageCandidate[] _candidates;

        internal WaterCoverage(WorldRecordContext world, int frame,
            Vector3 position, int waterLayerMask, string requiredTag,
            ServerWorld.WaterCoverageCandidate[] candidates)
        {
            // The null-forgiving operator does not check the argument; a null world would only
            // surface later, for example in Matches.
            World = world!;
            Frame = frame;
            Position = position;
            WaterLayerMask = waterLayerMask;
            RequiredTag = requiredTag;
            _candidates = candidates;
            // Tests run in a fixed order and the first failing test decides the bucket. A
            // candidate with a rejected tag counts only as ignored by tag, even if it also lies
            // outside the point; only candidates that pass both tests are split into ocean and
            // non-ocean.
            foreach (var candidate in candidates)
            {
                if (!candidate.AcceptedTag)
                    IgnoredByTagCount++;
                else if (!candidate.ContainsPoint)
                    OutsidePointCount++;
                else if (candidate.IsOcean)
                    OceanVolumeCount++;
                else
                    NonOceanVolumeCount++;
            }
        }

        internal WorldRecordContext World { get; }
        public int Frame { get; }
        public Vector3 Position { get; }
        public int WaterLayerMask { get; }
        public string RequiredTag { get; }
        public int NearbyColliderCount => _candidates.Length;
        public int IgnoredByTagCount { get; }
        public int OutsidePointCount { get; }
        public int NonOceanVolumeCount { get; }
        public int OceanVolumeCount { get; }

        /// <summary>
        /// Two coverages match only when they come from the same world context object, frame,
        /// position, mask and tag and hold equal candidate lists in the same order; the same
        /// candidates in a different order do not match.
        /// </summary>
        internal bool Matches(WaterCoverage? other)
        {
            // Compares the world by reference, not by value, and the tag with an ordinal
            // comparison, so tags that differ only in case count as different.
            if (other is null || !ReferenceEquals(World, other.World)
                || Frame != other.Frame
                || Position != other.Position
                || WaterLayerMask != other.WaterLayerMask
                || !string.Equals(
                    RequiredTag, other.RequiredTag, StringComparison.Ordinal)
                || _candidates.Length != other._candidates.Length)
            {
                return false;
            }
            // Lengths are already known to be equal here, so index-by-index comparison cannot run
            // past either array.
            for (int index = 0; index < _candidates.Length; index++)
                if (_candidates[index] != other._candidates[index])
                    return false;
            return true;
        }
    }

    /// <summary>
    /// Terrain height at a position, with the frame, terrain instance id and world context read
    /// from the underlying observation.
    /// </summary>
    public sealed class TerrainHeight
    {
        internal TerrainHeight(ServerWorld.TerrainHeightObservation observation,
            Vector3 position, float height)
        {
            Observation = observation;
            Position = position;
            Height = height;
        }

        internal ServerWorld.TerrainHeightObservation Observation { get; }
        internal WorldRecordContext World => Observation.World;
        public int Frame => Observation.Frame;
        public Vector3 Position { get; }
        public float Height { get; }
        public int TerrainInstanceId => Observation.TerrainInstanceId;
    }

    /// <summary>
    /// A set of terrain samples from one frame, where SampledCount says how many of them produced a
    /// height.
    /// </summary>
    public sealed class TerrainHeightBatch
    {
        internal TerrainHeightBatch(int frame,
            TerrainHeightSample[] samples, int sampledCount)
        {
            Frame = frame;
            Samples = Array.AsReadOnly(samples);
            SampledCount = sampledCount;
        }

        public int Frame { get; }
        public IReadOnlyList<TerrainHeightSample> Samples { get; }
        public int SampledCount { get; }
        /// <summary>
        /// Complete only when every sample was taken: 4 samples with 3 sampled reports false.
        /// </summary>
        public bool HasCompleteCoverage => SampledCount == Samples.Count;
    }

    /// <summary>
    /// One position in a terrain batch, with its status and a terrain height that may be absent.
    /// </summary>
    public sealed class TerrainHeightSample
    {
        internal TerrainHeightSample(Vector3 position,
            TerrainHeight? terrainHeight, CollisionReadStatus status)
        {
            Position = position;
            TerrainHeight = terrainHeight;
            Status = status;
        }

        public Vector3 Position { get; }
        public CollisionReadStatus Status { get; }
        public TerrainHeight? TerrainHeight { get; }
        /// <summary>
        /// Null whenever no terrain height is attached, so callers can test Height without
        /// inspecting Status first.
        /// </summary>
        public float? Height => TerrainHeight?.Height;
    }

    /// <summary>
    /// Combines a player's waterline with water coverage, the ocean mode, and optional terrain,
    /// ocean and non-ocean surface readings, then classifies where the player stands relative to
    /// the chosen surface.
    /// </summary>
    public sealed class PlayerWaterEnvironment
    {
        internal PlayerWaterEnvironment(
            PlayerWaterlineSnapshot waterline, WaterCoverage coverage,
            OceanWaterMode oceanMode, TerrainHeight? terrain,
            OceanHeight? ocean, WaterColumn? water)
        {
            Waterline = waterline;
            Coverage = coverage;
            OceanMode = oceanMode;
            Terrain = terrain;
            Ocean = ocean;
            NonOceanSurface = water;
            // An ocean height takes precedence over a non-ocean water height; the water column is
            // used only when no ocean reading is given. With an ocean at 12 and water at 8 the
            // surface is 12, and with neither it is null.
            SurfaceHeight = ocean?.Height ?? water?.Height!;
            // The first arm matches only a non-null surface, so the null arm is reached only when
            // there is no surface at all. The test is strict: with a surface at 10, a waterline at
            // 9.5 is BelowSurface, and a waterline at exactly 10 is AtOrAboveSurface.
            Relation = SurfaceHeight switch
            {
                float surface when waterline.Position.Y < surface =>
                    PlayerWaterRelation.BelowSurface,
                null => PlayerWaterRelation.NoApplicableLoadedVolume,
                _ => PlayerWaterRelation.AtOrAboveSurface
            };
        }

        public PlayerWaterlineSnapshot Waterline { get; }
        public WaterCoverage Coverage { get; }
        public OceanWaterMode OceanMode { get; }
        public TerrainHeight? Terrain { get; }
        public OceanHeight? Ocean { get; }
        public WaterColumn? NonOceanSurface { get; }
        public float? SurfaceHeight { get; }
        public PlayerWaterRelation Relation { get; }
    }

    /// <summary>
    /// One collider touched by an overlap query, with its bounds and, when one was found, the
    /// network id of an entity linked to it.
    /// </summary>
    public sealed class ColliderOverlap
    {
        internal ColliderOverlap(int colliderInstanceId,
            int colliderLayer, bool isTrigger, Vector3 boundsCenter,
            Vector3 boundsExtents, ulong? candidateNetworkId)
        {
            ColliderInstanceId = colliderInstanceId;
            ColliderLayer = colliderLayer;
            IsTrigger = isTrigger;
            BoundsCenter = boundsCenter;
            BoundsExtents = boundsExtents;
            CandidateNetworkId = candidateNetworkId;
        }

        public int ColliderInstanceId { get; }
        public int ColliderLayer { get; }
        public bool IsTrigger { get; }
        public Vector3 BoundsCenter { get; }
        public Vector3 BoundsExtents { get; }
        public ulong? CandidateNetworkId { get; }
    }

    /// <summary>
    /// Capsule overlap result that copies the world id and generation out of the context instead of
    /// keeping the context, so the constructor needs a non-null world.
    /// </summary>
    public sealed class CapsuleOverlap
    {
        internal CapsuleOverlap(
            WorldRecordContext world, int frame, Vector3 point0, Vector3 point1,
            float radius, int layerMask, CollisionTriggers triggers,
            ColliderOverlap[] colliders, bool mayBeTruncated)
        {
            WorldId = world.WorldId;
            WorldGeneration = world.Generation;
            Frame = frame;
            Point0 = point0;
            Point1 = point1;
            Radius = radius;
            LayerMask = layerMask;
            Triggers = triggers;
            // Wraps the array without copying it, so the colliders array passed in must not be
            // changed afterwards.
            Colliders = Array.AsReadOnly(colliders);
            MayBeTruncated = mayBeTruncated;
        }

        public Guid WorldId { get; }
        public long WorldGeneration { get; }
        public int Frame { get; }
        public Vector3 Point0 { get; }
        public Vector3 Point1 { get; }
        public float Radius { get; }
        public int LayerMask { get; }
        public CollisionTriggers Triggers { get; }
        public IReadOnlyList<ColliderOverlap> Colliders { get; }
        /// <summary>
        /// Passed in by the query, not computed from the collider count here.
        /// </summary>
        public bool MayBeTruncated { get; }
    }

    /// <summary>
    /// Box overlap result built the same way as CapsuleOverlap: world id and generation are copied,
    /// and colliders are wrapped read-only.
    /// </summary>
    public sealed class BoxOverlap
    {
        internal BoxOverlap(
            WorldRecordContext world, int frame, Vector3 center,
            Vector3 halfExtents, Quaternion orientation, int layerMask,
            CollisionTriggers triggers, ColliderOverlap[] colliders,
            bool mayBeTruncated)
        {
            WorldId = world.WorldId;
            WorldGeneration = world.Generation;
            Frame = frame;
            Center = center;
            HalfExtents = halfExtents;
            Orientation = orientation;
            LayerMask = layerMask;
            Triggers = triggers;
            Colliders = Array.AsReadOnly(colliders);
            MayBeTruncated = mayBeTruncated;
        }

        public Guid WorldId { get; }
        public long WorldGeneration { get; }
        public int Frame { get; }
        public Vector3 Center { get; }
        public Vector3 HalfExtents { get; }
        public Quaternion Orientation { get; }
        public int LayerMask { get; }
        public CollisionTriggers Triggers { get; }
        public IReadOnlyList<ColliderOverlap> Colliders { get; }
        public bool MayBeTruncated { get; }
    }

    /// <summary>
    /// Capsule sweep result holding the swept shape, direction, distance limit and hits, with the
    /// world identified by copied id and generation.
    /// </summary>
    public sealed class CapsuleSweep
    {
        internal CapsuleSweep(WorldRecordContext world, int frame,
            Vector3 point0, Vector3 point1, float radius, Vector3 direction,
            float maxDistance, int layerMask, CollisionTriggers triggers,
            CollisionHit[] hits, bool mayBeTruncated)
        {
            WorldId = world.WorldId;
            WorldGeneration = world.Generation;
            Frame = frame;
            Point0 = point0;
            Point1 = point1;
            Radius = radius;
            Direction = direction;
            MaxDistance = maxDistance;
            LayerMask = layerMask;
            Triggers = triggers;
            Hits = Array.AsReadOnly(hits);
            MayBeTruncated = mayBeTruncated;
        }

        public Guid WorldId { get; }
        public long WorldGeneration { get; }
        public int Frame { get; }
        public Vector3 Point0 { get; }
        public Vector3 Point1 { get; }
        public float Radius { get; }
        public Vector3 Direction { get; }
        public float MaxDistance { get; }
        public int LayerMask { get; }
        public CollisionTriggers Triggers { get; }
        public IReadOnlyList<CollisionHit> Hits { get; }
        public bool MayBeTruncated { get; }
    }

    /// <summary>
    /// Box sweep counterpart of CapsuleSweep, adding the box orientation.
    /// </summary>
    public sealed class BoxSweep
    {
        internal BoxSweep(
            WorldRecordContext world, int frame, Vector3 center,
            Vector3 halfExtents, Quaternion orientation, Vector3 direction,
            float maxDistance, int layerMask, CollisionTriggers triggers,
            CollisionHit[] hits, bool mayBeTruncated)
        {
            WorldId = world.WorldId;
            WorldGeneration = world.Generation;
            Frame = frame;
            Center = center;
            HalfExtents = halfExtents;
            Orientation = orientation;
            Direction = direction;
            MaxDistance = maxDistance;
            LayerMask = layerMask;
            Triggers = triggers;
            Hits = Array.AsReadOnly(hits);
            MayBeTruncated = mayBeTruncated;
        }

        public Guid WorldId { get; }
        public long WorldGeneration { get; }
        public int Frame { get; }
        public Vector3 Center { get; }
        public Vector3 HalfExtents { get; }
        public Quaternion Orientation { get; }
        public Vector3 Direction { get; }
        public float MaxDistance { get; }
        public int LayerMask { get; }
        public CollisionTriggers Triggers { get; }
        public IReadOnlyList<CollisionHit> Hits { get; }
        public bool MayBeTruncated { get; }
    }

    /// <summary>
    /// A single hit from a cast or sweep. Engine objects (collider, surface transform, Bolt entity,
    /// attachment) and the world context stay internal, while only plain values and the optional
    /// network id are public.
    /// </summary>
    public sealed class CollisionHit
    {
        internal CollisionHit(
            WorldRecordContext world, int frame, Vector3 origin, Vector3 end,
            int layerMask, CollisionTriggers triggers, Vector3 point,
            Vector3 normal, float distance, UnityEngine.Collider collider,
            int colliderInstanceId, int colliderLayer, bool isTrigger,
            UnityEngine.Transform surfaceTransform, int surfaceTransformInstanceId,
            BoltEntity candidate, Entity attachment, ulong? networkId)
        {
            World = world;
            Frame = frame;
            Origin = origin;
            End = end;
            LayerMask = layerMask;
            Triggers = triggers;
            Point = point;
            Normal = normal;
            Distance = distance;
            Collider = collider;
            ColliderInstanceId = colliderInstanceId;
            ColliderLayer = colliderLayer;
            IsTrigger = isTrigger;
            SurfaceTransform = surfaceTransform;
            SurfaceTransformInstanceId = surfaceTransformInstanceId;
            Candidate = candidate;
            Attachment = attachment;
            CandidateNetworkId = networkId;
        }

        internal WorldRecordContext World { get; }
        internal UnityEngine.Collider Collider { get; }
        /// <summary>
        /// Kept next to the Collider reference so the collider's identity stays available as a
        /// plain value.
        /// </summary>
        internal int ColliderInstanceId { get; }
        internal UnityEngine.Transform SurfaceTransform { get; }
        internal int SurfaceTransformInstanceId { get; }
        internal BoltEntity Candidate { get; }
        internal Entity Attachment { get; }
        public int Frame { get; }
        public Vector3 Origin { get; }
        public Vector3 End { get; }
        public int LayerMask { get; }
        public CollisionTriggers Triggers { get; }
        public Vector3 Point { get; }
        public Vector3 Normal { get; }
        public float Distance { get; }
        public int ColliderLayer { get; }
        public bool IsTrigger { get; }
        public ulong? CandidateNetworkId { get; }
    }

    /// <summary>
    /// The three melee multipliers read from a damage node, grouped for the snapshot's
    /// MeleeSettings.
    /// </summary>
    public sealed class MeleeNodeSettings
    {
        internal MeleeNodeSettings(
            float bluntMultiplier, float sharpMultiplier,
            float blockingMultiplier)
        {
            BluntMultiplier = bluntMultiplier;
            SharpMultiplier = sharpMultiplier;
            BlockingMultiplier = blockingMultiplier;
        }

        public float BluntMultiplier { get; }
        public float SharpMultiplier { get; }
        public float BlockingMultiplier { get; }
    }

    /// <summary>
    /// Forwards a player damage node observation on every read. The impact route is stored beside
    /// it but only exposed internally.
    /// </summary>
    public sealed class PlayerDamageNodeSnapshot
    {
        internal PlayerDamageNodeSnapshot(
            ServerWorld.DamageNodeObservation observation,
            ServerWorld.PlayerImpactRoute route)
        {
            Observation = observation;
            Route = route;
        }

        internal ServerWorld.DamageNodeObservation Observation { get; }
        internal ServerWorld.PlayerImpactRoute Route { get; }
        public PlayerHandle Binding => Observation.Binding;
        public int Frame => Observation.Frame;
        public int NodeInstanceId => Observation.NodeInstanceId;
        public float ProjectileMultiplier => Observation.ProjectileMultiplier;
        public MeleeNodeSettings MeleeSettings => Observation.MeleeSettings;
        public float AbsorptionRemaining => Observation.AbsorptionRemaining;
        public bool UseBreak => Observation.UseBreak;
        public float BreakAmount => Observation.BreakAmount;
        public float AppliedNodeDamage => Observation.AppliedNodeDamage;
        public bool TakeDamageAfterBreak => Observation.TakeDamageAfterBreak;
        public bool UpdateRemainingDamage => Observation.UpdateRemainingDamage;
        public bool IsBroken => Observation.IsBroken;
        public bool IsEnabled => Observation.IsEnabled;
        public bool ActiveInHierarchy => Observation.ActiveInHierarchy;
        public bool IsDodging => Observation.IsDodging;
        public bool IsParrying => Observation.IsParrying;
        public bool IsArmour => Observation.IsArmour;
        public bool CanBlock => Observation.CanBlock;
        public bool IsBlocking => Observation.IsBlocking;
        public bool VerifyBlockDirection => Observation.VerifyBlockDirection;
        public bool UsesTeamDamage => Observation.UsesTeamDamage;
        public float TeamDamageMultiplier => Observation.TeamDamageMultiplier;
        public bool HasParent => Observation.HasParent;
        public bool HasChild => Observation.HasChild;
        public bool HasValidationOverride => Observation.HasValidationOverride;
        public bool HasBreakCallback => Observation.HasBreakCallback;
        public bool HasBlockCallback => Observation.HasBlockCallback;
        public bool HasDismemberCallback => Observation.HasDismemberCallback;
        public bool HasTeamStimuliType => Observation.HasTeamStimuliType;
        public int LastImpactId => Observation.LastImpactId;
        public float LastImpactTime => Observation.LastImpactTime;
        public bool IsBaseDamageNode => Observation.IsBaseDamageNode;
    }
}
