namespace Dortelio.Sons;

using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Bolt;
using global::Sons.Cutscenes;
using global::Sons.Inventory;
using global::Sons.Items.Core;
using global::Sons.Wearable;
using global::Sons.Wearable.Armour;
using global::Sons.Wearable.Clothing;
using Newtonsoft.Json;
using TheForest.Items.Inventory;
using JsonSerializer = System.Text.Json.JsonSerializer;
using JsonConverter = Newtonsoft.Json.JsonConverter;

/// <summary>
/// Inert, fingerprinted, complete player inventory state for a pending same-session migration.
/// Constructing/rejecting one never touches the native inventory. Restore is the only player mutator.
/// </summary>
public sealed class PlayerInventoryBaseline
{
    public const int MaximumBytes = 1024 * 1024, MaximumEntries = 8192;

    public const int FormatVersion = 2;

    internal sealed class Document
    {
        /// <summary>
        /// A missing Version stays 0 and fails the FormatVersion check.
        /// </summary>
        public int Version { get; set; } = 0;

        public BoltMigrationPlan Plan { get; set; }

        public Entry[] Items { get; set; }

        /// <summary>
        /// Replicated item IDs in publication order, where 0 means an empty position.
        /// </summary>
        public int[] Held { get; set; }

        public int[] Clothing { get; set; }

        public int[] Armour { get; set; }
    }

    internal sealed class Entry
    {
        public ulong Key { get; set; }

        public int ItemId { get; set; }

        public int Quantity { get; set; }

        /// <summary>
        /// -1 means not equipped.
        /// </summary>
        public int EquipmentSlot { get; set; } = -1;

        /// <summary>
        /// A bitmask of worn clothing slots, where 0 means not worn.
        /// </summary>
        public int ClothingSlots { get; set; }

        /// <summary>
        /// -1 means not worn as armour.
        /// </summary>
        public int ArmourSlot { get; set; } = -1;

        public float ArmourPoints { get; set; }

        public string Modules { get; set; }

        public PlayerInventoryModuleState ModuleState { get; set; }

        /// <summary>
        /// True for worn clothing or armour kept only by definition, with no native instance or
        /// modules.
        /// </summary>
        public bool DefinitionOnly { get; set; }
    }

    private readonly Document _document;

    private readonly byte[] _bytes;

    private readonly nint[] _localIdentities;

    public BoltMigrationPlan Plan => _document.Plan;

    public string Fingerprint { get; }

    public int EntryCount => _document.Items.Length;

    internal IReadOnlyList<Entry> Entries => _document.Items;

    internal int[] Held => _document.Held;

    internal int[] Clothing => _document.Clothing;

    internal int[] Armour => _document.Armour;

    private PlayerInventoryBaseline(Document document, nint[] localIdentities = null)
    {
        _document = document;
        _localIdentities = localIdentities;
        _bytes = JsonSerializer.SerializeToUtf8Bytes(document);
        // An oversized document throws here instead of being cut down. TryCaptureLocal and
        // TryReadObservation turn the throw into a rejection.
        Require(_bytes.Length <= MaximumBytes,
            "Inventory exceeds the migration payload limit; nothing was truncated.");
        // The fingerprint is the uppercase hex SHA-256 of exactly the bytes Export returns (64
        // characters). Two baselines fingerprint equal only when they serialise identically, so
        // entry order and every field take part.
        Fingerprint = Convert.ToHexString(SHA256.HashData(_bytes));
    }

    /// <summary>
    /// Hand out a copy, so no caller can change the bytes behind the fingerprint.
    /// </summary>
    public byte[] Export() => (byte[])_bytes.Clone();

    /// <summary>Immutable snapshot of exactly the baseline's restored-or-definition-only items.</summary>
    public PlayerInventoryObservation[] GetItems()
    {
        var result = new PlayerInventoryObservation[_document.Items.Length];
        for (var i = 0; i < result.Length; i++)
        {
            var entry = _document.Items[i];
            result[i] = new(entry.Key, entry.ItemId, entry.Quantity,
                entry.EquipmentSlot, entry.ClothingSlots, entry.ArmourSlot,
                entry.ArmourPoints, entry.DefinitionOnly, entry.Modules)
            {
                ModuleState = entry.ModuleState
            };
        }
        return result;
    }

    /// <summary>Untrusted wire/file input; every field validated before becoming usable.</summary>
    public static bool TryReadObservation(BoltMigrationPlan expectedPlan, byte[] bytes,
        out PlayerInventoryBaseline baseline, out string detail)
    {
        baseline = null;
        detail = "A complete baseline for this exact migration is required.";

        try
        {
            Require(bytes != null && bytes.Length > 0 && bytes.Length <= MaximumBytes, detail);
            using var json = JsonDocument.Parse(bytes,
                new JsonDocumentOptions { MaxDepth = 32 });
            // Walk the parsed tree before typed deserialisation so that '$'-prefixed names,
            // duplicate names and nesting past 32 levels are rejected before they can reach
            // Document.
            ValidateJsonValue(json.RootElement);

            var document = JsonSerializer.Deserialize<Document>(bytes,
                new JsonSerializerOptions { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow });
            // Version defaults to 0, so a document with no Version field fails this check.
            Require(document != null && document.Version == FormatVersion &&
                document.Plan == expectedPlan && expectedPlan.IsValid, detail);
            Validate(document);
            // Decoded baselines carry no native identities, so TryValidateLocal, LocalMatches and
            // every Confirms method return false for them.
            baseline = new PlayerInventoryBaseline(document);
            detail = "Complete client observation decoded; no server ownership has been accepted.";
            return true;
        }
        catch (Exception exception)
        {
            detail = $"Inventory observation rejected: {exception.Message}";
            return false;
        }
    }

    /// <summary>Main-thread capture of the current local player; must complete before source retirement.</summary>
    public static bool TryCaptureLocal(BoltMigrationPlan plan, out PlayerInventoryBaseline baseline,
        out string detail)
    {
        baseline = null;
        detail = "Capture requires the current local player on the game thread before source retirement.";
        if (!PlayerRoles.IsAvailable || !plan.IsValid)
        {
            return false;
        }

        try
        {
            var entity = global::TheForest.Utils.LocalPlayer.Entity;
            // The attached entity must be the one the plan is migrating away from.
            Require(Live(entity) && entity.isAttached &&
                entity.networkId.PackedValue == plan.OldNetworkId, detail);
            var inventory = global::TheForest.Utils.LocalPlayer.Inventory;
            // Two back-to-back captures must agree in fingerprint and in every native pointer. Any
            // difference means something wrote to the inventory mid-capture.
            var captured = Capture(plan);
            var confirmation = Capture(plan);
            Require(Live(entity) && global::TheForest.Utils.LocalPlayer.Entity?.Pointer == entity.Pointer &&
                global::TheForest.Utils.LocalPlayer.Inventory?.Pointer == inventory.Pointer &&
                captured.LocalMatches(confirmation), "Inventory changed during capture; keep writers suspended and recapture.");
            baseline = captured;
            detail = "Exact stored instances, counts, native module saves and equipped slots captured; still untrusted.";
            return true;
        }
        catch (Exception exception)
        {
            detail = $"Inventory capture rejected: {exception.Message}";
            return false;
        }
    }

    /// <summary>Confirms the retained native containers still contain these original instances.</summary>
    public bool TryValidateLocal(out string detail)
    {
        detail = "Only the original local capture can verify retained instance identities.";
        // A baseline without local identities never validates. Otherwise a fresh capture must
        // match this one exactly.
        if (_localIdentities == null || !TryCaptureLocal(Plan, out var current, out detail))
        {
            return false;
        }
        if (LocalMatches(current))
        {
            return true;
        }

        detail = "The captured inventory is no longer current; migration must not retire this source.";
        return false;
    }

    internal bool LocalMatches(PlayerInventoryBaseline other) => Fingerprint == other.Fingerprint &&
        _localIdentities != null && other._localIdentities != null &&
        _localIdentities.AsSpan().SequenceEqual(other._localIdentities);

    /// <summary>Closed proof that only one entry's module save (and optionally its module state) changed.</summary>
    internal bool ConfirmsModuleChange(PlayerInventoryBaseline after, int changedIndex, string modules,
        PlayerInventoryModuleState expectedModuleState = null)
    {
        // The whole identity list must be unchanged, so no native object may be replaced, not even
        // in the changed entry.
        if (after is null || after.Plan != Plan || changedIndex < 0 || changedIndex >= Entries.Count ||
            Entries.Count != after.Entries.Count || _localIdentities == null || after._localIdentities == null ||
            !_localIdentities.AsSpan().SequenceEqual(after._localIdentities) ||
            !Held.AsSpan().SequenceEqual(after.Held) || !Clothing.AsSpan().SequenceEqual(after.Clothing) ||
            !Armour.AsSpan().SequenceEqual(after.Armour))
        {
            return false;
        }
        for (var index = 0; index < Entries.Count; index++)
        {
            var source = Entries[index];
            var destination = after.Entries[index];
            var expectedModules = index == changedIndex ? modules : source.Modules;
            // A null expectedModuleState means the changed entry's module state must stay as
            // captured.
            var expectedState = index == changedIndex && expectedModuleState is not null
                ? expectedModuleState
                : source.ModuleState;
            // Keys are compared, so entries must keep their positions.
            if (source.Key != destination.Key || source.ItemId != destination.ItemId ||
                source.Quantity != destination.Quantity ||
                source.EquipmentSlot != destination.EquipmentSlot ||
                source.ClothingSlots != destination.ClothingSlots ||
                source.ArmourSlot != destination.ArmourSlot ||
                source.ArmourPoints != destination.ArmourPoints ||
                source.DefinitionOnly != destination.DefinitionOnly ||
                expectedState != destination.ModuleState ||
                (expectedModules is null) != (destination.Modules is null) ||
                (expectedModules is not null && !JsonEqual(expectedModules, destination.Modules)))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Recomputes the complete retained source only; target-only nonzero clothing digests are ignored.</summary>
    internal static PlayerInventoryBaseline CaptureRetained(BoltMigrationPlan plan) => Capture(plan, null, true);

    /// <summary>Closed, non-writing witness that one active held slot was stowed into its private cell.</summary>
    internal PlayerInventoryBaseline CaptureAfterHeldStow(int slot)
    {
        var id = 0;
        foreach (var entry in Entries)
        {
            if (entry.EquipmentSlot == slot)
            {
                id = entry.ItemId;
            }
        }
        Require(id > 0, "The commanded slot has no captured instance.");
        var expectedHeld = (int[])Held.Clone();
        var held = Array.IndexOf(expectedHeld, id);
        // The item ID must sit in exactly one Held position. For example, Held [3,3,0] with ID 3
        // is rejected as ambiguous.
        Require(held >= 0 && Array.LastIndexOf(expectedHeld, id) == held,
            "Held state identity is ambiguous.");
        expectedHeld[held] = 0;

        var playerState = global::TheForest.Utils.LocalPlayer.Entity.GetState<IPlayerState>();
        Require(playerState != null && !((Il2CppObjectBase)playerState).WasCollected,
            "Retained player state unavailable.");
        var liveHeld = ReadIds(playerState.HeldItems);
        // The live publication may show either the state before or the state after the stow, so
        // this witness works on both sides of replication.
        Require((liveHeld.SequenceEqual(Held) || liveHeld.SequenceEqual(expectedHeld)) &&
            ReadIds(playerState.PlayerClothingIds).SequenceEqual(Clothing) &&
            ReadIds(playerState.PlayerArmourIds).SequenceEqual(Armour),
            "Unrelated equipment publication changed during stow.");
        // expectedHeld replaces the live held IDs. Validate then requires the equipped entries to
        // account for that target array.
        return Capture(plan: Plan, expectedHeld: expectedHeld, retained: true);
    }

    /// <summary>True only while the replicated equipment IDs still match the captured custody.</summary>
    internal bool ReplicatedEquipmentMatches()
    {
        var playerState = global::TheForest.Utils.LocalPlayer.Entity.GetState<IPlayerState>();
        return playerState != null && !((Il2CppObjectBase)playerState).WasCollected &&
            ReadIds(playerState.HeldItems).SequenceEqual(Held) &&
            ReadIds(playerState.PlayerClothingIds).SequenceEqual(Clothing) &&
            ReadIds(playerState.PlayerArmourIds).SequenceEqual(Armour);
    }

    /// <summary>Closed witness for replicating one already-provisioned heavy weapon; no inventory writes.</summary>
    internal PlayerInventoryBaseline CaptureAfterHeldEquip(int itemId)
    {
        Require(itemId > 0 && Array.IndexOf(Held, itemId) < 0,
            "The equipped ID was already held.");
        var expectedHeld = (int[])Held.Clone();
        // The ID goes into the first vacant entry. For example, Held [4,0,0] plus 9 gives [4,9,0].
        var free = Array.IndexOf(expectedHeld, 0);
        Require(free >= 0, "Held publication has no vacant entry.");
        expectedHeld[free] = itemId;
        var playerState = global::TheForest.Utils.LocalPlayer.Entity.GetState<IPlayerState>();
        Require(playerState != null && !((Il2CppObjectBase)playerState).WasCollected,
            "Retained player state unavailable.");
        var liveHeld = ReadIds(playerState.HeldItems);
        Require((liveHeld.SequenceEqual(Held) || liveHeld.SequenceEqual(expectedHeld)) &&
            ReadIds(playerState.PlayerClothingIds).SequenceEqual(Clothing) &&
            ReadIds(playerState.PlayerArmourIds).SequenceEqual(Armour),
            "Unrelated equipment publication changed during equip.");
        return Capture(Plan, expectedHeld, true);
    }

    /// <summary>Confirms one retained held stack became exactly one private equipped module.</summary>
    internal bool ConfirmsHeldEquip(PlayerInventoryBaseline after, int slot, int storedIndex,
        ItemInstance instance) => after is not null &&
        after.ConfirmsHeldStow(this, slot, storedIndex, instance, 0);

    /// <summary>Closed proof that only one expected pool stack was removed; identities are otherwise unchanged.</summary>
    internal bool ConfirmsRemoval(PlayerInventoryBaseline after, int entryIndex, int quantity,
        ItemInstance removedInstance, nint addedStorage = 0)
    {
        // Keys are not compared below, because removing a whole stack renumbers later entries.
        if (after is null || after.Plan != Plan ||
            _localIdentities == null || after._localIdentities == null ||
            entryIndex < 0 || entryIndex >= Entries.Count || quantity <= 0 ||
            !Held.AsSpan().SequenceEqual(after.Held) || !Clothing.AsSpan().SequenceEqual(after.Clothing) ||
            !Armour.AsSpan().SequenceEqual(after.Armour))
        {
            return false;
        }
        var removed = Entries[entryIndex];
        if (removed.Quantity < quantity || removed.EquipmentSlot >= 0 ||
            removed.ClothingSlots != 0 || removed.ArmourSlot >= 0 || removed.DefinitionOnly)
        {
            return false;
        }

        var index = 0;
        for (var source = 0; source < Entries.Count; source++)
        {
            var expected = Entries[source];
            // A partial take keeps the entry with a smaller count (5 minus 2 leaves 3). A full
            // take drops the entry, and later entries shift up by one.
            var remaining = expected.Quantity - (source == entryIndex ? quantity : 0);
            if (remaining == 0)
            {
                continue;
            }
            if (index >= after.Entries.Count)
            {
                return false;
            }
            var actual = after.Entries[index++];
            if (expected.ItemId != actual.ItemId || remaining != actual.Quantity ||
                expected.EquipmentSlot != actual.EquipmentSlot ||
                expected.ClothingSlots != actual.ClothingSlots ||
                expected.ArmourSlot != actual.ArmourSlot || expected.ArmourPoints != actual.ArmourPoints ||
                expected.DefinitionOnly != actual.DefinitionOnly ||
                expected.ModuleState != actual.ModuleState ||
                (expected.Modules is null) != (actual.Modules is null) ||
                (expected.Modules is not null && !JsonEqual(expected.Modules, actual.Modules)))
            {
                return false;
            }
        }
        // Extra entries in the after state are also a mismatch.
        if (index != after.Entries.Count)
        {
            return false;
        }

        var before = new List<nint>(_localIdentities);
        if (removedInstance is not null)
        {
            if (removed.Modules == null || quantity != 1 || removedInstance.WasCollected ||
                removedInstance._modules == null)
            {
                return false;
            }
            var owner = before.IndexOf(removedInstance.Pointer);
            // AddInstance records the instance, its module list and then each module in one
            // contiguous run. An instance with three modules therefore owns five identities.
            var count = 2 + removedInstance._modules.Count;
            if (owner < 0 || count > before.Count - owner)
            {
                return false;
            }
            // Drop the removed instance's run. Everything left must equal the after identities in
            // order.
            before.RemoveRange(owner, count);
        }
        if (addedStorage != 0)
        {
            // addedStorage names the first of the three identities Capture appends per stored item
            // ID: collection, unique list, definition. That run is dropped from the before list.
            var storage = before.IndexOf(addedStorage);
            if (storage < 0 || before.Count - storage < 3)
            {
                return false;
            }
            before.RemoveRange(storage, 3);
        }
        return CollectionsMarshal.AsSpan(before).SequenceEqual(after._localIdentities);
    }

    /// <summary>Closed proof that one held wrapper is physically stored; other identities must be unchanged.</summary>
    internal bool ConfirmsHeldStow(PlayerInventoryBaseline after, int slot, int storedIndex,
        ItemInstance instance, nint addedStorage)
    {
        // The limit of 6 matches the six-slot equipment layout Capture requires.
        if (after is null || after.Plan != Plan ||
            _localIdentities == null || after._localIdentities == null ||
            slot < 0 || slot >= 6 || after.Held.Length != Held.Length ||
            storedIndex < 0 || storedIndex >= after.Entries.Count || instance is null ||
            instance.WasCollected ||
            !Clothing.AsSpan().SequenceEqual(after.Clothing) || !Armour.AsSpan().SequenceEqual(after.Armour))
        {
            return false;
        }

        var equippedIndex = -1;
        for (var i = 0; i < Entries.Count; i++)
        {
            if (Entries[i].EquipmentSlot == slot)
            {
                equippedIndex = i;
                break;
            }
        }
        if (equippedIndex < 0)
        {
            return false;
        }

        var equipped = Entries[equippedIndex];
        var stored = after.Entries[storedIndex];
        if (equipped.Quantity != 1 || equipped.ItemId != instance._itemID ||
            equipped.Modules is null ||
            stored.ItemId != equipped.ItemId || stored.Quantity != 1 ||
            stored.EquipmentSlot != -1 || stored.ClothingSlots != 0 || stored.ArmourSlot != -1 ||
            stored.DefinitionOnly || stored.ModuleState != equipped.ModuleState ||
            stored.Modules is null || !JsonEqual(equipped.Modules, stored.Modules))
        {
            return false;
        }

        // The exact commanded slot must map to one scheduled pool stack. This also prevents a held
        // wrapper from being mutated into the same ID while silently swapping another stored stack.
        var heldIndex = Array.IndexOf(Held, equipped.ItemId);
        if (heldIndex < 0 || Array.LastIndexOf(Held, equipped.ItemId) != heldIndex)
        {
            return false;
        }
        // Only the matched Held position may change, and it must become 0.
        for (var i = 0; i < Held.Length; i++)
        {
            if (after.Held[i] != (i == heldIndex ? 0 : Held[i]))
            {
                return false;
            }
        }

        // A stow moves one entry from equipment into storage, so the entry count stays the same.
        if (Entries.Count != after.Entries.Count)
        {
            return false;
        }
        var destinationIndex = 0;
        for (var index = 0; index < Entries.Count; index++)
        {
            if (index == equippedIndex)
            {
                continue;
            }
            // Skip the new stored entry so the remaining entries line up in order. With
            // equippedIndex 4 and storedIndex 1, sources 0,1,2,3,5 map to 0,2,3,4,5.
            if (destinationIndex == storedIndex)
            {
                destinationIndex++;
            }
            if (destinationIndex >= after.Entries.Count)
            {
                return false;
            }
            var source = Entries[index];
            var destination = after.Entries[destinationIndex++];
            if (source.ItemId != destination.ItemId || source.Quantity != destination.Quantity ||
                source.EquipmentSlot != destination.EquipmentSlot ||
                source.ClothingSlots != destination.ClothingSlots ||
                source.ArmourSlot != destination.ArmourSlot ||
                source.ArmourPoints != destination.ArmourPoints ||
                source.DefinitionOnly != destination.DefinitionOnly ||
                source.ModuleState != destination.ModuleState ||
                (source.Modules is null) != (destination.Modules is null) ||
                (source.Modules is not null && !JsonEqual(source.Modules, destination.Modules)))
            {
                return false;
            }
        }

        // The module count is read from the live instance. The run comparison below requires both
        // sides to hold the same objects in that run.
        var moduleIdentityCount = 2 + instance._modules.Count;
        var before = new List<nint>(_localIdentities);
        var currentAfter = new List<nint>(after._localIdentities);
        var beforeIndex = before.IndexOf(instance.Pointer);
        var afterIndex = currentAfter.IndexOf(instance.Pointer);
        // The instance, its module list and each module must be the same native objects before and
        // after. Only their position in the list may move.
        if (beforeIndex < 0 || afterIndex < 0 ||
            before.Count - beforeIndex < moduleIdentityCount ||
            currentAfter.Count - afterIndex < moduleIdentityCount)
        {
            return false;
        }
        for (var i = 0; i < moduleIdentityCount; i++)
        {
            if (before[beforeIndex + i] != currentAfter[afterIndex + i])
            {
                return false;
            }
        }
        before.RemoveRange(beforeIndex, moduleIdentityCount);
        currentAfter.RemoveRange(afterIndex, moduleIdentityCount);
        if (addedStorage != 0)
        {
            // The stow may create a new stored ID, whose three-identity storage run is removed
            // from the after list.
            var storage = currentAfter.IndexOf(addedStorage);
            if (storage < 0 || currentAfter.Count - storage < 3)
            {
                return false;
            }
            currentAfter.RemoveRange(storage, 3);
        }
        return CollectionsMarshal.AsSpan(before).SequenceEqual(CollectionsMarshal.AsSpan(currentAfter));
    }

    private static PlayerInventoryBaseline Capture(BoltMigrationPlan plan,
        int[] expectedHeld = null, bool retained = false)
    {
        var inventory = global::TheForest.Utils.LocalPlayer.Inventory;
        var clothing = global::TheForest.Utils.LocalPlayer.ClothingSystem;
        var armour = global::TheForest.Utils.LocalPlayer.Stats?.ArmourSystem;
        Require(Live(inventory) && Live(clothing) && Live(armour),
            "Local inventory/wearable systems are unavailable.");
        var view = inventory._currentView;
        var cutscene = inventory._inventoryCutscene;
        // The Inventory view is accepted only for a retained capture, and only while the cutscene
        // is in a settled playing state.
        var retainedView = retained && view == PlayerInventory.PlayerViews.Inventory;
        // && binds tighter than ||, so this means: Building view, or a retained settled Inventory
        // view. In both cases no right-hand equip sequence may be running.
        Require((view == PlayerInventory.PlayerViews.Building || retainedView && RetainedInventoryView(cutscene)) &&
            inventory._equipSequenceRight == null,
            "Inventory view or equip transition is active; its transient custody is not settled.");
        if (inventory.HeldOnlyItemController is not null && inventory.HeldOnlyItemController.HasItem)
        {
            Require(PlayerInventoryEnforcement.TryReadHeldOnlyBaselineCustody(plan, inventory,
                out _, out _),
                "Carried-only items lack their separate retained custody owner.");
        }

        var nextSlots = inventory._equipmentSlotsNext;
        var equippedSlots = inventory._equipmentSlots;
        var equippedIds = inventory._equipmentSlotsIds;
        Require(nextSlots != null && equippedSlots != null && equippedIds != null &&
            equippedSlots.Length == 6 && nextSlots.Length == equippedSlots.Length &&
            equippedIds.Length == equippedSlots.Length, "Unknown equipment slot layout.");
        for (var slot = 0; slot < nextSlots.Length; slot++)
        {
            // An instance in a next slot is in transit and belongs to no captured owner.
            Require(nextSlots[slot] is null,"An equipment transition still owns a next-slot instance.");
        }
        Require(inventory._projectileItemInstances != null && inventory._projectileItemInstances.Count == 0,
            "Projectile instance custody must be resolved before inventory migration.");
        Require(clothing._itemIdsToAddBackToInventory is { Count: 0 } &&
            clothing._itemInstancesToAddBackToInventory is { Count: 0 } &&
            clothing._clothingIdsCurrentlyLoading is { Count: 0 } &&
            clothing._cachedClothingPriorToGoldenArmour is { Count: 0 },
            "Pending clothing return/load or golden-armour clothing custody is unsupported.");

        var manager = inventory._itemInstanceManager;
        Require(Live(manager) && manager._itemsMap != null, "Stored inventory is unavailable.");
        // The order of this list is part of LocalMatches and of the Confirms checks. New
        // identities must always be appended in the same order.
        var identities = new List<nint> { global::TheForest.Utils.LocalPlayer.GameObject.Pointer,
            inventory.Pointer, manager.Pointer, manager._itemsMap.Pointer, equippedSlots.Pointer,
            nextSlots.Pointer, equippedIds.Pointer, clothing.Pointer, armour.Pointer };

        var entries = new List<Entry>();
        var pointers = new HashSet<nint>();
        var ids = new List<int>();
        foreach (var keyValue in manager._itemsMap.Keys)
        {
            ids.Add(keyValue);
        }
        // Sorting makes entry order, fingerprint and identity order independent of how the native
        // map enumerates its keys.
        ids.Sort();
        foreach (var id in ids)
        {
            var items = manager._itemsMap[id];
            var definition = ItemDatabaseManager.ItemById(id);
            Require(Live(definition) && definition.Id == id && items is not null &&
                !((Il2CppObjectBase)items).WasCollected && items.Count >= 0 &&
                items.UniqueInstances is not null, "Invalid stored item definition or count.");
            // The storage run is recorded for every stored ID, even a zero-count stack that
            // produces no entry.
            identities.Add(items.Pointer);
            identities.Add(items.UniqueInstances.Pointer);
            identities.Add(definition.Pointer);
            if (definition._eachInstanceIsUnique)
            {
                Require(items.Count == items.UniqueInstances.Count,
                    "Unique instance count disagrees with native storage.");
                foreach (var item in items.UniqueInstances)
                {
                    // Each unique instance becomes its own entry with quantity 1 and its module
                    // save.
                    AddInstance(entries, pointers, identities, item, id, -1, 0);
                }
            }
            else
            {
                // A non-unique stack becomes one entry with the total count and no modules. A
                // count of 0 yields no entry.
                Require(items.UniqueInstances.Count == 0,
                    "A nonunique stack has unexplained instance references.");
                if (items.Count > 0)
                {
                    entries.Add(new() { ItemId = id, Quantity = items.Count });
                }
            }
            // The limit is checked per ID, so one ID's instances can pass it, but the throw still
            // comes before anything is returned.
            Require(entries.Count <= MaximumEntries,
                "Inventory entry limit exceeded; nothing was truncated.");
        }

        for (var slot = 0; slot < equippedSlots.Length; slot++)
        {
            var item = equippedSlots[slot];
            // An empty slot must publish ID 0.
            Require(equippedIds[slot] == (item?._itemID ?? 0),
                "Equipment slot ID and instance disagree.");
            if (item is not null)
            {
                AddInstance(entries, pointers, identities, item, item._itemID, slot, 0);
            }
        }

        Require(clothing._clothingHookupData is not null && armour._armourSlotData is not null,
            "Wearable slots unavailable.");
        identities.Add(clothing._clothingHookupData.Pointer);
        identities.Add(armour._armourSlotData.Pointer);
        foreach (var slotData in clothing._clothingHookupData)
        {
            Require(slotData is not null && !((Il2CppObjectBase)slotData).WasCollected,
                "Clothing slot unavailable.");
            identities.Add(slotData.Pointer);
            if (slotData.ClothingPiece == null)
            {
                // An empty clothing slot must also hold no instance.
                Require(slotData.ItemInstance == null, "Clothing instance has no definition.");
                continue;
            }
            Require(Live(slotData.ClothingPiece), "Clothing definition expired.");
            identities.Add(slotData.ClothingPiece.Pointer);
            var id = slotData.ClothingPiece._itemId;
            var slots = (int)slotData.Slot;
            // The slot value is kept as a bitmask. Validate accepts 1 to 127 for worn pieces.
            Require(slots == (int)slotData.ClothingPiece._slot,
                "Clothing slot mask and definition disagree.");
            if (slotData.ItemInstance != null)
            {
                AddInstance(entries, pointers, identities, slotData.ItemInstance, id, -1,
                    slots);
            }
            else
            {
                // A worn piece without an instance is kept as a definition only, with no modules.
                entries.Add(new() { ItemId = id, Quantity = 1, ClothingSlots = slots,
                    DefinitionOnly = true });
            }
        }
        foreach (var slotData in armour._armourSlotData)
        {
            Require(slotData is not null && !((Il2CppObjectBase)slotData).WasCollected,
                "Armour slot unavailable.");
            identities.Add(slotData.Pointer);
            if (slotData.ArmourPiece == null)
            {
                continue;
            }
            Require(Live(slotData.ArmourPiece), "Armour definition expired.");
            identities.Add(slotData.ArmourPiece.Pointer);
            // Armour is always definition-only. Remaining armour points are the only per-piece
            // state kept.
            entries.Add(new()
            {
                ItemId = slotData.ArmourPiece._itemId,
                Quantity = 1,
                ArmourSlot = (int)slotData.Slot,
                ArmourPoints = slotData.RemainingArmourpoints,
                DefinitionOnly = true
            });
        }
        for (var i = 0; i < entries.Count; i++)
        {
            // Keys run 1 to n in capture order, so 0 is never used. Validate rejects 0 and
            // anything above MaximumEntries.
            entries[i].Key = (ulong)i + 1UL;
        }

        var playerState = global::TheForest.Utils.LocalPlayer.Entity.GetState<IPlayerState>();
        Require(playerState != null && !((Il2CppObjectBase)playerState).WasCollected,
            "Source player state unavailable.");
        var document = new Document
        {
            Version = FormatVersion,
            Plan = plan,
            Items = entries.ToArray(),
            Held = expectedHeld ?? ReadIds(playerState.HeldItems),
            Clothing = ReadIds(playerState.PlayerClothingIds),
            Armour = ReadIds(playerState.PlayerArmourIds)
        };
        // A capture must pass the same validation as decoded input.
        Validate(document);
        var afterInventory = global::TheForest.Utils.LocalPlayer.Inventory;
        // The view and cutscene are checked again, so a capture that straddled a view change is
        // thrown away.
        Require(afterInventory?.Pointer == inventory.Pointer && inventory._currentView == view &&
            (!retainedView ||
                (inventory._inventoryCutscene?.Pointer == cutscene.Pointer && RetainedInventoryView(cutscene))),
            "Inventory view changed during custody capture.");
        return new(document, identities.ToArray());
    }

    private static bool RetainedInventoryView(InventoryCutscene cutscene) => Live(cutscene) &&
        cutscene._initialized && cutscene._isPlayingLocally && !cutscene._isShuttingDown &&
        !cutscene._isCleaningUp && !cutscene._inQuickSelectMode && !cutscene._inConstructionMaterialMode;

    private static void AddInstance(List<Entry> entries, HashSet<nint> pointers, List<nint> identities,
        ItemInstance item, int id, int slot, int clothing)
    {
        // pointers.Add fails if the instance was already recorded in storage, equipment or
        // clothing.
        Require(item != null && !((Il2CppObjectBase)item).WasCollected && item._itemID == id &&
            pointers.Add(item.Pointer), "An instance is missing or has ambiguous custody in multiple slots/collections.");
        Require(item._modules is not null && !((Il2CppObjectBase)item._modules).WasCollected,
            "Native module list is unavailable.");
        identities.Add(item.Pointer);
        identities.Add(item._modules.Pointer);
        foreach (var module in item._modules)
        {
            Require(module is not null && !((Il2CppObjectBase)module).WasCollected,
                "Native module identity is unavailable.");
            identities.Add(module.Pointer);
        }
        entries.Add(new()
        {
            ItemId = id,
            Quantity = 1,
            EquipmentSlot = slot,
            ClothingSlots = clothing,
            Modules = CaptureModules(item),
            ModuleState = CaptureModuleState(item)
        });
    }

    internal static PlayerInventoryModuleState CaptureModuleState(ItemInstance item)
    {
        Require(item != null && !((Il2CppObjectBase)item).WasCollected,
            "Native item is unavailable.");
        float? containerVolume = null;
        if (item.TryGetModule<VolumeContainerItemInstanceModule>(out var container))
        {
            Require(container != null && !((Il2CppObjectBase)container).WasCollected,
                "Container module is unavailable.");
            containerVolume = container._CurrentVolume_k__BackingField;
        }
        bool? limbFresh = null;
        uint? limbReveal = null;
        if (item.TryGetModule<DismemberedLimbItemInstanceModule>(out var limb))
        {
            Require(limb != null && !((Il2CppObjectBase)limb).WasCollected,
                "Limb module is unavailable.");
            limbFresh = limb._isFresh;
            var reveal = limb._bloodReveal;
            // Pack the four byte channels with r lowest. For example, r=0x10, g=0x20, b=0x30,
            // a=0x40 gives 0x40302010.
            limbReveal = reveal.r | (uint)reveal.g << 8 | (uint)reveal.b << 16 |
                (uint)reveal.a << 24;
        }
        var state = new PlayerInventoryModuleState(containerVolume, limbFresh, limbReveal);
        ValidateModuleState(state);
        return state;
    }

    internal static ItemInstance RestoreInstance(Entry entry) => RestoreInstance(entry, out _);

    internal static ItemInstance RestoreInstance(Entry entry, out ItemInstance allocated)
    {
        allocated = null;
        Require(entry is not null && entry.Modules is not null && entry.ModuleState is not null,
            "A complete instance baseline is required.");
        ValidateModuleState(entry.ModuleState);
        var item = RestoreInstance(entry.ItemId, entry.Modules, out allocated);
        var state = CaptureModuleState(item);
        // Each optional module must exist on the rebuilt item exactly when the entry carries its
        // state, before any state is written.
        Require(state.ContainerVolume.HasValue == entry.ModuleState.ContainerVolume.HasValue &&
            state.LimbIsFresh.HasValue == entry.ModuleState.LimbIsFresh.HasValue,
            "Supplemental module state does not match the restored module set.");
        if (entry.ModuleState.ContainerVolume.HasValue)
        {
            var volume = entry.ModuleState.ContainerVolume.Value;
            Require(item.TryGetModule<VolumeContainerItemInstanceModule>(out var container),
                "Container module missing.");
            container._CurrentVolume_k__BackingField = volume;
        }
        if (entry.ModuleState.LimbIsFresh.HasValue)
        {
            var fresh = entry.ModuleState.LimbIsFresh.Value;
            Require(item.TryGetModule<DismemberedLimbItemInstanceModule>(out var limb),
                "Limb module missing.");
            limb._isFresh = fresh;
            // Value is present here because ValidateModuleState ties the blood-reveal value to
            // LimbIsFresh.
            var bits = entry.ModuleState.LimbBloodReveal.Value;
            // Unpack in the reverse order of the packing in CaptureModuleState.
            limb._bloodReveal = new((byte)(bits & 0xffU), (byte)((bits >> 8) & 0xffU),
                (byte)((bits >> 16) & 0xffU), (byte)(bits >> 24));
        }
        // A final full comparison covers module saves and supplemental state together.
        Require(MatchesInstance(entry, item), "Restored instance did not preserve its complete baseline.");
        return item;
    }

    internal static bool MatchesInstance(Entry entry, ItemInstance item) => entry is not null &&
        item is not null && !((Il2CppObjectBase)item).WasCollected && entry.ItemId == item._itemID &&
        entry.Modules is not null && entry.ModuleState is not null &&
        entry.ModuleState == CaptureModuleState(item) && JsonEqual(entry.Modules, CaptureModules(item));

    private static void ValidateModuleState(PlayerInventoryModuleState state)
    {
        // Container volume must be finite and at least 0 when present. Limb freshness and blood
        // reveal must be both present or both absent.
        Require(state is not null &&
            (!state.ContainerVolume.HasValue || (float.IsFinite(state.ContainerVolume.Value) && state.ContainerVolume.Value >= 0f)) &&
            state.LimbIsFresh.HasValue == state.LimbBloodReveal.HasValue,
            "Invalid supplemental native module state.");
    }

    internal static string CaptureModules(ItemInstance item)
    {
        // An item may have 0 to 32 modules.
        Require(item is not null && !((Il2CppObjectBase)item).WasCollected &&
            item._modules is not null && !((Il2CppObjectBase)item._modules).WasCollected &&
            item._modules.Count is >= 0 and <= 32,
            "Item modules unavailable or too numerous.");
        var saves = item.GetModuleSaveData();
        Require(saves is not null && !((Il2CppObjectBase)saves).WasCollected &&
            saves.Count == item._modules.Count,
            "Native save omitted an instance module.");
        var ids = new HashSet<int>();
        for (var i = 0; i < saves.Count; i++)
        {
            Require(item._modules[i] is not null && !((Il2CppObjectBase)item._modules[i]).WasCollected
                && saves[i] is not null && !((Il2CppObjectBase)saves[i]).WasCollected &&
                ids.Add(saves[i].ModuleId), "A native module save is missing or ambiguous.");
        }
        var json = JsonConvert.SerializeObject(saves, ModuleJsonSettings());
        ValidateModuleJson(json);
        return json;
    }

    internal static ItemInstance RestoreInstance(int id, string json) =>
        RestoreInstance(id, json, out _);

    internal static ItemInstance RestoreInstance(int id, string json, out ItemInstance allocated)
    {
        allocated = null;
        ValidateModuleJson(json);
        var saves = JsonConvert.DeserializeObject<
            Il2CppSystem.Collections.Generic.List<ItemInstanceModule.SaveData>>(json, ModuleJsonSettings());
        // Re-serialising what was read must give the same JSON. Otherwise some saved value was
        // dropped or changed by the reader.
        Require(saves is not null && saves.Count <= 32 &&
            JsonEqual(json, JsonConvert.SerializeObject(saves, ModuleJsonSettings())),
            "Native module reader did not preserve every saved value.");
        // allocated is set at once, so the caller holds the new object even if a later check
        // throws.
        var item = new ItemInstance(id); allocated = item;
        Require(item._modules is not null && item._modules.Count == saves.Count,
            "Native item construction does not reproduce this module set; no partial inventory will be accepted.");
        var names = new HashSet<int>();
        foreach (var module in item._modules)
        {
            Require(module is not null && !((Il2CppObjectBase)module).WasCollected,
                "Native item module unavailable.");
            var current = module.GetSaveData();
            Require(current is not null && names.Add(current.ModuleId),
                "Native module identity is ambiguous.");
            ItemInstanceModule.SaveData restore = null;
            // ValidateModuleJson already rejected duplicate ModuleIds, so at most one candidate
            // matches.
            foreach (var candidate in saves)
            {
                if (candidate is not null && candidate.ModuleId == current.ModuleId)
                {
                    restore = candidate;
                }
            }
            Require(restore is not null, "Native module set differs from the captured set.");
            module.LoadFromSave(restore);
            // LoadFromSave restores base runtime state but not the derived/serialised _remainingSecondsUntilDecay,
            // which only ticks while the cursor hovers the live item; import it explicitly so a perishable resumes
            // at its captured near-expiry state instead of being silently reset. An exact restored 0 yields
            // native IsExpired()==true on Take; omitting this made every near-expiry capture indistinguishable from
            // a fresh one and forced the closed withdrawal verifier to fail such stacks permanently.
            var perishable = module.TryCast<PerishableItemInstanceModule>();
            if (perishable is not null)
            {
                var perishableSave = restore.TryCast<PerishableItemInstanceModule.PerishableSaveData>();
                if (perishableSave is not null)
                {
                    perishable._remainingSecondsUntilDecay = perishableSave.TimeRemainingInState;
                    perishable._PauseDecay_k__BackingField = perishableSave.PauseDecay;
                }
            }
        }
        // The rebuilt item must save back to the same JSON; otherwise the whole restore fails.
        Require(JsonEqual(json, CaptureModules(item)),
            "Native item module restoration was lossy; baseline rejected in full.");
        return item;
    }

    private static JsonSerializerSettings ModuleJsonSettings()
    {
        var settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Error
        };
        var all = new Il2CppSystem.Collections.Generic.List<JsonConverter>();
        all.Add(new ItemInstanceModuleSaveDataJsonConverter());
        settings.Converters = all.Cast<Il2CppSystem.Collections.Generic.IList<JsonConverter>>();
        return settings;
    }

    /// <summary>
    /// Structural comparison, so formatting differences don't matter. Malformed JSON throws.
    /// </summary>
    internal static bool JsonEqual(string left, string right) =>
        JsonNode.DeepEquals(JsonNode.Parse(left), JsonNode.Parse(right));

    internal static bool OnlyModuleChanged(string before, string after, int moduleIndex)
    {
        ValidateModuleJson(before);
        ValidateModuleJson(after);
        if (JsonNode.Parse(before) is not JsonArray prior || JsonNode.Parse(after) is not JsonArray next ||
            prior.Count != next.Count || moduleIndex < 0 || moduleIndex >= prior.Count)
        {
            return false;
        }
        for (var i = 0; i < prior.Count; i++)
        {
            // ModuleId must match at every index, including moduleIndex, so reordering modules
            // counts as a change.
            if (!JsonNode.DeepEquals(prior[i]["ModuleId"], next[i]["ModuleId"]))
            {
                return false;
            }
            if (i != moduleIndex && !JsonNode.DeepEquals(prior[i], next[i]))
            {
                return false;
            }
        }
        return true;
    }

    private static void ValidateModuleJson(string json)
    {
        // Size is capped at 64 KiB of UTF-8 before any parsing.
        Require(json is not null && Encoding.UTF8.GetByteCount(json) <= 64 * 1024,
            "Missing/oversized native module save.");
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 32 });
        // The root must be an array of at most 32 elements.
        Require(document.RootElement.ValueKind == JsonValueKind.Array &&
            document.RootElement.GetArrayLength() <= 32,
            "Native module data must be a complete bounded array.");
        ValidateJsonValue(document.RootElement);
        var ids = new HashSet<int>();
        foreach (var field in document.RootElement.EnumerateArray())
        {
            Require(field.ValueKind == JsonValueKind.Object &&
                field.TryGetProperty("ModuleId", out var id) && id.TryGetInt32(out var value) &&
                ids.Add(value), "Native module identities are missing or duplicated.");
        }
    }

    private static void ValidateJsonValue(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                // '$' names are rejected at every depth, and names are compared ordinally for
                // duplicates. Recursion depth is bounded by the MaxDepth 32 parse.
                Require(!property.Name.StartsWith('$') && names.Add(property.Name),
                    "JSON type metadata or duplicate field rejected.");
                ValidateJsonValue(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray())
            {
                ValidateJsonValue(item);
            }
        }
    }

    private static void Validate(Document document)
    {
        Require(document.Items != null && document.Items.Length <= MaximumEntries,
            "Missing/oversized inventory.");
        ValidateIds(document.Held);
        ValidateIds(document.Clothing);
        ValidateIds(document.Armour);
        var keys = new HashSet<ulong>();
        var equipment = new HashSet<int>();
        var armourSlots = new HashSet<int>();
        var equippedIds = new List<int>();
        var clothingIds = new List<int>();
        var clothingSlots = 0;
        foreach (var entry in document.Items)
        {
            // Keys must be unique and between 1 and MaximumEntries. ItemId and Quantity must be
            // positive. EquipmentSlot runs from -1 to 5, the clothing mask from 0 to 127, and
            // ArmourSlot from -1 to below Armour.Length. Armour points must be finite and at least
            // 0.
            Require(entry != null && entry.Key > 0 && entry.Key <= MaximumEntries &&
                keys.Add(entry.Key) && entry.ItemId > 0 && entry.Quantity > 0 &&
                entry.EquipmentSlot is >= -1 and < 6 && entry.ClothingSlots is >= 0 and < 128 &&
                entry.ArmourSlot >= -1 && entry.ArmourSlot < document.Armour.Length &&
                float.IsFinite(entry.ArmourPoints) && entry.ArmourPoints >= 0f,
                "Invalid inventory entry.");
            // An entry may have at most one owner: an equipment slot, clothing, or an armour slot.
            var ownerCount = (entry.EquipmentSlot >= 0 ? 1 : 0) +
                (entry.ClothingSlots != 0 ? 1 : 0) + (entry.ArmourSlot >= 0 ? 1 : 0);
            // An owned entry has quantity 1, and so does any entry with modules. Definition-only
            // entries are worn pieces without modules. Equipped entries always carry modules, and
            // armour entries are always definition-only.
            Require(ownerCount <= 1 && (ownerCount == 0 || entry.Quantity == 1) &&
                (entry.Modules == null || entry.Quantity == 1) &&
                (!entry.DefinitionOnly || (entry.Modules == null &&
                    (entry.ClothingSlots != 0 || entry.ArmourSlot >= 0))) &&
                (entry.EquipmentSlot < 0 || entry.Modules != null) &&
                (entry.ArmourSlot < 0 || entry.DefinitionOnly),
                "Ambiguous item custody or module ownership.");
            // Module saves and module state must come together or not at all.
            Require((entry.Modules == null) == (entry.ModuleState == null),
                "Incomplete instance module baseline.");
            if (entry.Modules != null)
            {
                ValidateModuleJson(entry.Modules!);
                ValidateModuleState(entry.ModuleState);
            }
            if (entry.EquipmentSlot >= 0)
            {
                Require(equipment.Add(entry.EquipmentSlot), "Duplicate equipment slot.");
                equippedIds.Add(entry.ItemId);
            }
            if (entry.ClothingSlots != 0)
            {
                // Clothing masks must not overlap. For example, 0b0011 and 0b0110 share 0b0010 and
                // are rejected.
                Require((clothingSlots & entry.ClothingSlots) == 0, "Overlapping clothing custody.");
                clothingSlots |= entry.ClothingSlots;
                clothingIds.Add(entry.ItemId);
            }
            if (entry.ArmourSlot >= 0)
            {
                var armourId = document.Armour[entry.ArmourSlot];
                Require(armourSlots.Add(entry.ArmourSlot) && armourId == entry.ItemId,
                    "Armour instance and replicated slot disagree.");
            }
        }
        // Equipped and worn item IDs must equal the nonzero replicated IDs as multisets. For
        // example, Held [0,5,0,7] matches equipped IDs [7,5].
        Require(SameIds(equippedIds, document.Held) && SameIds(clothingIds, document.Clothing),
            "Equipped instances do not exactly account for the replicated equipment IDs.");
        // Every nonzero replicated armour ID needs an entry for its slot.
        for (var slot = 0; slot < document.Armour.Length; slot++)
        {
            Require(document.Armour[slot] == 0 || armourSlots.Contains(slot),
                "A replicated armour slot has no native condition record.");
        }
    }

    private static bool SameIds(List<int> expected, int[] observed)
    {
        var found = new List<int>();
        foreach (var id in observed)
        {
            if (id != 0)
            {
                found.Add(id);
            }
        }
        // expected is sorted in place, which is fine because callers pass lists built only for
        // this check.
        expected.Sort();
        found.Sort();
        return expected.Count == found.Count &&
            CollectionsMarshal.AsSpan(expected).SequenceEqual(CollectionsMarshal.AsSpan(found));
    }

    private static void ValidateIds(int[] ids)
    {
        // Replicated ID arrays hold 1 to 32 entries, with 0 meaning empty.
        Require(ids != null && ids.Length is > 0 and <= 32,
            "Invalid equipment state shape.");
        foreach (var id in ids)
        {
            Require(id >= 0, "Invalid equipment ID.");
        }
    }

    private static int[] ReadIds(NetworkArray_Integer ids)
    {
        Require(ids != null && !((Il2CppObjectBase)ids).WasCollected &&
            ids.Length is > 0 and <= 32, "Equipment state unavailable.");
        var result = new int[ids.Length];
        for (var i = 0; i < result.Length; i++)
        {
            result[i] = ids[i];
        }
        return result;
    }

    /// <summary>
    /// Unity's bool conversion is false for a destroyed native object even when the managed
    /// reference is not null.
    /// </summary>
    private static bool Live(UnityEngine.Object value) => value != null &&
        !((Il2CppObjectBase)value).WasCollected && value;

    internal static void Require(bool condition, string detail)
    {
        if (!condition)
        {
            // The Try methods catch this and pass the message back as detail.
            throw new InvalidOperationException(detail);
        }
    }
}
