// Stand-in for Assembly-CSharp (BlueprintBookPages): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class BlueprintBookPages : global::Il2CppSystem.Object
{
    public BlueprintBookPages(nint pointer) : base(pointer) { }
    public BlueprintBookPages() : base(global::System.IntPtr.Zero) { }
    public global::Bolt.PrefabDatabase _pages;
}
