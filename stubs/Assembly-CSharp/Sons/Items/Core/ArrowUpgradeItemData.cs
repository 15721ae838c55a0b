// Stand-in for Assembly-CSharp (Sons.Items.Core.ArrowUpgradeItemData with its nested enum Type): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Items.Core
{
    public partial class ArrowUpgradeItemData : global::UnityEngine.ScriptableObject
    {
        public ArrowUpgradeItemData(nint pointer) : base(pointer) { }
        public ArrowUpgradeItemData() : base(global::System.IntPtr.Zero) { }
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
}
