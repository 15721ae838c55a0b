// Stand-in for Assembly-CSharp (CraftingResultLayoutItem): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class CraftingResultLayoutItem : global::UnityEngine.MonoBehaviour
{
    public CraftingResultLayoutItem(nint pointer) : base(pointer) { }
    public CraftingResultLayoutItem() : base(global::System.IntPtr.Zero) { }
    public global::Sons.Inventory.ItemInstance ItemInstance { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void StashToInventory() {  }
}
