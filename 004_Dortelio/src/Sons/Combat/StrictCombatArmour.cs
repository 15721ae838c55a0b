/*
 * Takes a validated snapshot of a PlayerArmourSystem's slot order, per-slot data, pieces and
 * instances, and compares snapshots later to tell whether the same native objects and values are
 * still in place. TryCapture is the only way to build a snapshot. It checks counts, finite
 * numbers, order uniqueness and object liveness, and wraps each native object in a RetainedObject
 * that keeps its pointer and Unity instance id. Matches, HasSamePiece, HasSameLayout and
 * HasSameBrokenPiece then compare two snapshots at different strictness levels.
 * StrictCombatLifeBarrier holds one life's stats and vitals references, a life generation that
 * only moves forward one step at a time, a retire flag that is never cleared, and a breathing
 * barrier swapped in by compare-exchange.
 */
using System;
using System.Threading;
using Sons.Items;
using Sons.Wearable;
using Sons.Wearable.Armour;
using UnityEngine;
using UnityEngine.Events;

namespace Dortelio.Sons.Combat;

/// <summary>
/// Immutable snapshot: every field is assigned once in the private constructor, and comparisons
/// only read both sides.
/// </summary>
internal sealed class StrictCombatArmour
{
    /// <summary>
    /// Upper bound for both the order list and the slot data list; a larger count makes TryCapture
    /// report LimitReached.
    /// </summary>
    private const int MaximumSlots = 12;
    private readonly RetainedObject _system;
    private readonly RetainedObject _gameObject;
    private readonly RetainedObject _orderList;
    private readonly RetainedObject _dataList;
    /// <summary>
    /// _data, _pieces and _instances run parallel to _slots, with one entry per slot index.
    /// </summary>
    private readonly RetainedObject[] _data;
    private readonly RetainedObject[] _pieces;
    private readonly RetainedObject[] _instances;
    /// <summary>
    /// _order[i] is the slot at order position i; TryCapture guarantees each slot appears at most
    /// once.
    /// </summary>
    private readonly int[] _order;
    private readonly StrictCombatArmourSlotSnapshot[] _slots;

    private StrictCombatArmour(
        PlayerArmourSystem system,
        RetainedObject retainedSystem,
        RetainedObject gameObject,
        RetainedObject orderList,
        RetainedObject dataList,
        RetainedObject[] data,
        RetainedObject[] pieces,
        RetainedObject[] instances,
        int[] order,
        StrictCombatArmourSlotSnapshot[] slots,
        int nextAvailableOrderIndex,
        float goldenGeneralMultiplier,
        float goldenDemonicMultiplier,
        bool isEnabled,
        bool activeInHierarchy)
    {
        System = system;
        _system = retainedSystem;
        _gameObject = gameObject;
        _orderList = orderList;
        _dataList = dataList;
        _data = data;
        _pieces = pieces;
        _instances = instances;
        _order = order;
        _slots = slots;
        NextAvailableOrderIndex = nextAvailableOrderIndex;
        GoldenGeneralMultiplier = goldenGeneralMultiplier;
        GoldenDemonicMultiplier = goldenDemonicMultiplier;
        IsEnabled = isEnabled;
        ActiveInHierarchy = activeInHierarchy;
    }

    internal PlayerArmourSystem System { get; }
    internal int ArmourSystemInstanceId => _system.InstanceId;
    internal int SlotCount => _slots.Length;
    internal int OrderCount => _order.Length;
    internal int NextAvailableOrderIndex { get; }
    internal float GoldenGeneralMultiplier { get; }
    internal float GoldenDemonicMultiplier { get; }
    internal bool IsEnabled { get; }
    internal bool ActiveInHierarchy { get; }

    internal bool TryGetSlot(int slot, out StrictCombatArmourSlotSnapshot snapshot)
    {
        snapshot = default;
        // The unsigned cast also rejects negatives: -1 becomes 4294967295, which is never below
        // the length.
        if ((uint)slot >= (uint)_slots.Length) return false;

        snapshot = _slots[slot];
        return true;
    }

    internal bool TryGetOrderSlot(int index, out int slot)
    {
        // Order positions are reported as slot numbers, so -1 here means the index was outside the
        // order list.
        slot = -1;
        if ((uint)index >= (uint)_order.Length) return false;

        slot = _order[index];
        return true;
    }

    /// <summary>
    /// Returns the slot data object captured for this slot, or null when the slot is out of range,
    /// when the retained object no longer passes its own pointer and liveness comparison, or when
    /// any native access throws.
    /// </summary>
    internal PlayerArmourSystem.ArmourSlotData? GetRetainedSlotData(int slot)
    {
        try
        {
            if (slot < 0 || slot >= _data.Length ||
                !_data[slot].Matches(_data[slot])) return null;

            return _data[slot].Value as PlayerArmourSystem.ArmourSlotData;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The status is reassigned before each group of checks, so a false return names the stage that
    /// failed: NativeUnavailable for missing roots, LimitReached for oversized lists, InvalidState
    /// for bad values, IdentityUnavailable for dead per-slot objects, and Failed for any exception.
    /// </summary>
    internal static bool TryCapture(
        PlayerArmourSystem system,
        out StrictCombatArmour? capture,
        out StrictCombatArmourReadStatus status)
    {
        capture = null;
        status = StrictCombatArmourReadStatus.NativeUnavailable;
        try
        {
            if (!Live(system)) return false;

            var gameObject = system.gameObject;
            var order = system._armourSlotOrder;
            var dataList = system._armourSlotData;
            if (!Live(gameObject) || !Live(order) || !Live(dataList)) return false;
            var retainedSystem = new RetainedObject(system);
            var retainedGameObject = new RetainedObject(gameObject);
            var retainedOrder = new RetainedObject(order);
            var retainedData = new RetainedObject(dataList);

            var orderCount = order.Count;
            var slotCount = dataList.Count;
            // Negative counts are rejected together with oversized ones, so the array allocations
            // below never see a bad length.
            if (orderCount < 0 || orderCount > MaximumSlots ||
                slotCount < 0 || slotCount > MaximumSlots)
            {
                status = StrictCombatArmourReadStatus.LimitReached;
                return false;
            }

            status = StrictCombatArmourReadStatus.InvalidState;
            var generalMultiplier = system._goldenArmourGeneralDamageMultiplier;
            var demonicMultiplier = system._goldenArmourDemonicDamageMultiplier;
            // NaN or infinite multipliers make the capture invalid; Matches later compares them
            // bit for bit.
            if (!float.IsFinite(generalMultiplier) ||
                !float.IsFinite(demonicMultiplier)) return false;

            var orderSlots = new int[orderCount];
            // seenSlots maps a slot to its order position, with -1 meaning the slot is not
            // ordered. For example, order [2,0] with three slots gives [1,-1,0], and a second 2
            // would fail the seenSlots check.
            var seenSlots = new int[slotCount];
            Array.Fill(seenSlots, -1);
            for (var index = 0; index < orderCount; index++)
            {
                var slot = (int)order[index];
                if (slot < 0 || slot >= slotCount || seenSlots[slot] != -1) return false;

                orderSlots[index] = slot;
                seenSlots[slot] = index;
            }

            var data = new RetainedObject[slotCount];
            var pieces = new RetainedObject[slotCount];
            var instances = new RetainedObject[slotCount];
            var slots = new StrictCombatArmourSlotSnapshot[slotCount];
            for (var index = 0; index < slotCount; index++)
            {
                // Each slot data entry must be live before any of its fields are read.
                status = StrictCombatArmourReadStatus.IdentityUnavailable;
                var slotData = dataList[index];
                if (!Live(slotData)) return false;

                data[index] = new RetainedObject(slotData);
                status = StrictCombatArmourReadStatus.InvalidState;
                // The entry's own Slot value must equal its list position, so a slot number can
                // index every parallel array.
                if ((int)slotData.Slot != index) return false;

                var points = slotData.RemainingArmourpoints;
                if (!float.IsFinite(points)) return false;

                var piece = slotData.ArmourPiece;
                var instance = slotData.ArmourInstance;
                status = StrictCombatArmourReadStatus.IdentityUnavailable;
                // A null piece or instance is allowed for an empty slot, but a non-null one must
                // still be a live native object.
                if ((piece is not null && !Live(piece)) ||
                    (instance is not null &&
                     !Live((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)instance))) return false;

                pieces[index] = new RetainedObject(piece);
                instances[index] = new RetainedObject(instance);
                // When a piece and an instance are both present, the instance must also be a live
                // Unity object.
                if (piece is not null && instance is not null &&
                    !instances[index].UnityAlive) return false;

                // An empty slot records item id 0, while a present piece must have a positive id.
                var pieceInstanceId = piece?._itemId ?? 0;
                status = StrictCombatArmourReadStatus.InvalidState;
                if (piece is not null && pieceInstanceId <= 0) return false;

                // Stores the slot, its order position or -1, the item id, the piece and instance
                // Unity ids (0 when not alive), whether a piece is present, whether the instance
                // is alive, and the remaining points.
                slots[index] = new StrictCombatArmourSlotSnapshot(
                    index,
                    seenSlots[index],
                    pieceInstanceId,
                    pieces[index].InstanceId,
                    instances[index].InstanceId,
                    piece is not null,
                    instances[index].UnityAlive,
                    points);
            }

            capture = new StrictCombatArmour(
                system,
                retainedSystem,
                retainedGameObject,
                retainedOrder,
                retainedData,
                data,
                pieces,
                instances,
                orderSlots,
                slots,
                system._nextAvailableArmourSlotIndex,
                generalMultiplier,
                demonicMultiplier,
                system.enabled,
                gameObject.activeInHierarchy);
            // Success is set only after the snapshot has been fully built.
            status = StrictCombatArmourReadStatus.Success;
            return true;
        }
        catch (Exception)
        {
            // Any exception from native access discards the partial result.
            capture = null;
            status = StrictCombatArmourReadStatus.Failed;
            return false;
        }
    }

    /// <summary>
    /// Strictest comparison: same layout, same scalar state, and per slot the same retained objects
    /// and identical recorded values. Floats are compared bitwise, and any exception counts as a
    /// mismatch.
    /// </summary>
    internal bool Matches(StrictCombatArmour other)
    {
        try
        {
            if (!HasSameLayout(other) ||
                NextAvailableOrderIndex != other.NextAvailableOrderIndex ||
                !SameFloat(GoldenGeneralMultiplier, other.GoldenGeneralMultiplier) ||
                !SameFloat(GoldenDemonicMultiplier, other.GoldenDemonicMultiplier) ||
                IsEnabled != other.IsEnabled ||
                ActiveInHierarchy != other.ActiveInHierarchy) return false;

            for (var slot = 0; slot < _slots.Length; slot++)
            {
                var left = _slots[slot];
                var right = other._slots[slot];
                if (!_data[slot].Matches(other._data[slot]) ||
                    !_pieces[slot].Matches(other._pieces[slot]) ||
                    !_instances[slot].Matches(other._instances[slot]) ||
                    left.Slot != right.Slot ||
                    left.OrderIndex != right.OrderIndex ||
                    left.ItemId != right.ItemId ||
                    left.PieceInstanceId != right.PieceInstanceId ||
                    left.InstanceId != right.InstanceId ||
                    left.IsEquipped != right.IsEquipped ||
                    left.HasInstance != right.HasInstance ||
                    !SameFloat(left.RemainingPoints, right.RemainingPoints)) return false;
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// True when the given slot holds the same data, piece and instance objects in both snapshots
    /// and all four piece and instance objects are alive Unity objects. Remaining points and flags
    /// are not compared.
    /// </summary>
    internal bool HasSamePiece(StrictCombatArmour other, int slot)
    {
        try
        {
            return HasSameLayout(other) &&
                   slot >= 0 &&
                   slot < _slots.Length &&
                   _pieces[slot].UnityAlive &&
                   other._pieces[slot].UnityAlive &&
                   _instances[slot].UnityAlive &&
                   other._instances[slot].UnityAlive &&
                   _data[slot].Matches(other._data[slot]) &&
                   _pieces[slot].Matches(other._pieces[slot]) &&
                   _instances[slot].Matches(other._instances[slot]);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Requires the same counts, the same system, game object and list objects, and the same slot
    /// at every order position. A null argument counts as a mismatch.
    /// </summary>
    internal bool HasSameLayout(StrictCombatArmour? other)
    {
        if (other is null ||
            _slots.Length != other._slots.Length ||
            _order.Length != other._order.Length ||
            !_system.Matches(other._system) ||
            !_gameObject.Matches(other._gameObject) ||
            !_orderList.Matches(other._orderList) ||
            !_dataList.Matches(other._dataList)) return false;

        for (var index = 0; index < _order.Length; index++)
            if (_order[index] != other._order[index]) return false;

        return true;
    }

    /// <summary>
    /// Called on an earlier snapshot with a newer one. It is true when the layout and slot data
    /// object are unchanged, the earlier piece was alive and still passes its own comparison, the
    /// newer capture holds no piece, and the instance passes MatchesAfterDestroy.
    /// </summary>
    internal bool HasSameBrokenPiece(StrictCombatArmour current, int slot)
    {
        try
        {
            return HasSameLayout(current) &&
                   slot >= 0 &&
                   slot < _slots.Length &&
                   _data[slot].Matches(current._data[slot]) &&
                   _pieces[slot].UnityAlive &&
                   _pieces[slot].Matches(_pieces[slot]) &&
                   current._pieces[slot].Value is null &&
                   _instances[slot].MatchesAfterDestroy(current._instances[slot]);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Bitwise equality: 0.0 and -0.0 differ, and a NaN equals only a NaN with the same bits.
    /// </summary>
    private static bool SameFloat(float before, float after) =>
        BitConverter.SingleToInt32Bits(before) == BitConverter.SingleToInt32Bits(after);

    /// <summary>
    /// A wrapper counts as live only when it is non-null, not collected, and still holds a non-zero
    /// native pointer.
    /// </summary>
    private static bool Live(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase? value) =>
        value is not null &&
        !value.WasCollected &&
        value.Pointer != IntPtr.Zero;

    /// <summary>
    /// Adds Unity's implicit bool conversion, which also turns false once the native Unity object
    /// has been destroyed.
    /// </summary>
    private static bool Live(UnityEngine.Object? value) =>
        value is not null &&
        !value.WasCollected &&
        value.Pointer != IntPtr.Zero &&
        value;

    /// <summary>
    /// Records a native object's pointer, Unity liveness and instance id at capture time, so later
    /// comparisons can detect swapped, moved or destroyed objects.
    /// </summary>
    private readonly struct RetainedObject
    {
        internal RetainedObject(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase? value)
        {
            Value = value;
            Pointer = value?.Pointer ?? IntPtr.Zero;
            UnityObject = value as UnityEngine.Object;
            UnityAlive = Live(UnityObject);
            // Instance id is 0 for null, non-Unity or already-destroyed objects.
            InstanceId = UnityAlive ? UnityObject!.GetInstanceID() : 0;
        }

        internal Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase? Value { get; }
        internal int InstanceId { get; }
        internal bool UnityAlive { get; }
        private IntPtr Pointer { get; }
        private UnityEngine.Object? UnityObject { get; }

        /// <summary>
        /// Both sides must be Unity objects with live wrappers whose pointers have not changed and
        /// are equal, and this side must have been alive when captured. If the object is now
        /// destroyed and both sides agree on that, the method returns true; otherwise the instance
        /// ids must still agree.
        /// </summary>
        internal bool MatchesAfterDestroy(RetainedObject current)
        {
            if (!UnityAlive ||
                UnityObject is null || current.UnityObject is null ||
                !Live(Value) || !Live(current.Value) ||
                Value!.Pointer != Pointer ||
                current.Value!.Pointer != current.Pointer ||
                Pointer != current.Pointer) return false;

            var currentAlive = Live(current.UnityObject);
            if (currentAlive != current.UnityAlive ||
                Live(UnityObject) != currentAlive) return false;

            if (!currentAlive) return true;

            return InstanceId == current.InstanceId &&
                   UnityObject!.GetInstanceID() == InstanceId &&
                   current.UnityObject!.GetInstanceID() == current.InstanceId;
        }

        internal bool Matches(RetainedObject other)
        {
            // Two nulls count as a match; one null never matches a non-null.
            if (Value is null || other.Value is null)
                return Value is null && other.Value is null;
            if (!Live(Value) || !Live(other.Value) ||
                Value!.Pointer != Pointer || other.Value!.Pointer != other.Pointer ||
                Pointer != other.Pointer) return false;

            // Objects that are not Unity objects are compared only by their stable, equal
            // pointers.
            if (UnityObject is null || other.UnityObject is null)
                return UnityObject is null && other.UnityObject is null;

            if (UnityAlive != other.UnityAlive ||
                Live(UnityObject) != UnityAlive ||
                Live(other.UnityObject) != other.UnityAlive) return false;
            // Two equally dead Unity objects with the same pointer match without comparing
            // instance ids.
            if (!UnityAlive) return true;

            return InstanceId == other.InstanceId &&
                   UnityObject!.GetInstanceID() == InstanceId &&
                   other.UnityObject!.GetInstanceID() == other.InstanceId;
        }
    }
}

/// <summary>
/// Holds one life of a local player. Its references are fixed at construction, while the life
/// generation, the retire flag and the breathing barrier change over time.
/// </summary>
internal sealed class StrictCombatLifeBarrier
{
    private StrictCombatBreathingBarrier? _breathing;
    private int _retired;

    internal StrictCombatLifeBarrier(
        StrictCombatClient owner,
        StrictCombatLocalPlayer player,
        PlayerStats stats,
        global::Sons.Multiplayer.MultiplayerRespawnTimer timer,
        Vitals vitals,
        global::Sons.StatSystem.HealthStat health,
        global::Sons.StatSystem.SicknessStat sickness,
        ulong lifeGeneration)
    {
        Owner = owner;
        Player = player;
        Stats = stats;
        Timer = timer;
        Vitals = vitals;
        Health = health;
        HealthPointer = health.Pointer;
        Sickness = sickness;
        LifeGeneration = lifeGeneration;
    }

    internal StrictCombatClient Owner { get; }
    internal StrictCombatLocalPlayer Player { get; }
    internal PlayerStats Stats { get; }
    internal global::Sons.Multiplayer.MultiplayerRespawnTimer Timer { get; }
    internal Vitals Vitals { get; }
    internal global::Sons.StatSystem.HealthStat Health { get; }
    internal IntPtr HealthPointer { get; }
    internal global::Sons.StatSystem.SicknessStat Sickness { get; }
    internal ulong LifeGeneration { get; private set; }

    /// <summary>
    /// Volatile read, so another thread sees the latest barrier stored by TryPublishBreathing.
    /// </summary>
    internal StrictCombatBreathingBarrier? Breathing => Volatile.Read(ref _breathing);

    /// <summary>
    /// Stores next only if the current barrier is still previous. For example, publishing with
    /// previous null fails once another barrier has been set.
    /// </summary>
    internal bool TryPublishBreathing(
        StrictCombatBreathingBarrier? previous,
        StrictCombatBreathingBarrier next) =>
        ReferenceEquals(Interlocked.CompareExchange(ref _breathing, next, previous),
            previous);

    internal bool IsRetired => Volatile.Read(ref _retired) != 0;
    internal bool UpdatingVitals { get; set; }
    internal bool InitializingVitals { get; set; }
    internal bool LoadingVitals { get; set; }

    /// <summary>
    /// The flag is set before the breathing barrier is retired and is never cleared.
    /// </summary>
    internal void Retire()
    {
        Interlocked.Exchange(ref _retired, 1);
        Breathing?.Retire();
    }

    /// <summary>
    /// Accepts only a step from the current generation to exactly one more. From 3, only (3, 4)
    /// succeeds. Values 0 and ulong.MaxValue are rejected, so the +1 cannot overflow. A retire that
    /// races in after the update still makes the method return false.
    /// </summary>
    internal bool TryAdvanceLife(ulong previousLife, ulong nextLife)
    {
        if (IsRetired || previousLife == 0UL || previousLife == ulong.MaxValue ||
            LifeGeneration != previousLife || nextLife != previousLife + 1UL) return false;

        LifeGeneration = nextLife;
        return !IsRetired;
    }
}
