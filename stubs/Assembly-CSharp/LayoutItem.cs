// Stand-in for Assembly-CSharp (LayoutItem): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class LayoutItem : global::UnityEngine.MonoBehaviour
{
    public LayoutItem(nint pointer) : base(pointer) { }
    public LayoutItem() : base(global::System.IntPtr.Zero) { }
    public bool IsHighlighted { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnMouseExit() {  }
}
