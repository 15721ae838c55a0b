/*
 * Enums describing water: which water to select, whether a contact's identity resolved, which
 * continuation issues remain open, and what kind of collider identity was found.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Object = UnityEngine.Object;
using Vector3 = UnityEngine.Vector3;

namespace Dortelio.Sons;

public enum WaterSelection
{
    NearbyColumn,
    ContainingNonOceanVolume
}

public enum WaterContactIdentityStatus
{
    Resolved,
    NoStableIdentity,
    NotLoaded,
    IdentityChanged,
    AmbiguousIdentity,
    ConfigurationChanged,
    UnsupportedShape
}

/// <summary>
/// The members are powers of two from 1 to 128, so issues combine. For example,
/// ContactIdentityUnresolved | NativeInitializationPending is 1 | 64 = 65, and testing with &amp;
/// pulls out each issue.
/// </summary>
[Flags]
public enum WaterContactContinuationIssues
{
    None = 0,
    ContactIdentityUnresolved = 1,
    LoadedWaterLifetimeUnresolved = 2,
    SensorTopologyUnresolved = 4,
    CaveOverrideUnresolved = 8,
    OceanQueryContinuationUnresolved = 16,
    AuthenticatedHistoryRequired = 32,
    NativeInitializationPending = 64,
    NativeCleanupPending = 128
}

/// <summary>
/// Stored as a byte. UnresolvedSceneCollider is 0, so a default identity kind reads as unresolved.
/// </summary>
public enum WaterColliderIdentityKind : byte
{
    UnresolvedSceneCollider,
    BoltRootCollider,
    DestroyedCollider,
    SceneCollider,
    BoltDescendantCollider
}
