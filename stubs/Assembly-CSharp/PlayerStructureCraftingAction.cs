// Stand-in for Assembly-CSharp (PlayerStructureCraftingAction): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PlayerStructureCraftingAction : global::UnityEngine.MonoBehaviour
{
    public PlayerStructureCraftingAction(nint pointer) : base(pointer) { }
    public PlayerStructureCraftingAction() : base(global::System.IntPtr.Zero) { }
}
