/*
 * Checks and records native game-object state around a player's death inventory, so that later
 * code can prove nothing changed in between. Small helpers decide liveness and native pointer
 * identity, accept a replacement network bridge, and serialize the player's inventory save to
 * bounded JSON. BagSnapshot captures a death-bag retrieval action, its item manager and every
 * stack, unique instance and module list. Its Matches call later compares all of that against the
 * current native state. Capture throws InvalidOperationException on any unsupported or oversized
 * state rather than keeping partial data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Newtonsoft.Json;
using PathologicalGames;
using Sons.Gameplay;
using Sons.Inventory;
using TheForest.Items.Inventory;
using TheForest.Player.Actions;
using UnityEngine;
using Il2CppList = Il2CppSystem.Collections.Generic.List<Newtonsoft.Json.JsonConverter>;
using Il2CppObject = Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase;
using Il2CppSerializerSettings = Newtonsoft.Json.JsonSerializerSettings;

namespace Dortelio.Sons;

public static class InventoryDeath {
    /// <summary>
    /// Relies on the enum's declaration order: every member declared from DeathRemoveAll through
    /// Deserialize counts as valid.
    /// </summary>
    internal static bool Valid(InventoryDeathBoundary boundary)
        => boundary is >= InventoryDeathBoundary.DeathRemoveAll
            and <= InventoryDeathBoundary.Deserialize;
    /// <summary>
    /// Compares by native pointer. Two nulls match, and a null never matches a non-null. A
    /// collected wrapper on either side never matches, even against itself.
    /// </summary>
    internal static bool Same(Il2CppObject left, Il2CppObject right)
        => left == null
            ? right == null
            : !left.WasCollected && right != null && !right.WasCollected && left.Pointer == right.Pointer;
    /// <summary>
    /// Combines the managed null check, the interop collected flag and Unity's boolean conversion,
    /// which is false for destroyed objects.
    /// </summary>
    internal static bool Live(UnityEngine.Object value)
        => value != null && !value.WasCollected && value;
    /// <summary>
    /// Accepts next as oldBridge's successor only under these conditions. The old bridge is already
    /// disposed. The new one is live, has the requested server role and shares the same current
    /// peer. Its valid plan is a different plan that carries over the old network ID, generation,
    /// prefab and state type.
    /// </summary>
    internal static bool NextBridge(
        PlayerBridge oldBridge,
        PlayerBridge next,
        bool server)
        => oldBridge != null && oldBridge.IsDisposed &&
            next != null && !next.IsDisposed &&
            next.IsServer == server &&
            ReferenceEquals(oldBridge.Peer, next.Peer) &&
            next.Peer.IsCurrent &&
            next.Plan.IsValid &&
            next.Plan.Id != oldBridge.Plan.Id &&
            next.Plan.OldNetworkId == oldBridge.NetworkId &&
            next.Plan.Generation == oldBridge.Plan.Generation &&
            next.Plan.PrefabId == oldBridge.Plan.PrefabId &&
            next.Plan.StateTypeId == oldBridge.Plan.StateTypeId;
    /// <summary>
    /// Throws when the native serializer returns nothing, or when the JSON is empty or longer than
    /// 1,048,576 characters. Otherwise it returns the JSON as produced.
    /// </summary>
    internal static string CapturePlayerSave(PlayerInventory inventory) {
        var save = inventory.Sons_Save_ISaveGameSerializer_TheForest_Items_Inventory_PlayerInventory_PlayerInventorySaveData__OnSerialize();
        if (save == null || save.WasCollected)
            throw new InvalidOperationException("Client inventory serializer returned no data.");
        // Retained death-boundary customization modules are encoded by a
        // type-specific converter. Writing them verbatim lets the normal Sons
        // converter rebuild the exact module subclass instead of a base module.
        var settings = new Il2CppSerializerSettings {
            TypeNameHandling = TypeNameHandling.None,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Error
        };
        var converters = new Il2CppList();
        converters.Add(new ItemInstanceModuleSaveDataJsonConverter());
        settings.Converters = converters
            .Cast<Il2CppSystem.Collections.Generic.IList<JsonConverter>>();
        var json = Newtonsoft.Json.JsonConvert
            .SerializeObject(save, settings);
        if (string.IsNullOrEmpty(json) || json.Length > 1048576)
            throw new InvalidOperationException("Client inventory preservation exceeds its bounded snapshot size.");
        return json;
    }

    /// <summary>
    /// Captures one idle death-bag retrieval action and its own item manager so that Matches can
    /// later confirm nothing changed. Instances lists every unique item instance across all stacks,
    /// in map enumeration order.
    /// </summary>
    internal sealed class BagSnapshot {
        private readonly List<BagStack> _stacks = new();
        private readonly PlayerRetrieveDroppedInventoryAction _action;
        private readonly ItemInstanceManager _manager;
        private readonly IntPtr _map;
        private readonly GameObject _pickup;
        private readonly DroppedInventoryItemsPickup _pickupComponent;
        private readonly Vector3 _position, _rotation;
        private readonly bool _dropped;
        internal bool HasContents { get; }
        internal ItemInstanceManager Manager => _manager;
        internal DroppedInventoryItemsPickup Pickup => _pickupComponent;
        internal readonly List<ItemInstance> Instances = new();
        internal BagSnapshot(
            PlayerRetrieveDroppedInventoryAction action,
            PlayerInventory inventory) {
            // This snapshot is accepted only at a native moment where no
            // retrieval/load mutation can be pending.
            if (!Live(action) || !Live(inventory) || !Live(action.transform) ||
                !Live(inventory.transform) ||
                action.transform.root.Pointer !=
                    inventory.transform.root.Pointer || action._loadInventoryFromSave ||
                action._onRetrievalComplete != null || action._targetTransform != null)
                throw new InvalidOperationException(
                    "An idle original client bag action is required; pending retrieval/load cannot be reconstructed.");
            _action = action;
            _manager = action._itemInstanceManager;
            // The bag manager must differ from the player's own manager and hold at most 8192 item
            // IDs.
            if (!Live(_manager) ||
                Same(_manager, inventory._itemInstanceManager) ||
                _manager._itemsMap == null || _manager._itemsMap.WasCollected ||
                _manager._itemsMap.Count > 8192)
                throw new InvalidOperationException(
                    "The death-bag manager must be available and distinct from player inventory.");
            _map = _manager._itemsMap.Pointer;
            _pickup = action._pickupObject;
            // A pickup object is optional, but when present it and its DroppedInventoryItemsPickup
            // component must both be live.
            if (_pickup != null) {
                if (!Live(_pickup))
                    throw new InvalidOperationException("Retained death-bag pickup expired.");
                _pickupComponent = _pickup.GetComponent<DroppedInventoryItemsPickup>();
                if (!Live(_pickupComponent))
                    throw new InvalidOperationException("Retained death-bag pickup component is unavailable.");
            }
            _dropped = action._isInventoryDropped;
            // A dropped bag counts as having contents even when every stack is empty.
            bool hasContents = _dropped;
            _position = action._droppedInventoryPosition;
            _rotation = action._droppedInventoryRotation;
            if (_dropped && !Live(_pickup))
                throw new InvalidOperationException("Dropped bag has no live retained pickup.");
            // moduleCharacters sums unique-instance counts, capping the total across all stacks at
            // 8192. remainingModuleCharacters is the 1,048,576-character module-JSON budget that
            // each BagStack draws down by ref.
            int moduleCharacters = 0;
            int remainingModuleCharacters = 1048576;
            // Rejects any native instance seen twice, whether within one stack or across stacks.
            var unique = new HashSet<IntPtr>();
            var item = _manager._itemsMap.GetEnumerator();
            while (item.MoveNext()) {
                var current = item.Current;
                var stack = current.Value;
                if (stack == null || stack.WasCollected || stack.UniqueInstances == null ||
                    stack.UniqueInstances.WasCollected || stack.Count < 0 ||
                    stack.MaxCount < stack.Count ||
                    stack.UniqueInstances.Count > 8192 - moduleCharacters)
                    throw new InvalidOperationException("Death-bag item data is unavailable or exceeds the preservation bound.");
                moduleCharacters += stack.UniqueInstances.Count;
                // A stack counts as contents if either its quantity or its unique list is
                // non-zero. For example, Count 0 with one unique instance still sets hasContents.
                hasContents |= stack.Count != 0 || stack.UniqueInstances.Count != 0;
                _stacks.Add(new BagStack(current.Key, stack, ref remainingModuleCharacters));
                var instance = stack.UniqueInstances.GetEnumerator();
                while (instance.MoveNext()) {
                    var unit = instance.Current;
                    if (!unique.Add(unit.Pointer))
                        throw new InvalidOperationException("A unique death-bag instance has multiple custody entries.");
                    Instances.Add(unit);
                }
            }
            HasContents = hasContents;
        }
        /// <summary>
        /// Requires the same action and manager, the same map object with the same entry count, and
        /// an action that is still idle. The drop flag, pickup, component, position and rotation
        /// must also be unchanged. Because the entry count matches and every captured ID is still
        /// present, no ID can have been added or swapped in. Each stack is then compared in depth.
        /// </summary>
        internal bool Matches(PlayerRetrieveDroppedInventoryAction action)
            => Live(_action) && Same(action, _action) &&
                Live(_manager) && Same(_manager, action._itemInstanceManager) &&
                action._itemInstanceManager._itemsMap is { } map &&
                map.Pointer == _map && map.Count == _stacks.Count &&
                !action._loadInventoryFromSave && action._onRetrievalComplete == null &&
                action._targetTransform == null &&
                action._isInventoryDropped == _dropped &&
                Same(_pickup, action._pickupObject) &&
                (_pickup == null
                    || (Live(_pickup) && Live(_pickupComponent) &&
                        Same(_pickupComponent, _pickup.GetComponent<DroppedInventoryItemsPickup>()))) &&
                action._droppedInventoryPosition.Equals(_position) &&
                action._droppedInventoryRotation.Equals(_rotation) &&
                _stacks.TrueForAll(
                    stack => _manager._itemsMap.TryGetValue(stack.Id, out var current) &&
                        stack.Matches(current));
        /// <summary>
        /// Records one map entry: the stack object, its unique-list pointer, count and maximum. For
        /// each unique instance it also keeps the module JSON, the module-list pointer and the
        /// module objects.
        /// </summary>
        private sealed class BagStack {
            internal readonly int Id;
            private readonly ItemInstanceManager.Items _stack;
            private readonly IntPtr _list;
            private readonly int _count, _maximum;
            private readonly ItemInstance[] _instances;
            private readonly string[] _modules;
            private readonly IntPtr[] _moduleLists;
            private readonly ItemInstanceModule[][] _moduleIdentities;
            internal BagStack(
                int id,
                ItemInstanceManager.Items stack,
                ref int remainingModuleCharacters) {
                Id = id; _stack = stack;
                _list = stack.UniqueInstances.Pointer;
                _count = stack.Count; _maximum = stack.MaxCount;
                _instances = new ItemInstance[stack.UniqueInstances.Count];
                _modules = new string[_instances.Length];
                _moduleLists = new IntPtr[_instances.Length];
                _moduleIdentities = new ItemInstanceModule[_instances.Length][];
                for (int i = 0; i < _instances.Length; i++) {
                    var unit = stack.UniqueInstances[i];
                    // Every instance must carry the stack's item ID. Each module JSON is checked
                    // against the shared budget before being subtracted, so the budget never goes
                    // negative.
                    if (unit == null || unit.WasCollected || unit._itemID != id)
                        throw new InvalidOperationException("Death-bag unique instance identity differs.");
                    _instances[i] = unit;
                    _modules[i] = PlayerInventoryBaseline.CaptureModules(unit);
                    if (_modules[i].Length > remainingModuleCharacters)
                        throw new InvalidOperationException(
                            "Death-bag module data exceeds the preservation bound; nothing was truncated.");
                    remainingModuleCharacters -= _modules[i].Length;
                    _moduleLists[i] = unit._modules.Pointer;
                    _moduleIdentities[i] = new ItemInstanceModule[unit._modules.Count];
                    for (int m = 0; m < _moduleIdentities[i].Length; m++)
                        _moduleIdentities[i][m] = unit._modules[m];
                }
            }
            /// <summary>
            /// Compares the stack object, quantity, maximum, and the unique list's object and
            /// length, then checks each instance by position.
            /// </summary>
            internal bool Matches(ItemInstanceManager.Items stack)
                => Same(stack, _stack) && stack.Count == _count && stack.MaxCount == _maximum &&
                    stack.UniqueInstances?.Pointer == _list &&
                    stack.UniqueInstances.Count == _instances.Length &&
                    Verify(stack.UniqueInstances);
            /// <summary>
            /// Order matters. Instance i must still be the same native object at index i, with the
            /// same item ID, module list object, module count and module objects. Its freshly
            /// captured module JSON must also be JSON-equal to the stored text. Returns false at
            /// the first difference.
            /// </summary>
            private bool Verify(Il2CppSystem.Collections.Generic.List<ItemInstance> values) {
                for (int i = 0; i < _instances.Length; i++) {
                    if (!Same(_instances[i], values[i]) || _instances[i]._itemID != Id ||
                        _instances[i]._modules?.Pointer != _moduleLists[i] ||
                        _instances[i]._modules.Count != _moduleIdentities[i].Length)
                        return false;
                    for (int m = 0; m < _moduleIdentities[i].Length; m++)
                        if (!Same(_moduleIdentities[i][m], _instances[i]._modules[m]))
                            return false;
                    if (!PlayerInventoryBaseline.JsonEqual(
                        _modules[i],
                        PlayerInventoryBaseline.CaptureModules(_instances[i])))
                        return false;
                }
                return true;
            }
        }
    }
}
