// Stand-in for Assembly-CSharp (MultiplayerPlayerRoleData): only the members Dortelio calls; the stored role records, found by Steam id; no game logic.
#nullable disable
public partial class MultiplayerPlayerRoleData : global::Il2CppSystem.Object
{
    public MultiplayerPlayerRoleData(nint pointer) : base(pointer) { }
    public MultiplayerPlayerRoleData() : base() { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool TryGetData(ulong arg0, out global::MultiplayerPlayerRoleData.PlayerData arg1) { arg1 = null; foreach (var record in _players) if (record._playerSteamId == arg0) { arg1 = record; return true; } return false; }
    public global::Il2CppSystem.Collections.Generic.List<global::MultiplayerPlayerRoleData.PlayerData> _players = new();
}
