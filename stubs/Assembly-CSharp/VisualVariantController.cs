// Stand-in for Assembly-CSharp (VisualVariantController): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class VisualVariantController : global::UnityEngine.MonoBehaviour
{
    public VisualVariantController(nint pointer) : base(pointer) { }
    public VisualVariantController() : base(global::System.IntPtr.Zero) { }
    public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::VisualVariantController.Visual> _visuals;
}
