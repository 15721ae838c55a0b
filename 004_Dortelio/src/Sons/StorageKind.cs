/*
 * Storage kinds, add and remove operations, and storage read outcomes.
 */
using UnityEngine;

namespace Dortelio.Sons;

public enum StorageKind
{
    Stationary,
    Mobile
}

public enum StorageOperation
{
    Add,
    Remove
}

/// <summary>
/// Success is 0. The later members are failure reasons numbered in order, up to ScanLimitExceeded
/// at 15.
/// </summary>
public enum StorageReadStatus
{
    Success,
    WrongThread,
    RequestClosed,
    NotServer,
    TargetUnavailable,
    StorageUnavailable,
    UnsupportedStorage,
    StorageOwnerMismatch,
    StorageStateUnavailable,
    SlotOutOfRange,
    SlotUnavailable,
    ItemStateUnavailable,
    Failed,
    InvalidLimit,
    BindingChanged,
    ScanLimitExceeded
}
