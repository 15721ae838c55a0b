// Stand-in for Assembly-CSharp (CraftingAnimationEventsProxy): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class CraftingAnimationEventsProxy : global::UnityEngine.MonoBehaviour
{
    public CraftingAnimationEventsProxy(nint pointer) : base(pointer) { }
    public CraftingAnimationEventsProxy() : base(global::System.IntPtr.Zero) { }
    public global::Il2CppSystem.Object CurrentRecipe { get; set; }
}
