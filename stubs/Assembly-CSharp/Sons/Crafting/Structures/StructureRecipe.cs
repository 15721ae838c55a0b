// Stand-in for Assembly-CSharp (Sons.Crafting.Structures.StructureRecipe): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Crafting.Structures
{
    public partial class StructureRecipe : global::UnityEngine.MonoBehaviour
    {
        public StructureRecipe(nint pointer) : base(pointer) { }
        public StructureRecipe() : base(global::System.IntPtr.Zero) { }
        public global::UnityEngine.GameObject _builtPrefab;
        public bool _structureNodePrefab;
        public int _id;
        public bool _useFreeFormStructures;
        public object _category;
        public static object CategoryType { get; set; }
        public bool _autoFoundation;
        public bool _useOverridePlacementSize;
        public float _overridePlacementSize;
        public bool _useGameObjectTagBlackListFilter;
        public object _gameObjectTagBlackListIds;
        public object _ingredients;
        public int Id { get; set; }
        public string _displayName;
        public bool _hybridFreeFormAndScrew;
        public static object PlaceModeType { get; set; }
        public int _boltPrefabId;
        public object _placeMode;
        public bool _dynamicParentRecipeOverride;
        public bool _screwParentRecipeOverride;
        public bool _freeformParentRecipeOverride;
        public bool _allowsTreePlacement;
        public bool _isTreeStructure;
        public bool UseFreeFormStructure { get; set; }
    }
}
