/*
 * Weapon observation outcomes and the sources a weapon transform can come from.
 */
using System.Diagnostics.CodeAnalysis;
using Dortelio.Sons.Combat;

namespace Dortelio.Sons;

public enum WeaponObservationStatus
{
    /// <summary>
    /// Unavailable, not Success, is 0 here, so a default status reads as Unavailable.
    /// </summary>
    Unavailable,
    Success,
    WrongThread,
    NotServer,
    WorldUnavailable,
    InvalidRequest,
    BindingChanged,
    EquipmentUnavailable,
    AmbiguousEquipment,
    TransformUnavailable,
    LimitReached,
    Busy,
    ContextChanged,
    InvalidTransform,
    Failed,
    InvalidLaunchOffset
}

/// <summary>
/// Projectile is 0 and the default source. The members number in order up to VisualSpawn at 5.
/// </summary>
public enum WeaponTransformSource
{
    Projectile,
    ProjectileVisual,
    PhysicalSpawn,
    Aim,
    BallisticSpawn,
    VisualSpawn
}
