// Stand-in for Assembly-CSharp (ReceiveItemsInteractionTrigger): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ReceiveItemsInteractionTrigger : global::UnityEngine.MonoBehaviour
{
    public ReceiveItemsInteractionTrigger(nint pointer) : base(pointer) { }
    public ReceiveItemsInteractionTrigger() : base(global::System.IntPtr.Zero) { }
    public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _ownerEntiy;
    public bool _isInteractionActive;
}
