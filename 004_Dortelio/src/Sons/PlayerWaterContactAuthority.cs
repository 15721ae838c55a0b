using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using Dortelio.Loader;
using Sons.Physics;
using TheForest.Utils;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Owner of one actor's native water sensor across a migration. The source side holds the
/// original sensor (its own updates stop), captures its contact history and later carries the
/// server's presentation; the server side restores the captured history onto the carrier's sensor
/// and reads its samples once active.
/// </summary>
public sealed class PlayerWaterContactAuthority
{
    /// <summary>
    /// Contact block of a presentation frame: byte 0 is the kind plus one (0 means no contact),
    /// 1 the shape, 2 the layer, 3 the flags (1 trigger, 2 ocean), 4..11 the Bolt network id,
    /// 12..13 the component index, 14..15 the path length and 16.. the UTF-8 hierarchy path.
    /// </summary>
    internal const int ContactLength = PlayerWaterPresentationFrame.ContactLength;
    /// <summary>
    /// The path fills the rest of the block after its 16-byte header. A ContactLength of 64 would
    /// leave 48 path bytes.
    /// </summary>
    private const int PathOffset = 16, MaximumPathBytes = ContactLength - PathOffset;
    /// <summary>
    /// This encoder writes no byte-order mark and throws on invalid bytes.
    /// </summary>
    private static readonly UTF8Encoding PathEncoding = new(false, true);

    private readonly int _thread = Environment.CurrentManagedThreadId;
    private readonly BoltEntity _entity;
    private readonly PlayerLifecycle _lifecycle;
    private readonly WaterLevelSensor _sensor;
    private readonly int _sensorId;
    /// <summary>
    /// The enabled state at hold time. Resume restores it, and the capture records it.
    /// </summary>
    private readonly bool _sensorEnabled;
    /// <summary>
    /// The id at hold time. Retirement and the presentation source are matched against it.
    /// </summary>
    private readonly ulong _sourceNetworkId;
    private PlayerWaterContactSnapshot? _capture;
    private PlayerWaterPresentation? _presentation;
    /// <summary>
    /// _released ends the hold for good. _retired keeps the hold but drops the lifecycle checks.
    /// </summary>
    private bool _released, _retired;

    private PlayerWaterContactAuthority(BoltEntity entity, PlayerLifecycle lifecycle, WaterLevelSensor sensor)
    {
        _entity = entity; _lifecycle = lifecycle; _sensor = sensor;
        _sensorId = sensor.GetInstanceID(); _sensorEnabled = sensor.enabled;
        _sourceNetworkId = entity.networkId.PackedValue;
    }

    /// <summary>
    /// Confirms, before any hold, that the original sensor can be captured at all: safe hook
    /// support, a recognized build and a live local sensor on the game thread.
    /// </summary>
    internal static bool TryPrepareSourceCapture(HarmonySupportSnapshot support, out string detail)
    {
        detail = "Source water capture requires safe hook support, a recognized build and the live local sensor.";
        if (support?.SafeForHarmonyPatches != true || !GameBuild.IsRecognized || Time.inFixedTimeStep) return false;
        if (!Live(LocalPlayer._WaterLevelSensor_k__BackingField)) return false;
        detail = "Source water capture prepared.";
        return true;
    }

    /// <summary>
    /// Holds the paused original's sensor: its updates stop until the hold is resumed or retired.
    /// </summary>
    internal static bool TryHoldSource(BoltEntity entity, PlayerLifecycle lifecycle, HarmonySupportSnapshot support,
        out PlayerWaterContactAuthority? source, out string detail)
    {
        source = null;
        detail = "The water hold requires the paused original actor and its live native sensor.";
        if (support?.SafeForHarmonyPatches != true || !GameBuild.IsRecognized || Time.inFixedTimeStep ||
            lifecycle == null || !lifecycle.IsPaused || !Live(entity) || !Same(entity, lifecycle.OriginalEntity) ||
            !Same(entity, LocalPlayer.Entity)) return false;
        var sensor = LocalPlayer._WaterLevelSensor_k__BackingField;
        // The sensor must sit under this very entity, searching inactive parents too.
        if (!Live(sensor) || !Same(sensor.GetComponentInParent<BoltEntity>(true), entity)) return false;
        var candidate = new PlayerWaterContactAuthority(entity, lifecycle, sensor);
        // The owner is constructed before the sensor is disabled, so _sensorEnabled records the
        // state the sensor had before the hold. Resume and capture rely on that value.
        sensor.enabled = false;
        source = candidate;
        detail = "Original water sensor held; its native updates are stopped.";
        return true;
    }

    internal bool IsCurrent(out string detail)
    {
        detail = "The held source water sensor changed or was released.";
        // A sensor that has been re-enabled by anyone counts as a lost hold.
        if (_released || Environment.CurrentManagedThreadId != _thread || !Live(_sensor) ||
            _sensor.GetInstanceID() != _sensorId || _sensor.enabled || !Live(_entity) ||
            !Same(_sensor, LocalPlayer._WaterLevelSensor_k__BackingField)) return false;
        // After retirement the actor is no longer expected to be paused or local. Only the sensor
        // itself must stay held.
        if (!_retired && (!_lifecycle.IsPaused || !Same(_entity, LocalPlayer.Entity))) return false;
        detail = "Source water sensor held.";
        return true;
    }

    /// <summary>
    /// Captures the held sensor's continuation and tracked contacts. A later capture under the same
    /// hold returns the first one.
    /// </summary>
    internal bool TryCapture(out PlayerWaterContactSnapshot? snapshot, out string detail)
    {
        snapshot = null;
        if (_retired || !IsCurrent(out detail)) { detail = "Capture requires the current unretired water hold."; return false; }
        // A repeated capture returns the first capture unchanged.
        if (_capture != null) { snapshot = _capture; detail = "Held water contacts already captured."; return true; }
        try
        {
            var s = _sensor;
            var identities = new List<WaterColliderIdentity>();
            var colliders = new List<Collider>();
            // Tracked and ocean lists share one collider table, and a collider in both gets one
            // identity. For tracked [A,B] and ocean [B], the table is [A,B], tracked is [0,1] and
            // ocean is [1]. Null entries map to -1.
            var tracked = Indices(s._trackedColliders, colliders, identities, s._trackedOceanColliders);
            var ocean = Indices(s._trackedOceanColliders, colliders, identities, s._trackedOceanColliders);
            var last = s._lastWaterCollider is null ? -1 : IndexOf(colliders, s._lastWaterCollider);
            // The last water collider is appended only when it is live and in neither list. A
            // destroyed one outside the lists stays -1.
            if (last < 0 && Live(s._lastWaterCollider))
            {
                identities.Add(Identity(s._lastWaterCollider, IsIn(s._trackedOceanColliders, s._lastWaterCollider)));
                colliders.Add(s._lastWaterCollider);
                last = colliders.Count - 1;
            }
            var transform = s.transform;
            var body = s._rigidBody;
            var state = new WaterSensorContinuation(Time.frameCount, s._cacheFrame, s._lastInCaveCheckFrame, 0, 0,
                s._triggerStayCheckIntervalOffset, s._isInWater, s._isInOcean, s._inCave, _sensorEnabled, false,
                s._oceanInteraction, s._waterLayerMask.value, s._blockerLayerMask.value, s._waterAndBlockerMask.value,
                s._objectWidth, s._cachedWaterHeight, s._cachedWaterDepth, s._waterVolumeLevelCache, 0f,
                N(s._cachedWaterNormal), N(s._cachedWaterSurfaceVelocity), N(s._lastManualCheckPosition),
                N(transform.position), N(transform.rotation), N(transform.localScale), Live(body),
                Live(body) ? N(body.position) : default, Live(body) ? N(body.rotation) : default,
                s._overrideCheckInCaveAction != null, false, false, s._cachedThreadRunnerInstanceId != 0);
            string[]? tags = null;
            if (s._tagFilter != null) { tags = new string[s._tagFilter.Count]; for (var i = 0; i < tags.Length; i++) tags[i] = s._tagFilter[i]; }
            var runtime = new WaterContactRuntimeState(Live(body) && Same(body!.gameObject, s.gameObject), false,
                Array.Empty<WaterColliderIdentity>(), -1, -1, null!, null!, null!, null!, 0f, null!, null!, 0f);
            var captured = new PlayerWaterContactSnapshot(_sourceNetworkId, _entity.prefabId.Value,
                PlayerCarrierStateType(), state, null!, identities.ToArray(), tracked, ocean, null, tags, last, runtime);
            // The hold must not have moved during the capture.
            if (!IsCurrent(out detail)) return false;
            // The capture is kept only after the hold has been rechecked, so a refused capture can
            // be retried.
            _capture = captured; snapshot = captured;
            detail = "Held water contacts captured.";
            return true;
        }
        catch (Exception exception) { detail = "Water contact capture refused: " + exception.Message; return false; }
    }

    internal bool TryDiscardUncommittedCapture(out string detail)
    {
        detail = "The water hold was already retired or released.";
        if (_retired || _released || Environment.CurrentManagedThreadId != _thread) return false;
        // This releases the hold without touching sensor.enabled. From then on, capture, resume,
        // presentation binding and writes all refuse.
        _capture = null; _released = true;
        detail = "Uncommitted water capture discarded.";
        return true;
    }

    /// <summary>
    /// Gives the held sensor back to the native game, as it was before the hold.
    /// </summary>
    internal bool TryResumeSource(out string detail)
    {
        if (_retired || !IsCurrent(out detail)) { detail = "Only the current unretired water hold can resume."; return false; }
        _sensor.enabled = _sensorEnabled;
        _capture = null; _released = true;
        detail = "Original water sensor resumed.";
        return true;
    }

    /// <summary>
    /// After the authenticated retirement the sensor stays held; only the server's presentation
    /// writes it from now on.
    /// </summary>
    internal bool TryRetireSource(BoltMigrationSession session, out string detail)
    {
        detail = "Water retirement requires the captured hold and its migration session.";
        if (session?.Snapshot == null || _capture == null || _retired || !IsCurrent(out detail) ||
            session.Snapshot.Plan.OldNetworkId != _sourceNetworkId) return false;
        _retired = true;
        detail = "Source water sensor retired under its hold.";
        return true;
    }

    /// <summary>
    /// The bridge must be a non-server bridge whose plan replaces the held id. Retirement is not
    /// required here.
    /// </summary>
    internal bool MatchesPresentationSource(PlayerBridge bridge) =>
        bridge != null && !bridge.IsServer && bridge.Plan.OldNetworkId == _sourceNetworkId &&
        !_released && Environment.CurrentManagedThreadId == _thread && Live(_sensor) &&
        _sensor.GetInstanceID() == _sensorId && !_sensor.enabled &&
        Same(_sensor, LocalPlayer._WaterLevelSensor_k__BackingField);

    internal bool TryBindPresentation(PlayerWaterPresentation presentation)
    {
        // Only one presentation may ever be bound, and never after release.
        if (presentation == null || _presentation != null || _released) return false;
        _presentation = presentation;
        return true;
    }

    internal bool PresentationValuesMatch(PlayerWaterContactSample sample, Collider? hit)
    {
        var s = _sensor;
        // Floats are compared with Equals, so a NaN height, depth or level still matches a NaN
        // sample.
        return Live(s) && s._isInWater == sample.InWater && s._isInOcean == sample.InOcean && s._inCave == sample.InCave &&
            s._cachedWaterHeight.Equals(sample.Height) && s._cachedWaterDepth.Equals(sample.Depth) &&
            s._waterVolumeLevelCache.Equals(sample.VolumeLevel) && N(s._cachedWaterNormal) == sample.Normal &&
            N(s._cachedWaterSurfaceVelocity) == sample.SurfaceVelocity &&
            (hit is null ? s._lastWaterCollider is null : Same(s._lastWaterCollider, hit));
    }

    /// <summary>
    /// Writes one authoritative server sample into the held sensor's cache.
    /// </summary>
    internal void ApplyPresentation(PlayerWaterPresentation presentation, PlayerWaterContactSample sample, Collider? hit)
    {
        if (presentation == null || !ReferenceEquals(presentation, _presentation))
            throw new InvalidOperationException("Only the bound water presentation may write the held sensor.");
        // Writes require the same disabled sensor under an unreleased hold.
        if (_released || !Live(_sensor) || _sensor.GetInstanceID() != _sensorId || _sensor.enabled)
            throw new InvalidOperationException("The held source water sensor changed.");
        var s = _sensor;
        s._isInWater = sample.InWater; s._isInOcean = sample.InOcean; s._inCave = sample.InCave;
        s._cachedWaterHeight = sample.Height; s._cachedWaterDepth = sample.Depth;
        s._waterVolumeLevelCache = sample.VolumeLevel;
        s._cachedWaterNormal = U(sample.Normal); s._cachedWaterSurfaceVelocity = U(sample.SurfaceVelocity);
        s._lastWaterCollider = hit; s._cacheFrame = Time.frameCount;
    }

    /// <summary>
    /// A contact block is either all zero (no contact) or one resolvable collider route with a
    /// bounded path and zero padding.
    /// </summary>
    internal static bool ValidPresentationContact(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < ContactLength) return false;
        bytes = bytes[..ContactLength];
        // A no-contact block must be zero throughout.
        if (bytes[0] == 0) return bytes.IndexOfAnyExcept((byte)0) < 0;
        var kind = (WaterColliderIdentityKind)(bytes[0] - 1);
        if (kind is not (WaterColliderIdentityKind.BoltRootCollider or WaterColliderIdentityKind.SceneCollider
                or WaterColliderIdentityKind.BoltDescendantCollider) || bytes[1] > 4 || bytes[2] > 31 ||
            (bytes[3] & ~3) != 0) return false;
        // A network id is present exactly when the collider belongs to a Bolt entity. Scene
        // colliders carry zero.
        var network = BinaryPrimitives.ReadUInt64LittleEndian(bytes[4..]);
        if ((kind == WaterColliderIdentityKind.SceneCollider) != (network == 0)) return false;
        if (BinaryPrimitives.ReadUInt16LittleEndian(bytes[12..]) > PlayerWaterContactSnapshot.MaximumContacts) return false;
        int length = BinaryPrimitives.ReadUInt16LittleEndian(bytes[14..]);
        // Only a root collider may have an empty path. Every byte after the path must be zero. For
        // a path length of 5, bytes 21 onward are zero.
        if (length > MaximumPathBytes || (kind != WaterColliderIdentityKind.BoltRootCollider && length == 0) ||
            bytes[(PathOffset + length)..].IndexOfAnyExcept((byte)0) >= 0) return false;
        // The strict decoder throws on invalid UTF-8, which turns a bad path into a refusal.
        try { PathEncoding.GetString(bytes.Slice(PathOffset, length)); return true; }
        catch (DecoderFallbackException) { return false; }
    }

    /// <summary>
    /// Finds the live collider a contact block names, or null for no contact. An unresolvable
    /// contact throws.
    /// </summary>
    internal static Collider? ResolvePresentationContact(ReadOnlySpan<byte> bytes)
    {
        // Validation comes first, so the offset and length reads below stay inside the block.
        if (!ValidPresentationContact(bytes)) throw new InvalidOperationException("Invalid water contact identity.");
        if (bytes[0] == 0) return null;
        var kind = (WaterColliderIdentityKind)(bytes[0] - 1);
        var network = BinaryPrimitives.ReadUInt64LittleEndian(bytes[4..]);
        int index = BinaryPrimitives.ReadUInt16LittleEndian(bytes[12..]);
        var path = PathEncoding.GetString(bytes.Slice(PathOffset, BinaryPrimitives.ReadUInt16LittleEndian(bytes[14..])));
        Transform? target;
        if (kind == WaterColliderIdentityKind.SceneCollider) target = GameObject.Find(path)?.transform;
        else
        {
            var entity = BoltNetwork.FindEntity(new Bolt.NetworkId(network));
            if (!Live(entity)) throw new InvalidOperationException("The water contact's Bolt entity is not loaded.");
            // An empty path names the entity root itself.
            target = path.Length == 0 ? entity.transform : entity.transform.Find(path);
        }
        if (target is null || !Live(target)) throw new InvalidOperationException("The water contact's collider is not loaded.");
        var colliders = target.gameObject.GetComponents<Collider>();
        // The component index, layer and trigger flag are rechecked against the live collider.
        if (index >= colliders.Length || !Live(colliders[index]) || colliders[index].gameObject.layer != bytes[2] ||
            colliders[index].isTrigger != ((bytes[3] & 1) != 0))
            throw new InvalidOperationException("The water contact's collider changed.");
        return colliders[index];
    }

    /// <summary>
    /// Writes the contact block for a collider: its entity route when it belongs to a Bolt entity,
    /// otherwise its scene path. A null collider writes no contact.
    /// </summary>
    internal static void WritePresentationContact(Collider? hit, bool ocean, Span<byte> bytes)
    {
        bytes = bytes[..ContactLength];
        // Clearing first leaves the network bytes and the path tail zero, as the validator
        // demands.
        bytes.Clear();
        if (hit is null) return;
        if (!Live(hit)) throw new InvalidOperationException("The published water contact is not live.");
        var entity = hit.GetComponentInParent<BoltEntity>(true);
        var kind = !Live(entity) ? WaterColliderIdentityKind.SceneCollider
            : Same(entity.gameObject, hit.gameObject) ? WaterColliderIdentityKind.BoltRootCollider
            : WaterColliderIdentityKind.BoltDescendantCollider;
        var path = kind == WaterColliderIdentityKind.SceneCollider ? Path(hit.transform, null)
            : kind == WaterColliderIdentityKind.BoltRootCollider ? string.Empty : Path(hit.transform, entity.transform);
        var pathBytes = PathEncoding.GetBytes(path);
        var index = IndexOf(hit.gameObject.GetComponents<Collider>(), hit);
        // The component index must fit the same cap the validator enforces.
        if (pathBytes.Length > MaximumPathBytes || index < 0 || index > PlayerWaterContactSnapshot.MaximumContacts)
            throw new InvalidOperationException("The published water contact has no bounded identity.");
        // The kind is stored plus one, so a first byte of zero always means no contact.
        bytes[0] = (byte)((byte)kind + 1);
        bytes[1] = (byte)Shape(hit);
        bytes[2] = (byte)hit.gameObject.layer;
        bytes[3] = (byte)((hit.isTrigger ? 1 : 0) | (ocean ? 2 : 0));
        if (kind != WaterColliderIdentityKind.SceneCollider)
            BinaryPrimitives.WriteUInt64LittleEndian(bytes[4..], entity.networkId.PackedValue);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes[12..], (ushort)index);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes[14..], (ushort)pathBytes.Length);
        pathBytes.CopyTo(bytes[PathOffset..]);
    }

    /// <summary>
    /// Restores a captured history onto the restored server carrier's sensor. The sensor stays
    /// held until the continuation is activated.
    /// </summary>
    internal static bool TryRestoreServer(PlayerCarrier carrier, PlayerWaterContactSnapshot contacts,
        HarmonySupportSnapshot support, out ServerContinuation? server, out string detail)
    {
        server = null;
        detail = "Server water restoration requires the restored carrier and its own captured contacts.";
        if (support?.SafeForHarmonyPatches != true || !GameBuild.IsRecognized || Time.inFixedTimeStep ||
            carrier == null || contacts == null || !carrier.IsSurvivalRestored || carrier.IsPhysicsActive ||
            carrier.RestoredSurvival?.Water == null || !ReferenceEquals(carrier.RestoredSurvival.WaterContacts, contacts) ||
            contacts.SourceNetworkId != carrier.Profile.SourceNetworkId || contacts.PrefabId != carrier.Profile.PrefabId ||
            contacts.StateTypeId != carrier.Profile.StateTypeId || !Live(carrier.Entity)) return false;
        // The first sensor in the carrier's hierarchy is used, inactive objects included.
        var sensor = carrier.Entity.GetComponentInChildren<WaterLevelSensor>(true);
        if (!Live(sensor)) return false;
        var s = contacts.State;
        // The sensor is disabled before the restored values are written. It stays held until
        // TryActivate.
        sensor.enabled = false;
        sensor._isInWater = s.InWater; sensor._isInOcean = s.InOcean; sensor._inCave = s.InCave;
        sensor._cachedWaterHeight = s.WaterHeight; sensor._cachedWaterDepth = s.WaterDepth;
        sensor._waterVolumeLevelCache = s.VolumeLevel; sensor._cachedWaterNormal = U(s.Normal);
        sensor._cachedWaterSurfaceVelocity = U(s.SurfaceVelocity); sensor._lastManualCheckPosition = U(s.LastManualPosition);
        sensor._triggerStayCheckIntervalOffset = s.StayOffset;
        // AutoUpdate from the capture decides whether activation re-enables the sensor.
        server = new ServerContinuation(carrier, sensor, s.AutoUpdate);
        detail = "Captured water history restored onto the held server sensor.";
        return true;
    }

    /// <summary>
    /// The server's hold of the carrier's sensor; once activated the sensor runs natively and its
    /// samples are the actor's water truth.
    /// </summary>
    public sealed class ServerContinuation : IDisposable
    {
        private readonly int _thread = Environment.CurrentManagedThreadId;
        private readonly WaterLevelSensor _sensor;
        private readonly int _sensorId;
        private readonly bool _autoUpdate;
        internal PlayerWaterPresentation? _presentation;
        internal PlayerCarrier Carrier { get; }
        internal bool IsActive { get; private set; }
        internal string? FailureReason { get; private set; }
        internal bool IsDisposed { get; private set; }

        internal ServerContinuation(PlayerCarrier carrier, WaterLevelSensor sensor, bool autoUpdate)
        {
            Carrier = carrier; _sensor = sensor; _sensorId = sensor.GetInstanceID(); _autoUpdate = autoUpdate;
        }

        internal void RequireCurrent()
        {
            // Before activation the sensor must be disabled. Afterwards it must be enabled exactly
            // when auto update was captured. The first failure is sticky.
            if (IsDisposed || FailureReason != null || Environment.CurrentManagedThreadId != _thread ||
                !Live(_sensor) || _sensor.GetInstanceID() != _sensorId || !Live(Carrier.Entity) ||
                !Same(_sensor.GetComponentInParent<BoltEntity>(true), Carrier.Entity) || _sensor.enabled != (IsActive && _autoUpdate))
            {
                FailureReason ??= "The carrier's native water sensor changed.";
                throw new InvalidOperationException(FailureReason);
            }
        }

        internal bool TryActivate(out string detail)
        {
            detail = FailureReason ?? "Water activation requires the held sensor on active carrier physics.";
            // Activation happens once, outside a fixed step, and only after carrier physics is
            // active.
            if (IsActive || Time.inFixedTimeStep || !Carrier.IsPhysicsActive) return false;
            try { RequireCurrent(); }
            catch (InvalidOperationException) { detail = FailureReason!; return false; }
            // RequireCurrent has just checked that the sensor is disabled. After this line the
            // enabled state equals _autoUpdate, which matches the rule for IsActive.
            _sensor.enabled = _autoUpdate;
            IsActive = true;
            detail = "Carrier water sensor resumed from its restored history.";
            return true;
        }

        internal bool TryRead(out PlayerWaterContactSample sample, out string detail)
        {
            sample = default;
            detail = FailureReason ?? "The active carrier water sensor is unavailable.";
            if (!IsActive) return false;
            try { RequireCurrent(); }
            catch (InvalidOperationException) { detail = FailureReason!; return false; }
            sample = Read();
            detail = "Carrier water sample read.";
            return true;
        }

        /// <summary>
        /// The fresh Read carries the current frame count as its first field.
        /// </summary>
        internal bool IsCurrentSample(PlayerWaterContactSample sample) =>
            IsActive && FailureReason == null && !IsDisposed && Live(_sensor) && Read() == sample;

        /// <summary>
        /// The contact block naming the sensor's current water collider.
        /// </summary>
        internal void WritePresentationContact(Span<byte> bytes)
        {
            RequireCurrent();
            // Out of water, no contact is published, even if a last collider is still cached.
            var hit = _sensor._isInWater ? _sensor._lastWaterCollider : null;
            PlayerWaterContactAuthority.WritePresentationContact(hit, _sensor._isInOcean, bytes);
        }

        private PlayerWaterContactSample Read()
        {
            var s = _sensor;
            return new PlayerWaterContactSample(Time.frameCount, Carrier.Entity.networkId.PackedValue, s._isInWater,
                s._isInWater && float.IsFinite(s._cachedWaterHeight), s._isInOcean, s._inCave, s._cachedWaterHeight,
                s._cachedWaterDepth, s._waterVolumeLevelCache, N(s._cachedWaterNormal), N(s._cachedWaterSurfaceVelocity));
        }

        public void Dispose()
        {
            if (IsDisposed) return;
            // Disposal leaves the sensor's enabled state as it is.
            IsDisposed = true; IsActive = false; _presentation = null;
        }
    }

    /// <summary>
    /// A serializer that is not a NetworkState yields type id 0.
    /// </summary>
    private int PlayerCarrierStateType() =>
        _entity._entity?.Serializer?.TryCast<Bolt.NetworkState>() is { } state ? state.Meta.TypeId.Value : 0;

    private static int[]? Indices(Il2CppSystem.Collections.Generic.List<Collider>? list, List<Collider> colliders,
        List<WaterColliderIdentity> identities, Il2CppSystem.Collections.Generic.List<Collider>? ocean)
    {
        if (list == null) return null;
        if (list.Count > PlayerWaterContactSnapshot.MaximumContacts) throw new InvalidOperationException("Too many tracked water contacts.");
        var result = new int[list.Count];
        for (var i = 0; i < list.Count; i++)
        {
            var collider = list[i];
            var index = collider is null ? -1 : IndexOf(colliders, collider);
            if (collider is not null && index < 0)
            {
                identities.Add(Identity(collider, IsIn(ocean, collider)));
                colliders.Add(collider);
                index = colliders.Count - 1;
            }
            result[i] = index;
        }
        return result;
    }

    private static WaterColliderIdentity Identity(Collider collider, bool ocean)
    {
        if (!Live(collider))
            return new WaterColliderIdentity(WaterColliderIdentityKind.DestroyedCollider, 0, 0, 0, null!, null!, 0, 0,
                null!, false, false, false, ocean, default, default, default, default, default, 0f, 0f, 0);
        var entity = collider.GetComponentInParent<BoltEntity>(true);
        var kind = !Live(entity) ? WaterColliderIdentityKind.SceneCollider
            : Same(entity.gameObject, collider.gameObject) ? WaterColliderIdentityKind.BoltRootCollider
            : WaterColliderIdentityKind.BoltDescendantCollider;
        var transform = collider.transform;
        var go = collider.gameObject;
        return new WaterColliderIdentity(kind, kind == WaterColliderIdentityKind.SceneCollider ? 0 : entity.networkId.PackedValue,
            kind == WaterColliderIdentityKind.SceneCollider ? 0 : entity.prefabId.Value, 0, go.scene.path,
            kind == WaterColliderIdentityKind.SceneCollider ? Path(transform, null) : Path(transform, entity.transform),
            Shape(collider), go.layer, go.tag, collider.enabled, go.activeInHierarchy, collider.isTrigger, ocean,
            N(transform.position), N(transform.rotation), N(transform.lossyScale), default, default, 0f, 0f, 0)
        { ComponentIndex = IndexOf(go.GetComponents<Collider>(), collider) };
    }

    /// <summary>
    /// Any other collider type maps to 4, which is the highest shape the validator accepts.
    /// </summary>
    private static int Shape(Collider collider) => collider switch
    {
        BoxCollider => 0, SphereCollider => 1, CapsuleCollider => 2, MeshCollider => 3, _ => 4
    };

    /// <summary>
    /// The path runs up to, but not including, the root. Relative to Root, Root/Child/Hit gives
    /// "Child/Hit". With a null root, it climbs to the scene top.
    /// </summary>
    private static string Path(Transform transform, Transform? root)
    {
        var path = transform.name;
        for (var parent = transform.parent; parent is not null && !Same(parent, root); parent = parent.parent)
            path = parent.name + "/" + path;
        return path;
    }

    /// <summary>
    /// Matching is by native pointer, so a destroyed collider still finds its own slot.
    /// </summary>
    private static int IndexOf(IEnumerable<Collider> colliders, Collider target)
    {
        var index = 0;
        foreach (var collider in colliders) { if (Same(collider, target)) return index; index++; }
        return -1;
    }

    private static bool IsIn(Il2CppSystem.Collections.Generic.List<Collider>? list, Collider target) =>
        list != null && IndexOf(list, target) >= 0;

    private static System.Numerics.Vector3 N(Vector3 v) => new(v.x, v.y, v.z);
    private static System.Numerics.Quaternion N(Quaternion q) => new(q.x, q.y, q.z, q.w);
    private static Vector3 U(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
    /// <summary>
    /// The object must not be null, its wrapper must not be collected, and Unity's bool test must
    /// still report it alive.
    /// </summary>
    private static bool Live(UnityEngine.Object? value) => value is not null && !value.WasCollected && value;
    private static bool Same(UnityEngine.Object? left, UnityEngine.Object? right) =>
        left is not null && right is not null && left.Pointer == right.Pointer;
}
