// Stand-in for Assembly-CSharp (StructureGhostSwapper): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class StructureGhostSwapper : global::UnityEngine.MonoBehaviour
{
    public StructureGhostSwapper(nint pointer) : base(pointer) { }
    public StructureGhostSwapper() : base(global::System.IntPtr.Zero) { }
}
