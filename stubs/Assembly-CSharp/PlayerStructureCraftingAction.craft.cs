// Stand-in for Assembly-CSharp (PlayerStructureCraftingAction): the build-mode state and the two inputs Dortelio drives; plain fields, no game logic.
#nullable disable
public partial class PlayerStructureCraftingAction
{
    public bool InBuildMode { get; set; }
    public global::StructureCraftingSystem _structureCraftingSystem;
    public global::TheForest.Items.Inventory.PlayerInventory _inventory;

    public void OnCancelStructure(global::UnityEngine.InputSystem.InputAction.CallbackContext context) { }

    public void OnAddIngredientToStructureAction(global::UnityEngine.InputSystem.InputAction.CallbackContext context) { }
}
