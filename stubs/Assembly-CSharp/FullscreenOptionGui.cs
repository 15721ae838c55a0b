// Stand-in for Assembly-CSharp (FullscreenOptionGui): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FullscreenOptionGui : global::UnityEngine.MonoBehaviour
{
    public FullscreenOptionGui(nint pointer) : base(pointer) { }
    public FullscreenOptionGui() : base(global::System.IntPtr.Zero) { }
}
