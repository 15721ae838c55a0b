// Stand-in for Assembly-CSharp (BoltEntityDynamicSmooth): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class BoltEntityDynamicSmooth : global::UnityEngine.MonoBehaviour
{
    public BoltEntityDynamicSmooth(nint pointer) : base(pointer) { }
    public BoltEntityDynamicSmooth() : base(global::System.IntPtr.Zero) { }
}
