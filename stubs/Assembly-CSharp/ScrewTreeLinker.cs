// Stand-in for Assembly-CSharp (ScrewTreeLinker): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ScrewTreeLinker : global::UnityEngine.MonoBehaviour
{
    public ScrewTreeLinker(nint pointer) : base(pointer) { }
    public ScrewTreeLinker() : base(global::System.IntPtr.Zero) { }
}
