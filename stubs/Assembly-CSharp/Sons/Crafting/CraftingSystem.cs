// Stand-in for Assembly-CSharp (Sons.Crafting.CraftingSystem): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Crafting
{
    public partial class CraftingSystem : global::UnityEngine.MonoBehaviour
    {
        public CraftingSystem(nint pointer) : base(pointer) { }
        public CraftingSystem() : base(global::System.IntPtr.Zero) { }
        public static global::Sons.Crafting.CraftingSystem _Instance_k__BackingField;
        public global::UnityEngine.Events.UnityEvent<global::Sons.Crafting.CraftingRecipe> _OnCraftBegin_k__BackingField;
        public global::UnityEngine.Events.UnityEvent<global::Sons.Crafting.CraftingRecipe> _OnCraftComplete_k__BackingField;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool TryCombineIngredients() {  return default!; }
        public global::CraftingAnimationEventsProxy _craftingAnimationEventsProxy;
        public global::Il2CppSystem.Object _lastCraftedRecipe;
        public bool _isInitialized;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public int GetIngredientCount(int arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool CanHoldMoreOfIngredient(int arg0) {  return default!; }
        public global::Il2CppSystem.Collections.Generic.List<global::IngredientLayoutItemGroup> _ingredientLayoutItemGroups;
        public global::Il2CppSystem.Collections.Generic.List<global::CraftingResultLayoutItemGroup> _craftingResultLayoutItemGroups;
        public global::UnityEngine.Transform _ingredientLayoutGroups;
        public global::UnityEngine.Transform _craftingResultLayoutGroups;
        public bool _inCreativeMode;
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Crafting.CraftingIngredient> _CurrentIngredients_k__BackingField;
        public global::Sons.Crafting.CraftingRecipeDatabase _recipeDatabase;
        public object _waitForCogTutorialCompletion;
        public global::Sons.Player.PlayerState _playerState;
        public static global::Sons.Crafting.CraftingSystem Instance { get => _Instance_k__BackingField; set => _Instance_k__BackingField = value; }
    }
}
