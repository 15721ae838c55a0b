// Stand-in for Assembly-CSharp (LocalPlayerAreaMaskTrigger): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class LocalPlayerAreaMaskTrigger : global::UnityEngine.MonoBehaviour
{
    public LocalPlayerAreaMaskTrigger(nint pointer) : base(pointer) { }
    public LocalPlayerAreaMaskTrigger() : base(global::System.IntPtr.Zero) { }
    public global::Sons.Areas.AreaMask _areaMask;
    public int _appliedCount;
    public object _previousMask;
}
