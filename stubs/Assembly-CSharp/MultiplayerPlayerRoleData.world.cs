// Stand-in for Assembly-CSharp (MultiplayerPlayerRoleData): the stored role record of one player; plain fields.
#nullable disable
public partial class MultiplayerPlayerRoleData
{
    public partial class PlayerData : global::Il2CppSystem.Object
    {
        public PlayerData(nint pointer) : base(pointer) { }
        public PlayerData() : base() { }
        public ulong _playerSteamId;
        public global::Sons.Multiplayer.PlayerRoles _playerRole;
    }
}
