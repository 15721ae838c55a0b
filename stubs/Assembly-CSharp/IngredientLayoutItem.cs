// Stand-in for Assembly-CSharp (IngredientLayoutItem): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class IngredientLayoutItem : global::LayoutItem
{
    public IngredientLayoutItem(nint pointer) : base(pointer) { }
    public IngredientLayoutItem() : base(global::System.IntPtr.Zero) { }
}
