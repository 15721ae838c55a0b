// Stand-in for Assembly-CSharp (CoopDynamicPickUp): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class CoopDynamicPickUp : global::UnityEngine.MonoBehaviour
{
    public CoopDynamicPickUp(nint pointer) : base(pointer) { }
    public CoopDynamicPickUp() : base(global::System.IntPtr.Zero) { }
    public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase entity;
    public int _bundleCount;
}
