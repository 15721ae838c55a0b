// Stand-in for Assembly-CSharp (DroppedInventoryItemsPickup): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class DroppedInventoryItemsPickup : global::UnityEngine.MonoBehaviour
{
    public DroppedInventoryItemsPickup(nint pointer) : base(pointer) { }
    public DroppedInventoryItemsPickup() : base(global::System.IntPtr.Zero) { }
}
