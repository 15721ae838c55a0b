// Stand-in for Assembly-CSharp (MultiplayerPlayerRoles: the instance and role lookup): only the members Dortelio calls; the roles singleton and the role its data holds, no game logic.
#nullable disable
public partial class MultiplayerPlayerRoles
{
    /// <summary>The game's roles component: the singleton the world made.</summary>
    public static MultiplayerPlayerRoles Instance => _instance;

    /// <summary>The player's stored role; the default role when none was stored.</summary>
    public global::Sons.Multiplayer.PlayerRoles GetRoleValue(ulong steamId) =>
        _playerRoleData != null && _playerRoleData.TryGetData(steamId, out var record) ? record._playerRole : default;
}
