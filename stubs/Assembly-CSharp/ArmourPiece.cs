// Stand-in for Assembly-CSharp (ArmourPiece): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ArmourPiece : global::UnityEngine.MonoBehaviour
{
    public ArmourPiece(nint pointer) : base(pointer) { }
    public ArmourPiece() : base(global::System.IntPtr.Zero) { }
    public int _itemId;
}
