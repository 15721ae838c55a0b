// Stand-in for Assembly-CSharp (MultiplayerPlayerRoles: the instance and role lookup): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class MultiplayerPlayerRoles
{
    /// <summary>The game's roles component; the host sets it.</summary>
    public static MultiplayerPlayerRoles Instance;

    /// <summary>The roles by steam id, as the host sets them.</summary>
    public readonly global::System.Collections.Generic.Dictionary<ulong, global::Sons.Multiplayer.PlayerRoles> Roles = new();

    /// <summary>The player's role; the default role when none was set.</summary>
    public global::Sons.Multiplayer.PlayerRoles GetRoleValue(ulong steamId) => Roles.TryGetValue(steamId, out var role) ? role : default;
}
