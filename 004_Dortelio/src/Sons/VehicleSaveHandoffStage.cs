/*
 * Vehicle preservation blockers as a bit-flag set, and the stages of a vehicle save handoff.
 * Several blockers can be held in one value at once.
 */
using System;
using Dortelio.Sons.Combat;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Each member is a distinct power of two, so blockers combine with |. For example,
/// WriterQuiescence | SaveRegistryHandoff is 1 | 4 = 5, and None (0) means no blocker is set.
/// </summary>
[Flags]
public enum VehiclePreservationBlockers
{
    None = 0,
    WriterQuiescence = 1 << 0,
    NetworkTransformHistory = 1 << 1,
    SaveRegistryHandoff = 1 << 2,
    InboundReferences = 1 << 3,
    OccupantLifecycle = 1 << 4,
    LocalControllerLifecycle = 1 << 5,
    NativePhysicsHistory = 1 << 6,
    StorageInstancesAndCallbacks = 1 << 7,
    UnresolvedReference = 1 << 8,
    LocalConnectionObserved = 1 << 9,
    LocalConnectionUnavailable = 1 << 10,
    OpaqueStorageToken = 1 << 11,
    OpaqueSaveData = 1 << 12
}

/// <summary>
/// Prepared is 0 and the default. The members are numbered in declaration order.
/// </summary>
public enum VehicleSaveHandoffStage
{
    Prepared,
    Bound,
    SavingResumed,
    Cancelled,
    Unconfirmed,
    KnownValuesRestored,
    WritersResumed
}
