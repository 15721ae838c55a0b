// Stand-in for Assembly-CSharp (TreeSwapper): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class TreeSwapper : global::UnityEngine.MonoBehaviour
{
    public TreeSwapper(nint pointer) : base(pointer) { }
    public TreeSwapper() : base(global::System.IntPtr.Zero) { }
    public global::UnityEngine.GameObject _treeToCutDownPrefab;
}
