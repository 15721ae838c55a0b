// Stand-in for Assembly-CSharp (TreeCutManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class TreeCutManager : global::UnityEngine.MonoBehaviour
{
    public TreeCutManager(nint pointer) : base(pointer) { }
    public TreeCutManager() : base(global::System.IntPtr.Zero) { }
    public global::UnityEngine.Object _trunkFractured;
    public global::UnityEngine.Transform transform;
}
