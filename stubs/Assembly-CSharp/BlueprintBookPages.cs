// Stand-in for Assembly-CSharp (BlueprintBookPages): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class BlueprintBookPages : global::UnityEngine.MonoBehaviour
{
    public BlueprintBookPages(nint pointer) : base(pointer) { }
    public BlueprintBookPages() : base(global::System.IntPtr.Zero) { }
    public global::Il2CppSystem.Collections.Generic.List<global::Sons.Crafting.BlueprintBookPageData> _pages;
}
