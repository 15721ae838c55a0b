// Stand-in for Assembly-CSharp (Sons.Crafting.BlueprintBookPageData): the page a custom blueprint adds to the book; plain fields, no game logic.
#nullable disable
namespace Sons.Crafting
{
    public partial class BlueprintBookPageData
    {
        public global::Sons.Crafting.Structures.StructureRecipe _topRecipe;
        public global::Sons.Crafting.Structures.StructureRecipe _bottomRecipe;
        public global::UnityEngine.Texture2D _pageImage;
        public string _pageTitleLocalizationId;
    }
}
