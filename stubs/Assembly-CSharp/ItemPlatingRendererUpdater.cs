// Stand-in for Assembly-CSharp (ItemPlatingRendererUpdater): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ItemPlatingRendererUpdater : global::UnityEngine.MonoBehaviour
{
    public ItemPlatingRendererUpdater(nint pointer) : base(pointer) { }
    public ItemPlatingRendererUpdater() : base(global::System.IntPtr.Zero) { }
    public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.Renderer> _renderers;
}
