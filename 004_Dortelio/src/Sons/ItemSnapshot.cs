/*
 * Immutable data records for single items, item equipment, query criteria and paged raw catalog
 * reads. ItemSnapshot turns null strings into empty ones and drops blank tags, so DisplayName,
 * HasTag and HasType can work on its fields without null checks. DisplayName picks the first
 * non-blank name in a fixed order. HasTag matches whole tags, while HasType matches any part of
 * the type text, and both ignore case. ItemCatalogPage wraps one range of ItemCatalogEntry values
 * along with the indices needed to ask for the next range.
 */
namespace Dortelio.Sons;

public sealed class ItemSnapshot
{
    /// <summary>
    /// Read-only view over a filtered copy of the constructor's tags.
    /// </summary>
    private readonly IReadOnlyList<string> _tags;

    internal ItemSnapshot(
        int id,
        string name,
        string editorName,
        string type,
        string uiTitle,
        string uiTitlePlural,
        string uiDescription,
        string translationKey,
        bool hasDescription,
        int maxAmount,
        int maxVirtualPickups,
        int maxWorldPickups,
        bool eachInstanceIsUnique,
        bool allowPickupWhenInventoryIsFull,
        bool canNotBeStored,
        bool hasFirstLook,
        bool dropsOnDeath,
        bool alwaysDropOnUnequip,
        bool blocksWaterInteractions,
        bool requiresTwoHandsToEat,
        bool isPerishable,
        bool isVolumeContainer,
        bool isDismemberedLimb,
        bool isGPSLocator,
        bool canBePlated,
        bool isUpgradeableArrow,
        bool isStructureElement,
        bool allowQuickSelect,
        bool canBeHotKeyed,
        bool hotkeyCanToggleItem,
        bool excludeFromSpawnAll,
        bool canBeSpawned,
        bool isLegacyItem,
        bool alwaysLoadStashedFromSaves,
        bool hasHeldPrefab,
        bool hasPickupPrefab,
        bool hasPropPrefab,
        IEnumerable<string> tags,
        ItemEquipmentSnapshot equipment)
    {
        Id = id;
        // Empty strings replace nulls here. Because Type is never null, HasType can call IndexOf
        // on it directly.
        Name = name ?? "";
        EditorName = editorName ?? "";
        Type = type ?? "";
        UiTitle = uiTitle ?? "";
        UiTitlePlural = uiTitlePlural ?? "";
        UiDescription = uiDescription ?? "";
        TranslationKey = translationKey ?? "";
        HasDescription = hasDescription;
        MaxAmount = maxAmount;
        MaxVirtualPickups = maxVirtualPickups;
        MaxWorldPickups = maxWorldPickups;
        EachInstanceIsUnique = eachInstanceIsUnique;
        AllowPickupWhenInventoryIsFull = allowPickupWhenInventoryIsFull;
        CanNotBeStored = canNotBeStored;
        HasFirstLook = hasFirstLook;
        DropsOnDeath = dropsOnDeath;
        AlwaysDropOnUnequip = alwaysDropOnUnequip;
        BlocksWaterInteractions = blocksWaterInteractions;
        RequiresTwoHandsToEat = requiresTwoHandsToEat;
        IsPerishable = isPerishable;
        IsVolumeContainer = isVolumeContainer;
        IsDismemberedLimb = isDismemberedLimb;
        IsGPSLocator = isGPSLocator;
        CanBePlated = canBePlated;
        IsUpgradeableArrow = isUpgradeableArrow;
        IsStructureElement = isStructureElement;
        AllowQuickSelect = allowQuickSelect;
        CanBeHotKeyed = canBeHotKeyed;
        HotkeyCanToggleItem = hotkeyCanToggleItem;
        ExcludeFromSpawnAll = excludeFromSpawnAll;
        CanBeSpawned = canBeSpawned;
        IsLegacyItem = isLegacyItem;
        AlwaysLoadStashedFromSaves = alwaysLoadStashedFromSaves;
        HasHeldPrefab = hasHeldPrefab;
        HasPickupPrefab = hasPickupPrefab;
        HasPropPrefab = hasPropPrefab;
        // Equipment is stored exactly as passed, and a null value is not replaced.
        Equipment = equipment;
        // Null, empty and whitespace-only tags are dropped. The kept tags are neither trimmed nor
        // de-duplicated, so a stored " axe " never matches HasTag, which trims only its argument.
        _tags = Array.AsReadOnly((tags ?? Array.Empty<string>())
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .ToArray());
    }

    public int Id { get; }

    public string Name { get; }

    public string EditorName { get; }

    public string Type { get; }

    public string UiTitle { get; }

    public string UiTitlePlural { get; }

    public string UiDescription { get; }

    public string TranslationKey { get; }

    public bool HasDescription { get; }

    public int MaxAmount { get; }

    public int MaxVirtualPickups { get; }

    public int MaxWorldPickups { get; }

    public bool EachInstanceIsUnique { get; }

    public bool AllowPickupWhenInventoryIsFull { get; }

    public bool CanNotBeStored { get; }

    public bool HasFirstLook { get; }

    public bool DropsOnDeath { get; }

    public bool AlwaysDropOnUnequip { get; }

    public bool BlocksWaterInteractions { get; }

    public bool RequiresTwoHandsToEat { get; }

    public bool IsPerishable { get; }

    public bool IsVolumeContainer { get; }

    public bool IsDismemberedLimb { get; }

    public bool IsGPSLocator { get; }

    public bool CanBePlated { get; }

    public bool IsUpgradeableArrow { get; }

    public bool IsStructureElement { get; }

    public bool AllowQuickSelect { get; }

    public bool CanBeHotKeyed { get; }

    public bool HotkeyCanToggleItem { get; }

    public bool ExcludeFromSpawnAll { get; }

    public bool CanBeSpawned { get; }

    public bool IsLegacyItem { get; }

    public bool AlwaysLoadStashedFromSaves { get; }

    public bool HasHeldPrefab { get; }

    public bool HasPickupPrefab { get; }

    public bool HasPropPrefab { get; }

    public ItemEquipmentSnapshot Equipment { get; }

    public IReadOnlyList<string> Tags => _tags;

    /// <summary>
    /// Tries Name, then UiTitle, then EditorName, skipping blank ones. With Name "" and UiTitle
    /// "Stick" the result is "Stick", and with all three blank and Id 42 it is "Item 42".
    /// </summary>
    public string DisplayName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Name))
            {
                return Name;
            }
            if (!string.IsNullOrWhiteSpace(UiTitle))
            {
                return UiTitle;
            }
            if (!string.IsNullOrWhiteSpace(EditorName))
            {
                return EditorName;
            }
            return "Item " + Id;
        }
    }

    /// <summary>
    /// Matches a whole tag, ignoring case, so "AXE" finds a stored "axe". A blank argument always
    /// returns false.
    /// </summary>
    public bool HasTag(string tag)
    {
        return !string.IsNullOrWhiteSpace(tag) &&
               _tags.Contains(tag.Trim(), StringComparer.OrdinalIgnoreCase);
    }

    public bool HasType(string type)
    {
        if (string.IsNullOrWhiteSpace(type))
        {
            return false;
        }

        // Matches any substring, ignoring case, so "weap" finds the Type "Weapon". A blank
        // argument has already returned false.
        return Type.IndexOf(type.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
    }
}

public sealed class ItemEquipmentSnapshot
{
    internal ItemEquipmentSnapshot(
        string status,
        string detail,
        ItemEquipmentSlot? slot,
        ItemQuickSelectSlot? quickSelectSlot,
        bool? requiresBothHands,
        bool? preventEquipFromInventoryView,
        bool? firstLookRequiresBothHands,
        float? leftHandWidePoseBlend)
    {
        Status = status;
        Detail = detail;
        Slot = slot;
        QuickSelectSlot = quickSelectSlot;
        RequiresBothHands = requiresBothHands;
        PreventEquipFromInventoryView = preventEquipFromInventoryView;
        FirstLookRequiresBothHands = firstLookRequiresBothHands;
        LeftHandWidePoseBlend = leftHandWidePoseBlend;
    }

    /// <summary>
    /// Compares the text exactly and case-sensitively. Status is not normalized, so a null Status
    /// means not ready.
    /// </summary>
    public bool Ready => Status == "READY";

    public string Status { get; }

    public string Detail { get; }

    public ItemEquipmentSlot? Slot { get; }

    public ItemQuickSelectSlot? QuickSelectSlot { get; }

    public bool? RequiresBothHands { get; }

    public bool? PreventEquipFromInventoryView { get; }

    public bool? FirstLookRequiresBothHands { get; }

    public float? LeftHandWidePoseBlend { get; }

    /// <summary>
    /// Every equipment value is null, and the "UNAVAILABLE" status makes Ready false.
    /// </summary>
    internal static ItemEquipmentSnapshot CreateUnavailable(string detail)
    {
        return new ItemEquipmentSnapshot(
            "UNAVAILABLE",
            detail,
            null,
            null,
            null,
            null,
            null,
            null);
    }
}

/// <summary>
/// Mutable query criteria. The strings default to empty, the flags default to null and MaxResults
/// defaults to 32, and this class does no checking or clamping.
/// </summary>
public sealed class ItemQuery
{
    public int? Id { get; set; }

    public string Text { get; set; } = "";

    public string Type { get; set; } = "";

    public string Tag { get; set; } = "";

    public string TranslationKey { get; set; } = "";

    public bool? CanBeSpawned { get; set; }

    public bool? CanBeHotKeyed { get; set; }

    public bool? AllowQuickSelect { get; set; }

    public bool? IsPerishable { get; set; }

    public bool? HasHeldPrefab { get; set; }

    public bool? HasPickupPrefab { get; set; }

    public bool? HasPropPrefab { get; set; }

    /// <summary>
    /// Defaults to the same value as the snapshot's DefaultQueryMaxResults. Nothing here caps it at
    /// MaxQueryResults.
    /// </summary>
    public int MaxResults { get; set; } = 32;
}

public sealed class ItemCatalogPage
{
    /// <summary>
    /// The database pointer, instance id, items pointer and list version are internal and are not
    /// exposed outside the assembly.
    /// </summary>
    internal ItemCatalogPage(
        nint databasePointer,
        int databaseInstanceId,
        nint itemsPointer,
        int listVersion,
        int startItemIndex,
        int nextItemIndex,
        int totalItemCount,
        ItemCatalogEntry[] entries)
    {
        DatabasePointer = databasePointer;
        DatabaseInstanceId = databaseInstanceId;
        ItemsPointer = itemsPointer;
        ListVersion = listVersion;
        StartItemIndex = startItemIndex;
        NextItemIndex = nextItemIndex;
        TotalItemCount = totalItemCount;
        // Array.AsReadOnly wraps the given array without copying it and throws if it is null.
        Entries = Array.AsReadOnly(entries);
    }

    internal nint DatabasePointer { get; }

    internal int DatabaseInstanceId { get; }

    internal nint ItemsPointer { get; }

    internal int ListVersion { get; }

    public int StartItemIndex { get; }

    public int NextItemIndex { get; }

    public int TotalItemCount { get; }

    /// <summary>
    /// With NextItemIndex 64 and TotalItemCount 200 this is true, and once NextItemIndex reaches
    /// 200 it is false.
    /// </summary>
    public bool HasMoreItems => NextItemIndex < TotalItemCount;

    public IReadOnlyList<ItemCatalogEntry> Entries { get; }
}

public sealed class ItemCatalogEntry
{
    /// <summary>
    /// Values are stored as given. Name can be null, and NameReadSucceeded is carried separately
    /// from it, while Id and TypeMask may be absent.
    /// </summary>
    internal ItemCatalogEntry(
        int index,
        string name,
        bool nameReadSucceeded,
        int? id,
        int? typeMask)
    {
        Index = index;
        Name = name;
        NameReadSucceeded = nameReadSucceeded;
        Id = id;
        TypeMask = typeMask;
    }

    public int Index { get; }

    public string Name { get; }

    public bool NameReadSucceeded { get; }

    public int? Id { get; }

    public int? TypeMask { get; }
}
