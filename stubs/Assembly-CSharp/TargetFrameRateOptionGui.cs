// Stand-in for Assembly-CSharp (TargetFrameRateOptionGui): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class TargetFrameRateOptionGui : global::UnityEngine.MonoBehaviour
{
    public TargetFrameRateOptionGui(nint pointer) : base(pointer) { }
    public TargetFrameRateOptionGui() : base(global::System.IntPtr.Zero) { }
}
