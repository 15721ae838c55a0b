/*
 * Outcomes for hit results and for changing, removing or reading stored roles. Each enum numbers
 * its members implicitly from 0.
 */
using System.Diagnostics.CodeAnalysis;
using Dortelio.Sons.Combat;
using Vector3 = UnityEngine.Vector3;

namespace Dortelio.Sons;

/// <summary>
/// Applied is 0 and the default, so an unset hit outcome reads as Applied.
/// </summary>
public enum VailHitOutcomeStatus
{
    Applied,
    NoHealthChange,
    Rejected,
    ActorUnavailable,
    ActorChanged,
    NativeException,
    NotObserved
}

/// <summary>
/// Updated and Unchanged lead as values 0 and 1. The remaining members are failures, ending with
/// UpdateUncertain.
/// </summary>
public enum StoredRoleChangeStatus
{
    Updated,
    Unchanged,
    Unavailable,
    WrongThread,
    InvalidSteamId,
    InvalidRole,
    NotServer,
    NotReady,
    RoleDataUnavailable,
    PreconditionChanged,
    Failed,
    UpdateUncertain
}

/// <summary>
/// Mirrors the change enum, with Removed and AlreadyMissing in place of Updated and Unchanged, and
/// no InvalidRole member.
/// </summary>
public enum StoredRoleRemovalStatus
{
    Removed,
    AlreadyMissing,
    Unavailable,
    WrongThread,
    InvalidSteamId,
    NotServer,
    NotReady,
    RoleDataUnavailable,
    PreconditionChanged,
    Failed,
    RemovalUncertain
}
