// Stand-in for com.rlabrecque.steamworks.net (Steamworks.ValidateAuthTicketResponse_t): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Steamworks
{
    public partial struct ValidateAuthTicketResponse_t
    {
        public global::Steamworks.CSteamID m_SteamID;
        public global::Steamworks.EAuthSessionResponse m_eAuthSessionResponse;
        public global::Steamworks.CSteamID m_OwnerSteamID;
    }
}
