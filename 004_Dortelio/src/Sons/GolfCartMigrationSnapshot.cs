/*
 * Defines immutable records describing cart occupants, seat identities and radio state, plus a
 * snapshot that holds a cart's encoded payload, network and prefab ids, and seat list, copying
 * arrays on the way in and out.
 */
using System;
using System.Collections.Generic;
using Bolt;
using Sons.Gameplay;
using Sons.Ai.Vail;
using Il2CppInterop.Runtime;

namespace Dortelio.Sons;

public sealed record VehicleRetainedOccupant(
    int Slot, ulong SeatNetworkId, ulong PlayerNetworkId,
    PlayerGolfCartAction LocalPlayerAction, VailActor LocalActor,
    BoltEntity DriverGhost);

public sealed record CartSeatIdentity(
    CartSeatKind Kind,
    ulong NetworkId,
    int PrefabId,
    int ActorUniqueId,
    ulong DriverNetworkId,
    int DriverPrefabId);

public sealed record CartRadioValues(
    bool Present, bool IsOn, int TrackHash, float Volume,
    bool ContinuousPlayback, bool ScreenActive, bool ControlsActive,
    bool UiActive);

public sealed class GolfCartMigrationSnapshot {
    private readonly byte[] _payload;
    public ulong OriginalNetworkId { get; }
    public int PrefabId { get; }
    public IReadOnlyList<CartSeatIdentity> Seats { get; }
    internal GolfCartMigrationSnapshot(byte[] payload, ulong id, int prefab,
            CartSeatIdentity[] seats) {
        // Cloning detaches the snapshot from the caller's array, so later writes to it cannot
        // alter the stored payload.
        _payload = (byte[])payload.Clone();
        OriginalNetworkId = id; PrefabId = prefab;
        // The seat array is cloned before wrapping, so the read-only view cannot change through
        // the caller's array.
        Seats = Array.AsReadOnly((CartSeatIdentity[])seats.Clone());
    }
    /// <summary>
    /// Each call returns a fresh copy, keeping the stored payload unchanged by callers.
    /// </summary>
    public byte[] Encode() => (byte[])_payload.Clone();
}
