// Stand-in for Assembly-CSharp (MultiplayerPlayerRoles): only the members Dortelio calls; the roles singleton (the first one made); a role set or cleared changes the record in the role data; no game logic.
#nullable disable
public partial class MultiplayerPlayerRoles : global::Endnight.Types.SingletonBehaviour<global::MultiplayerPlayerRoles>
{
    public MultiplayerPlayerRoles(nint pointer) : base(pointer) { }
    public MultiplayerPlayerRoles() : base() { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetRoleValue(ulong arg0, global::Sons.Multiplayer.PlayerRoles arg1) { if (!_playerRoleData.TryGetData(arg0, out var record)) _playerRoleData._players.Add(record = new() { _playerSteamId = arg0 }); record._playerRole = arg1; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ClearPlayer(ulong arg0) { if (_playerRoleData.TryGetData(arg0, out var record)) _playerRoleData._players.Remove(record); }
    public global::MultiplayerPlayerRoleData _playerRoleData;
}
