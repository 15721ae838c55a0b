// Stand-in for Assembly-CSharp (Bolt.Resin3dPrinterSetRecipeIdEvent, a Bolt event of the game, a native class of the runtime): the recipe id the printer requests carry; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class Resin3dPrinterSetRecipeIdEvent
    {
        public int RecipeId { get; set; }
    }
}
