using Bolt;
using Sons.Gameplay;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// One player occupying one active seat in a source cart.
/// </summary>
public sealed record CartMigrationPlayer(
    int Slot,
    ulong SeatNetworkId,
    ulong PlayerNetworkId,
    BoltEntity Entity,
    BoltEntity DriverGhost,
    PlayerGolfCartAction LocalAction,
    Transform Rig,
    Transform Projection,
    Animator Animator);

/// <summary>
/// One source-occupancy snapshot for an ordered cart migration.
/// </summary>
public sealed class CartPlayerMigrationContext
{
    /// <summary>
    /// Internal, so only this assembly can build a snapshot.
    /// </summary>
    internal CartPlayerMigrationContext(
        BoltMigrationPlan plan,
        BoltMigrationRole role,
        BoltEntity original,
        IReadOnlyList<CartMigrationPlayer> players)
    {
        Plan = plan;
        Role = role;
        OriginalCart = original;
        // The list is kept by reference, not copied, so later changes made by its owner show
        // through here.
        Players = players;
    }

    public BoltMigrationPlan Plan { get; }
    public BoltMigrationRole Role { get; }
    public BoltEntity OriginalCart { get; }
    public IReadOnlyList<CartMigrationPlayer> Players { get; }
}
