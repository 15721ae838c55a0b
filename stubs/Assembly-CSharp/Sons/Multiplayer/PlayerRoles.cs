// Stand-in for Assembly-CSharp (Sons.Multiplayer.PlayerRoles): the role a player holds on a server; only the values Dortelio names.
#nullable disable
namespace Sons.Multiplayer
{
    public enum PlayerRoles
    {
        Muted,
    }
}
