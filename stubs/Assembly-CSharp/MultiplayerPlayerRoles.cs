// Stand-in for Assembly-CSharp (MultiplayerPlayerRoles): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class MultiplayerPlayerRoles : global::UnityEngine.MonoBehaviour
{
    public MultiplayerPlayerRoles(nint pointer) : base(pointer) { }
    public MultiplayerPlayerRoles() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetRoleValue(ulong arg0, global::Sons.Multiplayer.PlayerRoles arg1) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ClearPlayer(ulong arg0) {  }
    public global::MultiplayerPlayerRoleData _playerRoleData;
}
