// Stand-in for Assembly-CSharp (PlayerStructurePlaceAction.IPlaceOperation): what a placement operation tells about itself; plain fields, no game logic.
#nullable disable
public partial class PlayerStructurePlaceAction
{
    public partial class IPlaceOperation
    {
        public global::Sons.Crafting.Structures.StructureRecipe Recipe { get; set; }
        public bool HasValidPlacementTarget { get; set; }
    }
}
