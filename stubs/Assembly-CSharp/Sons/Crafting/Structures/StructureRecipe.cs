// Stand-in for Assembly-CSharp (Sons.Crafting.Structures.StructureRecipe): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Crafting.Structures
{
    public partial class StructureRecipe : global::UnityEngine.MonoBehaviour
    {
        public StructureRecipe(nint pointer) : base(pointer) { }
        public StructureRecipe() : base(global::System.IntPtr.Zero) { }
        public global::UnityEngine.GameObject _builtPrefab;
        public global::UnityEngine.GameObject _structureNodePrefab;
        public int _id;
        public bool _useFreeFormStructures;
        public object _category;
        public bool _autoFoundation;
        public bool _useOverridePlacementSize;
        public float _overridePlacementSize;
        public bool _useGameObjectTagBlackListFilter;
        public global::Il2CppSystem.Collections.Generic.List<int> _gameObjectTagBlackListIds;
        public global::Il2CppSystem.Collections.Generic.List<global::StructureCraftingRecipeIngredient> _ingredients;
        public int Id { get; set; }
        public string _displayName;
        public bool _hybridFreeFormAndScrew;
        public int _boltPrefabId;
        public global::Sons.Crafting.Structures.StructureRecipe.PlaceModeType _placeMode;
        public bool _dynamicParentRecipeOverride;
        public bool _screwParentRecipeOverride;
        public bool _freeformParentRecipeOverride;
        public bool _allowsTreePlacement;
        public bool _isTreeStructure;
        public bool UseFreeFormStructure { get; set; }
        public partial class CategoryType : global::Il2CppSystem.Object
        {
            public CategoryType(nint pointer) : base(pointer) { }
            public CategoryType() : base(global::System.IntPtr.Zero) { }
            public static object FreeFormNode { get; set; }
        }
        public enum PlaceModeType
        {
            StructurePlacement,
            MultipleStructurePointPlacement,
            FreeFormPlacement,
        }
    }
}
