/*
 * Evidence flags and read status for placement nodes. PlacementNodeEvidence has no None member, so
 * 0 means no evidence. Evidence combines; for example, BoltFactoryReturn | NativeGhostShown is 5.
 */
using System;

namespace Dortelio.Sons;

[Flags]
public enum PlacementNodeEvidence
{
    BoltFactoryReturn = 1,
    NativeActiveNode = 2,
    NativeGhostShown = 4
}

public enum PlacementReadStatus
{
    Success,
    Unavailable,
    WrongThread,
    NotServer,
    InvalidRequest,
    RequestClosed,
    ParentUnavailable,
    ParentChanged,
    NonFinitePose,
    Failed,
    InvalidArgument,
    SourceUnavailable,
    TargetUnavailable,
    PredictionUnavailable,
    StaleStructure,
    FrameChanged,
    SelectionAbsent
}
