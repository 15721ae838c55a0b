// Stand-in for Assembly-CSharp (DisableSlideSFX): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class DisableSlideSFX : global::UnityEngine.MonoBehaviour
{
    public DisableSlideSFX(nint pointer) : base(pointer) { }
    public DisableSlideSFX() : base(global::System.IntPtr.Zero) { }
}
