/*
 * Read-only views of the local player's armour for one frame. The slot struct holds the values
 * taken from a single armour slot. The armour snapshot pairs a local player snapshot with a
 * StrictCombatArmour reader. Frame, binding and server state come from the player snapshot, and
 * the armour fields and slot lookups come from the reader. Neither type reads game objects itself.
 */
using Bolt;
using global::Sons.Wearable.Armour;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace Dortelio.Sons.Combat;

/// <summary>
/// Immutable per-slot values. The constructor is internal, so only code in this assembly builds
/// them; every property is fixed at construction.
/// </summary>
public readonly struct StrictCombatArmourSlotSnapshot
{
    internal StrictCombatArmourSlotSnapshot(
        int slot,
        int orderIndex,
        int itemId,
        int pieceInstanceId,
        int instanceId,
        bool isEquipped,
        bool hasInstance,
        float remainingPoints)
    {
        Slot = slot;
        OrderIndex = orderIndex;
        ItemId = itemId;
        PieceInstanceId = pieceInstanceId;
        InstanceId = instanceId;
        IsEquipped = isEquipped;
        HasInstance = hasInstance;
        RemainingPoints = remainingPoints;
    }

    public int Slot { get; }
    public int OrderIndex { get; }
    public int ItemId { get; }
    public int PieceInstanceId { get; }
    public int InstanceId { get; }
    public bool IsEquipped { get; }
    public bool HasInstance { get; }
    public float RemainingPoints { get; }
}

/// <summary>
/// Holds no armour values of its own. Every public member forwards either to Player or to Native.
/// </summary>
public sealed class StrictCombatArmourSnapshot
{
    internal StrictCombatArmourSnapshot(
        StrictCombatLocalSnapshot player,
        StrictCombatArmour native)
    {
        Player = player;
        Native = native;
    }

    internal StrictCombatLocalSnapshot Player { get; }
    internal StrictCombatArmour Native { get; }
    /// <summary>
    /// Frame, Binding and ServerState come from the same player snapshot, so armour reads stay tied
    /// to the frame and binding under which health was read.
    /// </summary>
    public int Frame => Player.Frame;
    public StrictCombatBinding Binding => Player.Binding;
    public StrictCombatSnapshot ServerState => Player.ServerState;
    public int ArmourSystemInstanceId => Native.ArmourSystemInstanceId;
    public int SlotCount => Native.SlotCount;
    public int OrderCount => Native.OrderCount;
    public int NextAvailableOrderIndex => Native.NextAvailableOrderIndex;
    public float GoldenGeneralMultiplier => Native.GoldenGeneralMultiplier;
    public float GoldenDemonicMultiplier => Native.GoldenDemonicMultiplier;
    public bool IsEnabled => Native.IsEnabled;
    public bool ActiveInHierarchy => Native.ActiveInHierarchy;

    /// <summary>
    /// Slot lookup is delegated to the native reader, which decides both the result and what the
    /// out value holds.
    /// </summary>
    public bool TryGetSlot(int slot, out StrictCombatArmourSlotSnapshot snapshot)
    {
        return Native.TryGetSlot(slot, out snapshot);
    }

    /// <summary>
    /// Maps a position in the armour order to a slot number. Range handling belongs to the native
    /// reader.
    /// </summary>
    public bool TryGetOrderSlot(int index, out int slot)
    {
        return Native.TryGetOrderSlot(index, out slot);
    }
}
