// Stand-in for Assembly-CSharp (Sons.Crafting.CraftingRecipe): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Crafting
{
    public partial class CraftingRecipe : global::UnityEngine.MonoBehaviour
    {
        public CraftingRecipe(nint pointer) : base(pointer) { }
        public CraftingRecipe() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Crafting.CraftingIngredient> _ingredients;
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Crafting.CraftingRecipe.ResultingItem> _resultingItems;
        public bool _forceNewItemInstance;
        public global::Sons.Crafting.CraftingRecipe.Type _recipeType;
        public bool _useContainerDataForResultingItems;
        public global::ContainerItemSpawnerData _containerItemData;
        public global::Sons.Items.Core.WeaponMod _weaponMod;
        public string _animationStateName;
        public string _craftCompleteAudioEvent;
        public string _duringCraftJingleAudioEvent;
        public global::Sons.Items.Core.ArrowUpgradeItemData.Type _arrowUpgradeType;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void GenerateResultingItemList() {  }
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Crafting.CraftingRecipe.ResultingItem> _generatedResultingItems;
        public string Name { get; set; }
        public bool HasCustomName { get; set; }
        public string LocalizationId { get; set; }
        public bool ForceNewItemInstance { get; set; }
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Crafting.CraftingIngredient> Ingredients { get; set; }
        public global::Sons.Crafting.CraftingRecipe.Type RecipeType { get; set; }
        public partial class ResultingItem : global::Il2CppSystem.Object
        {
            public ResultingItem(nint pointer) : base(pointer) { }
            public ResultingItem() : base(global::System.IntPtr.Zero) { }
            public int Id { get; set; }
        }
        public enum Type
        {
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
