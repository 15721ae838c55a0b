// Stand-in for SonsSdk (SonsSdk.ItemTools): an item's held prefab, read from the game's item database.
namespace SonsSdk;

public static partial class ItemTools
{
    /// <summary>The held prefab of the item with this id, or null when the item or its prefab is missing.</summary>
    public static UnityEngine.Transform? GetHeldPrefab(int itemId)
    {
        var item = Sons.Items.Core.ItemDatabaseManager.ItemById(itemId);
        return item ? item._heldPrefab : null;
    }
}
