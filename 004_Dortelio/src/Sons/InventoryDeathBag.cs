/*
 * Holds server-side custody of one networked death bag's item storage and allows only exactly
 * verified single changes to it. Each bag registers in a static list so that no two custodians
 * share an entity or manager. Current re-checks thread, owner, load count, Bolt server role and
 * native identity before any use. Mutate performs one native add or remove, re-captures the whole
 * map, and requires Confirms to show precisely that change and nothing else. Release is allowed
 * only for a confirmed empty bag, and every failure throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using Bolt;
using Sons.Inventory;
using Sons.Items.Core;
using UnityEngine;

namespace Dortelio.Sons;

public readonly record struct InventoryDeathReceipt(
    ulong Transaction,
    ulong Life,
    ulong BagNetworkId,
    bool Restoring,
    InventoryDeathState State,
    int Completed,
    int Total,
    ulong LastTransaction,
    string Detail);

/// <summary>One synchronous ownership fence around a loaded death bag's entity, manager, storage map and every stack/instance.</summary>
public sealed class InventoryDeathBag
{
    /// <summary>
    /// Captures the map object and every stack keyed by item ID. The bounds are 8192 map entries,
    /// 8192 unique instances overall, and 1,048,576 module-JSON characters shared by all stacks.
    /// IsEmpty stays true while every stack's Count is zero, even if map entries remain.
    /// </summary>
    private sealed class StorageSnapshot
    {
        private readonly IntPtr _map;
        internal readonly Dictionary<int, Stack> Stacks = [];
        internal bool IsEmpty { get; } = true;
        internal StorageSnapshot(ItemInstanceManager manager)
        {
            Require(manager._itemsMap != null && !manager._itemsMap.WasCollected && manager._itemsMap.Count <= 8192, "Bag storage is missing or exceeds its custody bound.");
            _map = manager._itemsMap.Pointer;
            var instances = 0;
            var remaining = 1 << 20;
            var identities = new HashSet<IntPtr>();
            var enumerator = manager._itemsMap.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var pair = enumerator.Current;
                var stack = new Stack(pair.Key, pair.Value, ref remaining);
                instances = checked(instances + stack.Instances.Length);
                Require(instances <= 8192, "Too many unique bag instances.");
                foreach (var instance in stack.Instances) Require(identities.Add(instance.Pointer), "A native instance appears in more than one bag stack.");
                Stacks.Add(pair.Key, stack);
                if (stack.Count != 0) IsEmpty = false;
            }
        }

        /// <summary>
        /// Matches only when the map object, the key set and every stack compare equal.
        /// </summary>
        internal bool Matches(StorageSnapshot other)
        {
            if (_map != other._map || Stacks.Count != other.Stacks.Count) return false;
            foreach (var pair in Stacks)
                if (!other.Stacks.TryGetValue(pair.Key, out var actual) || !pair.Value.Matches(actual)) return false;
            return true;
        }

        /// <summary>
        /// Accepts after as this snapshot with one change: stack id's quantity moved by delta and,
        /// when instance is given, that instance was appended (delta 1) or removed (delta -1).
        /// Every other stack must be unchanged, and no other key may appear. Example: before [A, B]
        /// with Count 2; removing A expects Count 1 with only B left.
        /// </summary>
        internal bool Confirms(StorageSnapshot after, int id, int delta, ItemInstance instance)
        {
            if (_map != after._map) return false;
            foreach (var pair in Stacks)
                if (pair.Key != id && (!after.Stacks.TryGetValue(pair.Key, out var changed) || !pair.Value.Matches(changed))) return false;
            foreach (var key in after.Stacks.Keys) if (key != id && !Stacks.ContainsKey(key)) return false;
            Stacks.TryGetValue(id, out var before);
            after.Stacks.TryGetValue(id, out var actual);
            var expected = (before?.Count ?? 0) + delta;
            if (expected < 0 || (actual?.Count ?? 0) != expected) return false;
            // A stack may vanish only when its quantity reaches zero and it held either no
            // instances or solely the removed one.
            if (actual == null)
                return expected == 0 && before != null && (instance != null
                    ? before.Instances.Length == 1 && InventoryDeath.Same(before.Instances[0], instance)
                    : before.Instances.Length == 0);
            // A surviving stack must keep the same stack, list and definition objects and the same
            // maximum. A newly created stack has no before to compare.
            if (before != null && (before.Identity != actual.Identity || before.List != actual.List ||
                before.Definition != actual.Definition || before.Maximum != actual.Maximum)) return false;
            // The expected list keeps the old order, so an added instance must appear last.
            // Without an instance, the list must stay exactly as it was.
            var expectedInstances = new List<ItemInstance>(before?.Instances ?? []);
            if (instance != null)
            {
                if (delta == 1) expectedInstances.Add(instance);
                else if (delta != -1 || expectedInstances.RemoveAll(item => InventoryDeath.Same(item, instance)) != 1) return false;
            }
            if (expectedInstances.Count != actual.Instances.Length) return false;
            for (var i = 0; i < expectedInstances.Count; i++) if (!InventoryDeath.Same(expectedInstances[i], actual.Instances[i])) return false;
            // Every instance that should remain, at whatever new index, must keep the same module
            // list, module objects and module JSON.
            if (before != null)
                for (var i = 0; i < before.Instances.Length; i++)
                    if (delta >= 0 || !InventoryDeath.Same(before.Instances[i], instance))
                    {
                        var next = Array.FindIndex(actual.Instances, item => InventoryDeath.Same(item, before.Instances[i]));
                        if (next < 0 || !before.SameModules(i, actual, next)) return false;
                    }
            return true;
        }
    }

    /// <summary>
    /// Requires a positive ID that resolves to a live definition with the same ID, and 0 ≤ Count ≤
    /// MaxCount. A unique-instance definition needs exactly one instance per unit, so Count 3 needs
    /// three instances; any other definition needs none.
    /// </summary>
    private sealed class Stack
    {
        internal readonly IntPtr Identity, List, Definition;
        internal readonly int Count, Maximum;
        internal readonly ItemInstance[] Instances;
        private readonly string[] _modules;
        private readonly IntPtr[][] _moduleIdentities;

        internal Stack(int id, ItemInstanceManager.Items stack, ref int remaining)
        {
            var definition = ItemDatabaseManager.ItemById(id);
            Require(id > 0 && InventoryDeath.Live(definition) && definition.Id == id && stack != null && !stack.WasCollected && stack.UniqueInstances != null && !stack.UniqueInstances.WasCollected && stack.Count >= 0 && stack.MaxCount >= stack.Count && stack.UniqueInstances.Count <= 8192 && (definition._eachInstanceIsUnique ? stack.Count == stack.UniqueInstances.Count : stack.UniqueInstances.Count == 0), "Native bag stack identity, definition or quantity is invalid.");
            Identity = stack.Pointer; List = stack.UniqueInstances.Pointer; Definition = definition.Pointer; Count = stack.Count; Maximum = stack.MaxCount;
            Instances = new ItemInstance[stack.UniqueInstances.Count]; _modules = new string[Instances.Length]; _moduleIdentities = new IntPtr[Instances.Length][];
            for (var i = 0; i < Instances.Length; i++)
            {
                var instance = stack.UniqueInstances[i];
                Require(instance != null && !instance.WasCollected && instance._itemID == id, "Bag instance ID differs from its stack.");
                Instances[i] = instance;
                _modules[i] = PlayerInventoryBaseline.CaptureModules(instance);
                remaining -= _modules[i].Length;
                Require(remaining >= 0, "Bag module snapshot exceeds its custody bound.");
                // Slot 0 holds the module list's pointer and slots 1..n hold each module's
                // pointer. SameModules therefore catches a replaced list as well as any swapped,
                // added or removed module.
                _moduleIdentities[i] = new IntPtr[instance._modules.Count + 1];
                _moduleIdentities[i][0] = instance._modules.Pointer;
                for (var j = 0; j < instance._modules.Count; j++) _moduleIdentities[i][j + 1] = instance._modules[j].Pointer;
            }
        }
        internal bool SameModules(int index, Stack other, int next) =>
            _moduleIdentities[index].AsSpan().SequenceEqual(other._moduleIdentities[next]) &&
            PlayerInventoryBaseline.JsonEqual(_modules[index], other._modules[next]);

        /// <summary>
        /// Compares by position: the same objects, quantity and maximum, and at each index the same
        /// instance with unchanged modules.
        /// </summary>
        internal bool Matches(Stack other)
        {
            if (Identity != other.Identity || List != other.List || Definition != other.Definition || Count != other.Count ||
                Maximum != other.Maximum || Instances.Length != other.Instances.Length) return false;
            for (var i = 0; i < Instances.Length; i++)
                if (!InventoryDeath.Same(Instances[i], other.Instances[i]) || !SameModules(i, other, i)) return false;
            return true;
        }
    }

    private readonly PlayerInventoryAuthority _owner;
    private readonly BoltEntity _entity;
    private readonly ItemInstanceManager _manager;
    /// <summary>
    /// Registry shared by all bags. Entries that are released, or that were captured under a
    /// different BeforeLoadCount, are pruned on each construction and ignored by IsHeld.
    /// </summary>
    private static readonly List<InventoryDeathBag> Bound = [];
    /// <summary>
    /// Current fails on any other thread or once BeforeLoadCount differs from the value captured
    /// here.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId, _load = SaveLifecycle.State.BeforeLoadCount;
    private readonly int _entityInstance, _managerInstance;
    private StorageSnapshot _snapshot;
    private bool _writing;
    internal bool Released { get; private set; }
    public ulong NetworkId { get; }
    /// <summary>
    /// Order matters. Fields are set before Current checks them, and the storage must snapshot as
    /// empty. Stale registry entries are pruned before the duplicate check, so only live custodians
    /// can block this bag.
    /// </summary>
    internal InventoryDeathBag(PlayerInventoryAuthority owner, BoltEntity entity, ItemInstanceManager manager)
    {
        _owner = owner; _entity = entity; _manager = manager; NetworkId = entity.networkId.PackedValue;
        _entityInstance = entity.GetInstanceID(); _managerInstance = manager.GetInstanceID();
        Require(Current(owner), "Bag must be a distinct live server-owned entity with its own child storage.");
        _snapshot = new(manager);
        Require(_snapshot.IsEmpty, "Existing native bag contents require explicit custody admission, not adoption.");
        Bound.RemoveAll(bag => bag.Released || bag._load != SaveLifecycle.State.BeforeLoadCount);
        foreach (var bag in Bound) Require(!InventoryDeath.Same(bag._entity, entity) && !InventoryDeath.Same(bag._manager, manager), "Bag already has a custody owner.");
        Bound.Add(this);
    }
    public static bool IsHeld(BoltEntity entity)
    {
        foreach (var bag in Bound)
            if (!bag.Released && bag._load == SaveLifecycle.State.BeforeLoadCount && InventoryDeath.Same(entity, bag._entity)) return true;
        return false;
    }
    /// <summary>
    /// Requires the creating thread, no release, and the same owner and load count. It also needs a
    /// running Bolt server, the same attached owned entity with its original non-zero network ID,
    /// and the same live manager with its transform under the entity's.
    /// </summary>
    internal bool Current(PlayerInventoryAuthority owner) =>
        Environment.CurrentManagedThreadId == _thread && !Released && ReferenceEquals(owner, _owner) && _load == SaveLifecycle.State.BeforeLoadCount &&
        BoltNetwork.isRunning && BoltNetwork.isServer && InventoryDeath.Live(_entity) && _entity.GetInstanceID() == _entityInstance && _entity.isAttached && _entity.isOwner &&
        _entity.networkId.PackedValue == NetworkId && NetworkId != 0 && InventoryDeath.Live(_manager) && _manager.GetInstanceID() == _managerInstance &&
        InventoryDeath.Live(_entity.transform) && InventoryDeath.Live(_manager.transform) && _manager.transform.IsChildOf(_entity.transform);
    /// <summary>
    /// _writing makes this false while a native write is in progress, so any check made during that
    /// write fails.
    /// </summary>
    internal bool Unchanged(PlayerInventoryAuthority owner) => Current(owner) && !_writing && _snapshot.Matches(new(_manager));
    /// <summary>
    /// Only checks and changes nothing. Each addition must be positive, storable and fit under the
    /// existing stack's Maximum, or under the definition's _maxAmount when no stack exists. The sum
    /// is taken in long, so Count 3 with Maximum 5 accepts 2 but rejects 3.
    /// </summary>
    internal void CheckCapacity(IReadOnlyDictionary<int, int> additions)
    {
        Require(Unchanged(_owner), "Bag custody changed before capacity reservation.");
        foreach (var pair in additions)
        {
            var definition = ItemDatabaseManager.ItemById(pair.Key);
            Require(InventoryDeath.Live(definition) && definition.Id == pair.Key && !definition._canNotBeStored && pair.Value > 0, "Death item has no storable native definition.");
            var current = 0;
            var maximum = definition._maxAmount;
            if (_snapshot.Stacks.TryGetValue(pair.Key, out var stack)) { current = stack.Count; maximum = stack.Maximum; }
            Require(maximum >= 0 && current + (long)pair.Value <= maximum, "Complete death contents do not fit this bag; no client removal was queued.");
        }
    }
    internal void Add(int id, int quantity, ItemInstance instance) => Mutate(id, quantity, instance, add: true);
    internal void Take(int id, ItemInstance instance) => Mutate(id, 1, instance, add: false);

    /// <summary>
    /// An instance is allowed only with quantity 1. The four native calls cover stack and instance
    /// adds and removes, and a bulk remove must report exactly quantity removed.
    /// </summary>
    private void Mutate(int id, int quantity, ItemInstance instance, bool add)
    {
        Require(Unchanged(_owner) && quantity > 0 && (instance == null || quantity == 1), "Native bag mutation requires unchanged exact custody.");
        var before = _snapshot;
        _writing = true;
        bool accepted;
        try
        {
            accepted = add
                ? instance == null ? _manager.TryAddItems(id, quantity, false) : _manager.TryAddItem(instance, false)
                : instance == null ? _manager.RemoveItems(id, quantity, false) == quantity : _manager.TryRemoveItem(instance);
            Require(accepted && Current(_owner), "Native bag write failed or its owning entity changed; do not retry.");
            var after = new StorageSnapshot(_manager);
            Require(before.Confirms(after, id, add ? quantity : -quantity, instance), "Native bag readback differs from the one authorized custody change; do not retry.");
            // _snapshot advances only after readback confirms the change. If anything throws after
            // the native write, the old snapshot stays, and later Unchanged checks fail against
            // the altered storage.
            _snapshot = after;
        }
        finally { _writing = false; }
    }
    internal void Release(PlayerInventoryAuthority owner)
    {
        Require(Unchanged(owner) && _snapshot.IsEmpty, "Only a confirmed empty bag can release its world fence.");
        // After this, Current and every custody check fail, and IsHeld no longer reports the
        // entity.
        Released = true; Bound.Remove(this);
    }
    private static void Require(bool condition, string detail)
    {
        if (!condition) throw new InvalidOperationException(detail);
    }
}
