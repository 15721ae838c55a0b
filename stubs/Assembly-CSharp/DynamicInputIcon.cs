// Stand-in for Assembly-CSharp (DynamicInputIcon): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class DynamicInputIcon : global::UnityEngine.MonoBehaviour
{
    public DynamicInputIcon(nint pointer) : base(pointer) { }
    public DynamicInputIcon() : base(global::System.IntPtr.Zero) { }
    public global::UnityEngine.GameObject _defaultInstance;
    public global::UnityEngine.GameObject _activeInstance;
}
