// Stand-in for Assembly-CSharp (RebindingInputOptionGui): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class RebindingInputOptionGui : global::UnityEngine.MonoBehaviour
{
    public RebindingInputOptionGui(nint pointer) : base(pointer) { }
    public RebindingInputOptionGui() : base(global::System.IntPtr.Zero) { }
}
