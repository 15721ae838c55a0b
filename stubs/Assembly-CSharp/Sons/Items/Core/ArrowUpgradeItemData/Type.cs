// Stand-in for Assembly-CSharp (Sons.Items.Core.ArrowUpgradeItemData.Type): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Items.Core.ArrowUpgradeItemData
{
    public enum Type
    {
        Simple,
        Sliced,
        ModifyWeapon,
        RemoveWeaponMods,
        UpgradeArrows,
        CompleteFromIngredients,
        CraftSingleItem,
        UpdateArrow,
        Modify,
        Dismantle,
        Tool,
        Upgrade,
    }
}
