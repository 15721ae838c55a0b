/*
 * Statuses, provenance, membership and issue flags for reading native locator records. The two
 * issue enums are bit sets in which None means no problem was recorded and several problems can
 * combine; for example, MissingSwapper | ReadFailed is 130. The read status separates thread,
 * disposal, request, cursor, manager and cache failures from a Changed result.
 */
using System;

namespace Dortelio.Sons;

public enum LocatorRecordReadStatus
{
    Success,
    Unavailable,
    WrongThread,
    Disposed,
    InvalidRequest,
    InvalidCursor,
    ManagerUnavailable,
    CacheUnavailable,
    Changed,
    Failed
}

public enum LocatorDataProvenance
{
    Unavailable,
    /// <summary>
    /// Only the current cache slot is captured.
    /// </summary>
    CurrentCacheSlotOnly
}

public enum LocatorRecordStatus
{
    Observed,
    Unavailable,
    Changed,
    Failed
}

/// <summary>
/// Relationship between a logical record key and its native locator collections.
/// </summary>
public enum LocatorRecordMembership
{
    Grouped,
    UngroupedWorldId,
    Ungrouped
}

public enum LocatorRecordScanStatus
{
    Building,
    PassCompleted
}

[Flags]
public enum LocatorPrefabIssues
{
    None = 0,
    MissingLodPrefab = 1,
    MissingSwapper = 2,
    MissingCutPrefab = 4,
    MissingManager = 8,
    MissingFracturedObject = 16,
    MissingBoltEntity = 32,
    TraversalLimit = 64,
    ReadFailed = 128,
    ReferencesChanged = 256,
}

/// <summary>
/// ReferencesChanged is 64 here but 256 in LocatorPrefabIssues, so a cast between the two issue
/// types does not keep its meaning.
/// </summary>
[Flags]
public enum LocatorRecordIssues
{
    None = 0,
    SourceUnavailable = 1,
    ListsUnavailable = 2,
    ListsMisaligned = 4,
    KeyChanged = 8,
    AssetSlotUnavailable = 16,
    DataUnavailable = 32,
    ReferencesChanged = 64,
    ReadFailed = 128,
}
