// Stand-in for com.rlabrecque.steamworks.net (Steamworks.CSteamID): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Steamworks
{
    public partial struct CSteamID
    {
        public ulong m_SteamID;
    }
}
