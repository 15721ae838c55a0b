/*
 * An immutable snapshot of the item catalog, built only through three factories: CreateReady for a
 * successful read, CreateUnavailable for a failure, and CreateUnknown for the state before any
 * refresh. The constructor drops null items, indexes the rest by Id for TryFindItem, and computes
 * every per-flag count once. ItemCount is the total the caller reports, while PublishedItemCount
 * is how many items the snapshot holds, so the two can differ.
 */
namespace Dortelio.Sons;

public sealed class ItemCatalogSnapshot
{
    private readonly IReadOnlyList<ItemSnapshot> _items;
    /// <summary>
    /// Lookup table behind TryFindItem. It is filled once in the constructor and never changed
    /// afterwards.
    /// </summary>
    private readonly Dictionary<int, ItemSnapshot> _itemsById = new();

    private ItemCatalogSnapshot(
        string serviceKey,
        string generatedUtc,
        bool ready,
        string status,
        string detail,
        bool databaseAvailable,
        int itemCount,
        bool truncated,
        IEnumerable<ItemSnapshot> items)
    {
        // A null key falls back to the same literal that every factory passes.
        ServiceKey = serviceKey ?? "solmerel.sons.items";
        GeneratedUtc = generatedUtc;
        Ready = ready;
        Status = status ?? "";
        Detail = detail ?? "";
        DatabaseAvailable = databaseAvailable;
        // A negative total is clamped, so -3 becomes 0.
        ItemCount = Math.Max(0, itemCount);
        // Null items are removed before indexing and counting, so Items, the lookup and every
        // count see the same filtered list in its original order.
        _items = Array.AsReadOnly((items ?? Array.Empty<ItemSnapshot>())
            .Where(static item => item != null)
            .ToArray());
        foreach (var item in _items)
        {
            // With duplicate Ids the first item wins the lookup, but both stay in Items and in the
            // counts. For two items with Id 5, TryFindItem(5) returns the earlier one.
            _itemsById.TryAdd(item.Id, item);
        }
        PublishedItemCount = _items.Count;
        Truncated = truncated;
        // Each count is a full pass over the filtered list, done once here so the getters cost
        // nothing.
        SpawnableCount = _items.Count(static item => item.CanBeSpawned);
        HotkeyableCount = _items.Count(static item => item.CanBeHotKeyed);
        QuickSelectCount = _items.Count(static item => item.AllowQuickSelect);
        PerishableCount = _items.Count(static item => item.IsPerishable);
        VolumeContainerCount = _items.Count(static item => item.IsVolumeContainer);
        GpsLocatorCount = _items.Count(static item => item.IsGPSLocator);
        HeldPrefabCount = _items.Count(static item => item.HasHeldPrefab);
        PickupPrefabCount = _items.Count(static item => item.HasPickupPrefab);
        PropPrefabCount = _items.Count(static item => item.HasPropPrefab);
    }

    public int Schema => 1;

    public string ServiceKey { get; }

    public string GeneratedUtc { get; }

    public bool Ready { get; }

    public string Status { get; }

    public string Detail { get; }

    public bool DatabaseAvailable { get; }

    public int ItemCount { get; }

    public int PublishedItemCount { get; }

    public bool Truncated { get; }

    public int MaxPublishedItems => 512;

    public int DefaultQueryMaxResults => 32;

    public int MaxQueryResults => 128;

    public IReadOnlyList<string> QueryFields => ItemCatalog.QueryFields;

    public int SpawnableCount { get; }

    public int HotkeyableCount { get; }

    public int QuickSelectCount { get; }

    public int PerishableCount { get; }

    public int VolumeContainerCount { get; }

    public int GpsLocatorCount { get; }

    public int HeldPrefabCount { get; }

    public int PickupPrefabCount { get; }

    public int PropPrefabCount { get; }

    public IReadOnlyList<ItemSnapshot> Items => _items;

    /// <summary>
    /// A dictionary lookup. When the Id is absent it returns false and item is left at its default.
    /// </summary>
    internal bool TryFindItem(int id, out ItemSnapshot item)
    {
        return _itemsById.TryGetValue(id, out item);
    }

    internal static ItemCatalogSnapshot CreateReady(int totalItemCount, IEnumerable<ItemSnapshot> items, bool truncated)
    {
        // The input is materialized once so that its Length can be tested three times without
        // enumerating it again. That Length includes any null entries, which the constructor drops
        // later.
        ItemSnapshot[] materialized = (items ?? Array.Empty<ItemSnapshot>()).ToArray();
        return new ItemCatalogSnapshot(
            "solmerel.sons.items",
            DateTimeOffset.UtcNow.ToString("O"),
            materialized.Length > 0,
            materialized.Length > 0 ? "READY" : "CHECK",
            materialized.Length > 0 ? "Sons item database metadata is available through Dortelio." : "Sons item database was available, but no item snapshots were published.",
            true,
            totalItemCount,
            truncated,
            materialized);
    }

    /// <summary>
    /// Ready is false, the total is zero, truncation is off and no items are held. A null status or
    /// detail becomes an empty string in the constructor.
    /// </summary>
    internal static ItemCatalogSnapshot CreateUnavailable(bool databaseAvailable, string status, string detail)
    {
        return new ItemCatalogSnapshot(
            "solmerel.sons.items",
            DateTimeOffset.UtcNow.ToString("O"),
            false,
            status,
            detail,
            databaseAvailable,
            0,
            false,
            Array.Empty<ItemSnapshot>());
    }

    /// <summary>
    /// The initial placeholder before any refresh: the database is marked unavailable and the
    /// status is PENDING.
    /// </summary>
    internal static ItemCatalogSnapshot CreateUnknown()
    {
        return CreateUnavailable(false, "PENDING", "Sons item catalog has not refreshed yet.");
    }
}
