// Stand-in for Assembly-CSharp (TreeManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class TreeManager : global::Il2CppSystem.Object
{
    public TreeManager(nint pointer) : base(pointer) { }
    public TreeManager() : base(global::System.IntPtr.Zero) { }
    public static object GetClosestTreeInSphere { get; set; }
    public static object GetTreesInSphere { get; set; }
    public static object GetStumpsInSphere { get; set; }
    public static object GetTreeCountInSphere { get; set; }
}
