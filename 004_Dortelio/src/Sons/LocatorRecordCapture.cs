/*
 * Takes a consistency-checked snapshot of one locator record: it reads the record's entries from
 * parallel game lists, then reads them again and rejects the snapshot if anything changed in
 * between. If anything did change, the result is an empty observation tagged with an issue flag
 * instead of mixed data. Prefab capture walks each LOD's cut-down prefab to collect Bolt prefab
 * ids and keeps them only if the whole reference chain is still the same afterwards. The observer
 * pages through results with LocatorRecordReads, can be bound to one locator id, and reports
 * Disposed once released. Each page carries a cursor, built from the generation and the next
 * offset, for the following read.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using Endnight.Utilities;
using Sons.Gameplay.TreeCutting;
using UnityEngine;
using Vector3 = System.Numerics.Vector3;
using Quaternion = System.Numerics.Quaternion;

namespace Dortelio.Sons;

/// <summary>
/// Paged read handle over LocatorRecordReads that turns into a refusal after Dispose, including for
/// reads already in progress when it is disposed.
/// </summary>
public sealed class LocatorRecordObserver : IDisposable
{
    /// <summary>
    /// When set, only this locator id may be read; when null, any id is accepted.
    /// </summary>
    readonly Guid? _locatorId;
    /// <summary>
    /// Holds 0 while active and 1 once disposed; it is an int so Interlocked.Exchange can flip it
    /// exactly once.
    /// </summary>
    int _disposed;

    internal LocatorRecordObserver(Guid? locatorId) => _locatorId = locatorId;

    /// <summary>
    /// Every out value starts as null and Disposed, so the early return after disposal needs no
    /// extra assignment.
    /// </summary>
    public bool TryRead(Guid locatorId, out LocatorRecordPage? page, out LocatorRecordReadStatus status, int maxRecords = 8)
    {
        page = null;
        status = LocatorRecordReadStatus.Disposed;
        if (Volatile.Read(ref _disposed) != 0) return false;
        // The requested id is canonicalized before the comparison, while the cursor path compares
        // its stored id as it is.
        if (_locatorId is not null && LocatorRecordReads.Canonicalize(locatorId) != _locatorId.Value)
        {
            status = LocatorRecordReadStatus.InvalidRequest;
            return false;
        }
        // A first read starts at offset 0 and passes no expected generation, so it is not tied to
        // an earlier index pass.
        return Read(locatorId, null, 0, maxRecords, out page, out status);
    }

    public bool TryReadNext(LocatorRecordCursor cursor, out LocatorRecordPage? page, out LocatorRecordReadStatus status, int maxRecords = 8)
    {
        page = null;
        status = LocatorRecordReadStatus.Disposed;
        if (Volatile.Read(ref _disposed) != 0) return false;
        // A cursor from another locator is refused with the same status as a null cursor.
        if (cursor is null || (_locatorId is not null && cursor.LocatorId != _locatorId.Value))
        {
            status = LocatorRecordReadStatus.InvalidCursor;
            return false;
        }
        // Passes the generation and offset that the earlier page stored in the cursor, so
        // LocatorRecordReads can continue the same listing.
        return Read(cursor.LocatorId, cursor.Generation, cursor.Offset, maxRecords, out page, out status);
    }

    /// <summary>
    /// Checks disposal again after the shared read, so a Dispose that lands during the read
    /// discards the page instead of returning it.
    /// </summary>
    bool Read(Guid locatorId, long? expectedGeneration, int offset, int maxRecords, out LocatorRecordPage? page, out LocatorRecordReadStatus status)
    {
        bool result = LocatorRecordReads.Read(locatorId, expectedGeneration, offset, maxRecords, out page, out status);
        if (Volatile.Read(ref _disposed) == 0) return result;
        page = null;
        status = LocatorRecordReadStatus.Disposed;
        return false;
    }

    public void Dispose()
    {
        // Only the call that flips the flag from 0 runs Release, so repeated or concurrent Dispose
        // calls release the binding once.
        if (Interlocked.Exchange(ref _disposed, 1) == 0) LocatorRecordReads.Release(_locatorId);
    }
}

/// <summary>
/// Builds one LocatorRecordObservation from a resolved address, using a two-pass read where a
/// second pass must match the first.
/// </summary>
internal static class LocatorRecordCapture
{
    /// <summary>
    /// prefabCache is owned by the caller and keyed by the data object's pointer, so each data
    /// object's prefab chain is captured at most once per cache.
    /// </summary>
    internal static LocatorRecordObservation Read(
        LocatorRecordReads.Root root,
        LocatorRecordReads.Address address,
        Guid key,
        Dictionary<IntPtr, LocatorPrefabObservation[]> prefabCache)
    {
        // Keeps the address identity and the issue but no values, so callers still learn which
        // record failed.
        LocatorRecordObservation Empty(LocatorRecordIssues issues)
        {
            return new(key, address.Membership, address.MembershipIndex, address.RecordIndex, issues);
        }

        try
        {
            var group = root.ResolveGroup(address.Membership, address.MembershipIndex);
            // A null group means the source is gone; a different non-null group means the
            // membership slot now holds another group.
            if (LocatorRecordReads.Pointer(group) == IntPtr.Zero) return Empty(LocatorRecordIssues.SourceUnavailable);
            if (LocatorRecordReads.Pointer(group) != address.Group) return Empty(LocatorRecordIssues.ReferencesChanged);

            var uids = group._uids;
            var positions = group._positions;
            var rotations = group._rotations;
            var scales = group._scales;
            var assetSlots = group._locatorDataCacheIndexes;
            // Each list is stamped before any element is read, so the second pass can detect a
            // list that was replaced or resized.
            var firstUids = LocatorRecordReads.Stamp(uids);
            var firstPositions = LocatorRecordReads.Stamp(positions);
            var firstRotations = LocatorRecordReads.Stamp(rotations);
            var firstScales = LocatorRecordReads.Stamp(scales);
            var firstSlots = LocatorRecordReads.Stamp(assetSlots);
            if (firstUids.List == IntPtr.Zero || firstPositions.List == IntPtr.Zero ||
                firstRotations.List == IntPtr.Zero || firstScales.List == IntPtr.Zero || firstSlots.List == IntPtr.Zero)
                return Empty(LocatorRecordIssues.ListsUnavailable);

            int index = address.RecordIndex;
            // An index outside the uid list means the address is stale, so it counts as changed
            // rather than misaligned.
            if (index < 0 || index >= firstUids.Count) return Empty(LocatorRecordIssues.ReferencesChanged);
            // The five lists are parallel arrays indexed by record, so a length mismatch makes any
            // index unreliable.
            if (firstPositions.Count != firstUids.Count || firstRotations.Count != firstUids.Count ||
                firstScales.Count != firstUids.Count || firstSlots.Count != firstUids.Count)
                return Empty(LocatorRecordIssues.ListsMisaligned);

            var uid = uids[index];
            // Both the uid object's pointer and the key copied from it must match, so a slot
            // reused for another locator is rejected.
            if (LocatorRecordReads.Pointer(uid) != address.Uid ||
                !LocatorRecordReads.TryReadKey(uid, out var copiedKey) || copiedKey != key)
                return Empty(LocatorRecordIssues.KeyChanged);

            // Copies into System.Numerics values, so the snapshot holds no Unity types and can be
            // compared exactly later.
            var position = Copy(positions[index]);
            var rotation = Copy(rotations[index]);
            var scale = Copy(scales[index]);
            int assetSlot = assetSlots[index];

            var dataSlots = root.Cache._locatorDataAssetCache;
            var firstDataSlots = LocatorRecordReads.Stamp(dataSlots);
            var issues = LocatorRecordIssues.None;
            WorldObjectLocatorData? data = null;
            int? dataInstanceId = null;
            int? dataType = null;
            LocatorPrefabObservation[]? prefabs = null;
            // Asset-slot and data problems do not abort the read; they add an issue flag and the
            // transform values are still returned.
            if (firstDataSlots.List == IntPtr.Zero || assetSlot < 0 || assetSlot >= firstDataSlots.Count)
            {
                issues |= LocatorRecordIssues.AssetSlotUnavailable;
            }
            else
            {
                data = dataSlots[assetSlot];
                // The bool test uses Unity's object operator, which is false for a destroyed
                // native object even if the managed wrapper still exists.
                if (data is null || data.WasCollected || !data)
                {
                    issues |= LocatorRecordIssues.DataUnavailable;
                }
                else
                {
                    dataInstanceId = data.GetInstanceID();
                    dataType = (int)data._type;
                    // Prefab capture can be costly, so it runs only for pointers that are not yet
                    // cached; a cached array is reused as is.
                    if (!prefabCache.TryGetValue(LocatorRecordReads.Pointer(data), out prefabs))
                        prefabCache.Add(LocatorRecordReads.Pointer(data), prefabs = LocatorPrefabReads.Capture(data));
                }
            }

            // Second pass: the group, all six list stamps, the uid and the copied values must all
            // match the first pass, or the whole observation is dropped.
            var finalGroup = root.ResolveGroup(address.Membership, address.MembershipIndex);
            if (LocatorRecordReads.Pointer(finalGroup) != address.Group ||
                LocatorRecordReads.Stamp(finalGroup._uids) != firstUids ||
                LocatorRecordReads.Stamp(finalGroup._positions) != firstPositions ||
                LocatorRecordReads.Stamp(finalGroup._rotations) != firstRotations ||
                LocatorRecordReads.Stamp(finalGroup._scales) != firstScales ||
                LocatorRecordReads.Stamp(finalGroup._locatorDataCacheIndexes) != firstSlots ||
                LocatorRecordReads.Stamp(root.Cache._locatorDataAssetCache) != firstDataSlots)
                return Empty(LocatorRecordIssues.ReferencesChanged);
            if (LocatorRecordReads.Pointer(uids[index]) != address.Uid ||
                !LocatorRecordReads.TryReadKey(uids[index], out var finalKey) || finalKey != key)
                return Empty(LocatorRecordIssues.KeyChanged);
            // Values are compared exactly; any change at all, such as a moved position, rejects
            // the snapshot.
            if (!Copy(positions[index]).Equals(position) || !Copy(rotations[index]).Equals(rotation) ||
                !Copy(scales[index]).Equals(scale) || assetSlots[index] != assetSlot)
                return Empty(LocatorRecordIssues.ReferencesChanged);
            // Only checked when the slot was in range, and it confirms that the cache slot still
            // holds the same data object.
            if (assetSlot >= 0 && assetSlot < firstDataSlots.Count &&
                LocatorRecordReads.Pointer(dataSlots[assetSlot]) != LocatorRecordReads.Pointer(data))
                return Empty(LocatorRecordIssues.ReferencesChanged);
            // Only applies when the data was live in the first pass; its instance id and type must
            // not have changed.
            if (dataInstanceId is not null &&
                (data!.WasCollected || !data || data.GetInstanceID() != dataInstanceId || (int)data._type != dataType))
                return Empty(LocatorRecordIssues.ReferencesChanged);

            return new(
                key,
                address.Membership,
                address.MembershipIndex,
                index,
                issues,
                position,
                rotation,
                scale,
                assetSlot,
                dataInstanceId,
                dataType,
                prefabs);
        }
        catch (Exception error)
        {
            // Any exception ends in a ReadFailed observation, so callers get a result instead of
            // an exception.
            LocatorRecordReads.ReportFailure(error);
            return Empty(LocatorRecordIssues.ReadFailed);
        }
    }

    /// <summary>
    /// Converts Unity structs to System.Numerics component by component.
    /// </summary>
    static Vector3 Copy(UnityEngine.Vector3 value) => new(value.x, value.y, value.z);
    static Quaternion Copy(UnityEngine.Quaternion value) => new(value.x, value.y, value.z, value.w);
}

/// <summary>
/// Holds one prefab id taken from a BoltEntity on a tree's fractured trunk object.
/// </summary>
public sealed class FallingPrefabCandidate
{
    internal FallingPrefabCandidate(int prefabId) => PrefabId = prefabId;
    public int PrefabId { get; }
}

/// <summary>
/// Result for one LOD level: its issue flags and the distinct prefab ids accepted for it.
/// </summary>
public sealed class LocatorPrefabObservation
{
    internal LocatorPrefabObservation(int lodIndex, LocatorPrefabIssues issues, IEnumerable<FallingPrefabCandidate> candidates)
    {
        LodIndex = lodIndex;
        Issues = issues;
        // Copies the candidates into a new array, so later changes to the source list do not reach
        // the observation.
        Candidates = Array.AsReadOnly(System.Linq.Enumerable.ToArray(candidates));
    }

    public int LodIndex { get; }
    public LocatorPrefabIssues Issues { get; }
    public IReadOnlyList<FallingPrefabCandidate> Candidates { get; }
    public bool CoverageIsAuthoritative => false;
}

/// <summary>
/// Immutable snapshot of one record; the position, rotation, scale and data fields are null when
/// the read ended early.
/// </summary>
public sealed class LocatorRecordObservation
{
    internal LocatorRecordObservation(
        Guid locatorId,
        LocatorRecordMembership membership,
        int membershipIndex,
        int recordIndex,
        LocatorRecordIssues issues,
        Vector3? position = null,
        Quaternion? rotation = null,
        Vector3? scale = null,
        int? assetSlot = null,
        int? dataInstanceId = null,
        int? dataType = null,
        LocatorPrefabObservation[]? prefabs = null)
    {
        LocatorId = locatorId;
        Membership = membership;
        MembershipIndex = membershipIndex;
        RecordIndex = recordIndex;
        Issues = issues;
        StoredPosition = position;
        StoredRotation = rotation;
        StoredScale = scale;
        CurrentAssetSlot = assetSlot;
        CurrentDataInstanceId = dataInstanceId;
        CurrentDataType = dataType;
        // A null prefab array becomes an empty list, so Prefabs is never null.
        Prefabs = Array.AsReadOnly(prefabs ?? Array.Empty<LocatorPrefabObservation>());
        ObservedAt = DateTimeOffset.UtcNow;
    }

    public Guid LocatorId { get; }
    public LocatorRecordMembership Membership { get; }
    public int MembershipIndex { get; }
    public int RecordIndex { get; }
    public LocatorRecordIssues Issues { get; }
    /// <summary>
    /// Order of precedence is ReadFailed, then changed, then unavailable; for example KeyChanged
    /// with ListsMisaligned gives Changed. AssetSlotUnavailable or DataUnavailable alone still
    /// gives Observed.
    /// </summary>
    public LocatorRecordStatus Status => (Issues & LocatorRecordIssues.ReadFailed) != 0 ? LocatorRecordStatus.Failed
        : (Issues & (LocatorRecordIssues.KeyChanged | LocatorRecordIssues.ReferencesChanged)) != 0 ? LocatorRecordStatus.Changed
        : (Issues & (LocatorRecordIssues.SourceUnavailable | LocatorRecordIssues.ListsUnavailable | LocatorRecordIssues.ListsMisaligned)) != 0 ? LocatorRecordStatus.Unavailable
        : LocatorRecordStatus.Observed;
    public Vector3? StoredPosition { get; }
    public Quaternion? StoredRotation { get; }
    public Vector3? StoredScale { get; }
    public int? CurrentAssetSlot { get; }
    public int? CurrentDataInstanceId { get; }
    public int? CurrentDataType { get; }
    /// <summary>
    /// Null when no data type was read; otherwise a type value of 0 counts as a tree.
    /// </summary>
    public bool? IsTree => CurrentDataType is null ? null : CurrentDataType.Value == 0;
    /// <summary>
    /// Provenance is known only when live data was found in the cache slot during this read.
    /// </summary>
    public LocatorDataProvenance DataProvenance => CurrentDataInstanceId is null
        ? LocatorDataProvenance.Unavailable
        : LocatorDataProvenance.CurrentCacheSlotOnly;
    public IReadOnlyList<LocatorPrefabObservation> Prefabs { get; }
    public DateTimeOffset ObservedAt { get; }
}

public sealed class LocatorRecordCursor
{
    internal LocatorRecordCursor(Guid locatorId, long generation, int offset)
    {
        LocatorId = locatorId;
        Generation = generation;
        Offset = offset;
    }

    public Guid LocatorId { get; }
    public long Generation { get; }
    public int Offset { get; }
}

/// <summary>
/// One page of observations together with the index state that produced it.
/// </summary>
public sealed class LocatorRecordPage
{
    internal LocatorRecordPage(Guid locatorId, long generation, int offset, int indexedMatchCount, DateTimeOffset scanStartedAt, DateTimeOffset? scanCompletedAt, bool indexHadReadFailures, LocatorRecordObservation[] records)
    {
        LocatorId = locatorId;
        Generation = generation;
        Offset = offset;
        IndexedMatchCount = indexedMatchCount;
        ScanStartedAt = scanStartedAt;
        ScanCompletedAt = scanCompletedAt;
        IndexHadReadFailures = indexHadReadFailures;
        Records = Array.AsReadOnly(records);
        // For example, offset 8 with 8 records and 20 matches gives a cursor at 16; offset 16 with
        // 4 records reaches 20 and gives none.
        int next = offset + records.Length;
        NextCursor = next < indexedMatchCount ? new LocatorRecordCursor(locatorId, generation, next) : null;
        ReadAt = DateTimeOffset.UtcNow;
    }

    public Guid LocatorId { get; }
    public long Generation { get; }
    public int Offset { get; }
    public int IndexedMatchCount { get; }
    public DateTimeOffset ScanStartedAt { get; }
    public DateTimeOffset? ScanCompletedAt { get; }
    /// <summary>
    /// With no completion time, the index pass is still building, so later pages may differ.
    /// </summary>
    public LocatorRecordScanStatus ScanStatus => ScanCompletedAt is null
        ? LocatorRecordScanStatus.Building
        : LocatorRecordScanStatus.PassCompleted;
    public bool IndexHadReadFailures { get; }
    public IReadOnlyList<LocatorRecordObservation> Records { get; }
    public LocatorRecordCursor? NextCursor { get; }
    public DateTimeOffset ReadAt { get; }
    public bool CoverageIsAuthoritative => false;
}

/// <summary>
/// Follows data, then LOD prefab, then TreeSwapper, then cut prefab, then TreeCutManager, then
/// fractured trunk, then BoltEntity to find falling-tree prefab ids.
/// </summary>
internal static class LocatorPrefabReads
{
    /// <summary>
    /// Cap on transforms visited per cut prefab, counting the root, so the cost stays bounded for
    /// large hierarchies.
    /// </summary>
    const int MaxTransformNodes = 128;

    /// <summary>
    /// Always captures all three LODs, 0 to 2, in that order.
    /// </summary>
    internal static LocatorPrefabObservation[] Capture(WorldObjectLocatorData data) =>
        [CaptureLod(data, 0), CaptureLod(data, 1), CaptureLod(data, 2)];

    /// <summary>
    /// First phase reads the chain and gathers manager entries; second phase checks each link again
    /// and accepts ids only if the chain still holds.
    /// </summary>
    static LocatorPrefabObservation CaptureLod(WorldObjectLocatorData data, int lodIndex)
    {
        var issues = LocatorPrefabIssues.None;
        List<FallingPrefabCandidate>? candidates = null;
        var pending = new List<(TreeCutManager Manager, GameObject? Fractured, BoltEntity? Bolt, int? PrefabId)>();
        GameObject? lodPrefab = null;
        TreeSwapper? swapper = null;
        GameObject? cutPrefab = null;
        // These flags record which links were actually read, so the second phase checks only those
        // links.
        bool lodRead = false;
        bool cutRead = false;

        try
        {
            if (!IsLive(data))
                issues |= LocatorPrefabIssues.ReadFailed;
            else
            {
                lodPrefab = ReadLod(data, lodIndex);
                lodRead = true;
                if (!IsLive(lodPrefab))
                    issues |= LocatorPrefabIssues.MissingLodPrefab;
                else
                {
                    swapper = lodPrefab.GetComponent<TreeSwapper>();
                    if (!IsLive(swapper)) issues |= LocatorPrefabIssues.MissingSwapper;
                    else
                    {
                        cutPrefab = swapper._treeToCutDownPrefab;
                        cutRead = true;
                        if (!IsLive(cutPrefab)) issues |= LocatorPrefabIssues.MissingCutPrefab;
                        else
                        {
                            pending = [];
                            Traverse(cutPrefab, pending, ref issues);
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            issues |= LocatorPrefabIssues.ReadFailed;
        }

        try
        {
            // chainLive becomes false at any broken link, and then no candidates are accepted.
            bool chainLive = lodRead && IsLive(data);
            // The LOD slot on the data must still hold the same prefab object that was read in the
            // first phase.
            if (lodRead && (!chainLive || !SameReference(lodPrefab, ReadLod(data!, lodIndex))))
            {
                issues |= LocatorPrefabIssues.ReferencesChanged;
                chainLive = false;
            }

            // The swapper must still be on the LOD prefab and still point to the same cut prefab.
            if (cutRead && (!IsLive(lodPrefab) || !IsLive(swapper) ||
                !SameReference(swapper, lodPrefab!.GetComponent<TreeSwapper>()) ||
                !SameReference(cutPrefab, swapper!._treeToCutDownPrefab)))
            {
                issues |= LocatorPrefabIssues.ReferencesChanged;
                chainLive = false;
            }

            if (chainLive && pending.Count > 0)
            {
                HashSet<int>? accepted = null;
                foreach (var entry in pending)
                {
                    try
                    {
                        // The manager must still be live and still hold the same fractured trunk
                        // object that was recorded.
                        if (!IsLive(entry.Manager) || !SameReference(entry.Fractured, entry.Manager._trunkFractured))
                        {
                            issues |= LocatorPrefabIssues.ReferencesChanged;
                            continue;
                        }

                        var root = cutPrefab!.transform;
                        var manager = entry.Manager.transform;
                        // The manager must still be the cut prefab's root or one of its
                        // descendants.
                        if (!SameReference(root, manager) && !manager.IsChildOf(root))
                        {
                            issues |= LocatorPrefabIssues.ReferencesChanged;
                            continue;
                        }

                        // Entries without a prefab id, where the trunk or its BoltEntity was
                        // missing, skip this check and add no candidate.
                        if (entry.PrefabId is not null &&
                            (!SameReference(entry.Bolt, entry.Fractured!.GetComponent<BoltEntity>()) ||
                             entry.Bolt!.prefabId.Value != entry.PrefabId.Value))
                        {
                            issues |= LocatorPrefabIssues.ReferencesChanged;
                            continue;
                        }

                        if (entry.PrefabId is int prefabId)
                        {
                            // The set removes duplicates across managers; two managers that report
                            // prefab id 5 give one candidate.
                            accepted ??= [];
                            if (accepted.Add(prefabId))
                                (candidates ??= []).Add(new FallingPrefabCandidate(prefabId));
                        }
                    }
                    catch (Exception)
                    {
                        // A failure in one entry flags ReadFailed but the remaining entries are
                        // still checked.
                        issues |= LocatorPrefabIssues.ReadFailed;
                    }
                }
            }
        }
        catch (Exception)
        {
            issues |= LocatorPrefabIssues.ReadFailed;
            // A failure outside the loop discards every candidate for this LOD, even ones already
            // accepted.
            candidates = null;
        }

        return new(
            lodIndex,
            issues,
            candidates is null ? Array.Empty<FallingPrefabCandidate>() : candidates);
    }

    /// <summary>
    /// Depth-first walk with an explicit stack; nodes counts the transforms pushed so far,
    /// including the root.
    /// </summary>
    static void Traverse(
        GameObject cutPrefab,
        List<(TreeCutManager Manager, GameObject? Fractured, BoltEntity? Bolt, int? PrefabId)> pending,
        ref LocatorPrefabIssues issues)
    {
        var stack = new Stack<Transform>();
        stack.Push(cutPrefab.transform);
        int nodes = 1;
        bool managerSeen = false;

        while (stack.Count > 0)
        {
            var node = stack.Pop();
            try
            {
                if (!IsLive(node)) { issues |= LocatorPrefabIssues.ReadFailed; continue; }
                var manager = node.GetComponent<TreeCutManager>();
                if (IsLive(manager))
                {
                    managerSeen = true;
                    ReadManager(manager, pending, ref issues);
                }

                int count = node.childCount;
                // For example, with nodes at 120 and 20 children, only 8 are pushed,
                // TraversalLimit is set and nodes reaches 128, so deeper nodes push nothing.
                int allowed = Math.Min(count, MaxTransformNodes - nodes);
                if (allowed < count) issues |= LocatorPrefabIssues.TraversalLimit;
                nodes += allowed;
                // Children are pushed in reverse, so child 0 is popped first.
                for (int i = allowed - 1; i >= 0; i--)
                {
                    try { stack.Push(node.GetChild(i)); }
                    catch (Exception) { issues |= LocatorPrefabIssues.ReadFailed; }
                }
            }
            catch (Exception)
            {
                issues |= LocatorPrefabIssues.ReadFailed;
            }
        }

        // MissingManager is reported only after a complete walk without errors, because skipped or
        // failed nodes might have held a manager.
        if (!managerSeen && (issues & (LocatorPrefabIssues.TraversalLimit | LocatorPrefabIssues.ReadFailed)) == 0)
            issues |= LocatorPrefabIssues.MissingManager;
    }

    /// <summary>
    /// The finally block records every manager, even after an early return or an exception, so
    /// partial entries are also checked again later.
    /// </summary>
    static void ReadManager(
        TreeCutManager manager,
        List<(TreeCutManager Manager, GameObject? Fractured, BoltEntity? Bolt, int? PrefabId)> pending,
        ref LocatorPrefabIssues issues)
    {
        GameObject? fractured = manager._trunkFractured;
        BoltEntity? bolt = null;
        int? prefabId = null;
        try
        {
            if (!IsLive(fractured)) { issues |= LocatorPrefabIssues.MissingFracturedObject; return; }
            bolt = fractured.GetComponent<BoltEntity>();
            if (!IsLive(bolt)) { issues |= LocatorPrefabIssues.MissingBoltEntity; return; }
            prefabId = bolt.prefabId.Value;
        }
        finally
        {
            pending.Add((manager, fractured, bolt, prefabId));
        }
    }

    /// <summary>
    /// Any index other than 0 or 1 reads the LOD 2 prefab.
    /// </summary>
    static GameObject? ReadLod(WorldObjectLocatorData data, int lodIndex) => lodIndex switch
    {
        0 => data._lod0Prefab,
        1 => data._lod1Prefab,
        _ => data._lod2Prefab,
    };

    /// <summary>
    /// Checks for a null wrapper, a collected wrapper and a destroyed native object.
    /// </summary>
    static bool IsLive(UnityEngine.Object? value) => value is not null && !value.WasCollected && value;

    /// <summary>
    /// Null before matches only null after; otherwise both objects must be live and share the same
    /// native pointer.
    /// </summary>
    static bool SameReference(UnityEngine.Object? before, UnityEngine.Object? after)
    {
        if (before is null) return after is null;
        return IsLive(before) && IsLive(after) && before.Pointer == after!.Pointer;
    }
}
