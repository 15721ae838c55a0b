// Stand-in for bolt (Bolt.Resin3dPrinterSetRecipeIdEvent): the recipe id the printer requests carry; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class Resin3dPrinterSetRecipeIdEvent
    {
        public int RecipeId { get; set; }
    }
}
