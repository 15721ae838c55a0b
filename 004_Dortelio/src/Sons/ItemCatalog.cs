using Dortelio.Loader;
using Sons.Items.Core;
using UnityEngine;

namespace Dortelio.Sons;

/// <summary>
/// Publishes the native item database as an immutable ItemCatalogSnapshot. Every read of native
/// state happens in Refresh; lookups go to the last published snapshot.
/// </summary>
public static class ItemCatalog
{
    public const string ServiceKey = "solmerel.sons.items";
    private static readonly object SyncRoot = new object();
    private static readonly IReadOnlyList<string> QueryFieldNames = Array.AsReadOnly(new[]
    {
        "id",
        "text",
        "type",
        "tag",
        "translationKey",
        "canBeSpawned",
        "canBeHotKeyed",
        "allowQuickSelect",
        "isPerishable",
        "hasHeldPrefab",
        "hasPickupPrefab",
        "hasPropPrefab",
        "maxResults"
    });
    /// <summary>
    /// The field starts as the unknown snapshot, so Catalog never returns null, even before
    /// Initialize runs.
    /// </summary>
    private static ItemCatalogSnapshot _catalog = ItemCatalogSnapshot.CreateUnknown();
    private static bool _initialized;

    public static ItemCatalogSnapshot Catalog
    {
        get
        {
            lock (SyncRoot)
            {
                return _catalog;
            }
        }
    }

    public static IReadOnlyList<string> QueryFields => QueryFieldNames;

    internal static void Initialize()
    {
        // Guarded so the scene and world handlers are subscribed only once.
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        GameRuntime.SceneChanged += (SceneEvent _) => Refresh();
        GameRuntime.WorldChanged += (WorldEvent _) => Refresh();
        // This publishes the unknown state, so the service holds a snapshot before the first scene
        // or world event triggers a Refresh.
        Publish(ItemCatalogSnapshot.CreateUnknown());
    }

    /// <summary>
    /// Native state is read outside the lock and only then published, so Catalog readers never wait
    /// on the native read. When refreshes overlap, the last Publish to take the lock wins.
    /// </summary>
    public static ItemCatalogSnapshot Refresh()
    {
        ItemCatalogSnapshot value = CreateSnapshot();
        Publish(value);
        return value;
    }

    public static bool TryFindItem(int id, out ItemSnapshot item)
    {
        item = null!;
        // Ids of zero or below are refused without reading the snapshot.
        return id > 0 && Catalog.TryFindItem(id, out item);
    }

    /// <summary>
    /// Maps a Bolt prefab id to the one item whose pickup prefab carries it. No match, or more than
    /// one, returns false with the reason.
    /// </summary>
    public static bool TryReadPrefabItemId(int prefabId, out int itemId, out string detail)
    {
        itemId = 0;
        if (prefabId <= 0)
        {
            detail = "A positive Bolt prefab id is required.";
            return false;
        }

        try
        {
            var items = ItemDatabaseManager._itemsCache;
            if (items == null || items.WasCollected)
            {
                detail = "The native item database is not available.";
                return false;
            }

            // Counting continues past the first match so that a second item with the same prefab
            // id is caught. Until the count is checked, itemId holds the last match.
            var matches = 0;
            foreach (var pair in items)
            {
                var data = pair.Value;
                // Items without a live definition or a live pickup prefab are skipped rather than
                // failing the lookup.
                if (!Crafting.CraftExecutionLive(data) || !Crafting.CraftExecutionLive(data.PickupPrefab))
                {
                    continue;
                }

                var entity = data.PickupPrefab.GetComponent<BoltEntity>();
                if (Crafting.CraftExecutionLive(entity) && entity.prefabId.Value == prefabId)
                {
                    itemId = data._id;
                    matches += 1;
                }
            }

            if (matches != 1)
            {
                // This reset is needed because itemId may still hold the last of several matches.
                itemId = 0;
                detail = matches == 0
                    ? "No item's pickup prefab carries Bolt prefab id " + prefabId + "."
                    : "Several items share Bolt prefab id " + prefabId + ".";
                return false;
            }

            detail = "Bolt prefab id " + prefabId + " is the pickup of item " + itemId + ".";
            return true;
        }
        catch (Exception exception)
        {
            // Any exception while enumerating native data becomes a false result. itemId is reset
            // so that no partial match is returned.
            itemId = 0;
            detail = "Could not read pickup prefabs: " + exception.Message;
            return false;
        }
    }

    private static void Publish(ItemCatalogSnapshot snapshot)
    {
        lock (SyncRoot)
        {
            // The service is set inside the lock so it and Catalog never disagree.
            _catalog = snapshot ?? ItemCatalogSnapshot.CreateUnknown();
            Modding.SetService(ServiceKey, _catalog);
        }
    }

    private static ItemCatalogSnapshot CreateSnapshot()
    {
        try
        {
            var items = ItemDatabaseManager._itemsCache;
            if (items == null || items.WasCollected)
            {
                return ItemCatalogSnapshot.CreateUnavailable(false, "UNAVAILABLE", "The Sons item database is not loaded.");
            }

            var snapshots = new List<ItemSnapshot>();
            foreach (var pair in items)
            {
                if (Crafting.CraftExecutionLive(pair.Value))
                {
                    snapshots.Add(ReadItem(pair.Value));
                }
            }

            // Published in id order; at most MaxPublishedItems are kept and the rest is reported
            // as truncated.
            snapshots.Sort((left, right) => left.Id.CompareTo(right.Id));
            // The limit is taken from the snapshot type itself, so this method has no limit of its
            // own to keep in step.
            var maxPublished = ItemCatalogSnapshot.CreateUnknown().MaxPublishedItems;
            var truncated = snapshots.Count > maxPublished;
            // The full count is passed even when the list is cut. For example, with 1200 live
            // items and a limit of 1000, the count is 1200 and the list holds the 1000 lowest ids.
            return ItemCatalogSnapshot.CreateReady(
                snapshots.Count,
                truncated ? snapshots.GetRange(0, maxPublished) : snapshots,
                truncated);
        }
        catch (Exception exception)
        {
            return ItemCatalogSnapshot.CreateUnavailable(true, "CHECK", "Sons item database could not be read: " + exception.Message);
        }
    }

    private static ItemSnapshot ReadItem(ItemData data)
    {
        var tags = new List<string>();
        // A null native tag list gives an empty list, never null.
        if (data._tags != null)
        {
            foreach (var tag in data._tags)
            {
                tags.Add(tag);
            }
        }

        // The description flag is false for null, empty or whitespace-only text. The three prefab
        // flags report only whether each prefab is live.
        return new ItemSnapshot(
            data._id,
            data._name,
            data.name,
            data._type.ToString(),
            data._uiTitle,
            data._uiTitlePlural,
            data._uiDescription,
            data._translationKey,
            !string.IsNullOrWhiteSpace(data._uiDescription),
            data._maxAmount,
            data._maxVirtualPickups,
            data._maxWorldPickups,
            data._eachInstanceIsUnique,
            data._allowPickupWhenInventoryIsFull,
            data._canNotBeStored,
            data._hasFirstLook,
            data.DropsOnDeath,
            data._alwaysDropOnUnequip,
            data._blocksWaterInteractions,
            data._requiresTwoHandsToEat,
            data._isPerishable,
            data._isVolumeContainer,
            data._isDismemberedLimb,
            data._isGPSLocator,
            data._canBePlated,
            data._isUpgradeableArrow,
            data._isStructureElement,
            data._allowQuickSelect,
            data._canBeHotKeyed,
            data._hotkeyCanToggleItem,
            data._excludeFromSpawnAll,
            data._canBeSpawned,
            data._isLegacyItem,
            data._alwaysLoadStashedFromSaves,
            Crafting.CraftExecutionLive(data._heldPrefab),
            Crafting.CraftExecutionLive(data.PickupPrefab),
            Crafting.CraftExecutionLive(data._propPrefab),
            tags,
            ReadEquipment(data));
    }

    private static ItemEquipmentSnapshot ReadEquipment(ItemData data)
    {
        // Native slots are matched to Dortelio's through Inventory's slot table; a native slot
        // Dortelio does not name reads as unknown rather than as a wrong slot.
        ItemEquipmentSlot? slot = null;
        // When several public slots map to the same native slot, the last one in the table wins.
        foreach (var (publicSlot, nativeSlot) in Inventory.CapturedEquipmentSlots)
            if (nativeSlot == data._equipmentSlot) slot = publicSlot;
        // A quick-select slot is reported only when quick select is allowed and the native value
        // is a defined ItemQuickSelectSlot member. Otherwise it is null.
        ItemQuickSelectSlot? quickSelect = data._allowQuickSelect && Enum.IsDefined(typeof(ItemQuickSelectSlot), data._quickSelectSlot)
            ? (ItemQuickSelectSlot)data._quickSelectSlot
            : null;
        // A NaN or infinite blend is published as null.
        return new ItemEquipmentSnapshot(
            "READY",
            "Equipment details were read from the native item definition.",
            slot,
            quickSelect,
            data._requiresBothHands,
            data._preventEquipFromInventoryView,
            data._firstLookRequiresBothHands,
            float.IsFinite(data._leftHandWidePoseBlend) ? data._leftHandWidePoseBlend : null);
    }
}
