// Stand-in for Assembly-CSharp (ItemLocatorTag): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ItemLocatorTag : global::UnityEngine.MonoBehaviour
{
    public ItemLocatorTag(nint pointer) : base(pointer) { }
    public ItemLocatorTag() : base(global::System.IntPtr.Zero) { }
}
