// Stand-in for Assembly-CSharp (ItemPlatingRendererUpdater): the refresh the plating module calls; the stand-in changes nothing.
#nullable disable
public partial class ItemPlatingRendererUpdater
{
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ModuleRefreshed(global::Sons.Inventory.ItemInstance item, global::Sons.Inventory.ItemPlatingItemInstanceModule module) {  }
}
