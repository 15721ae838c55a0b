// Stand-in for com.rlabrecque.steamworks.net (Steamworks.EAuthSessionResponse): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Steamworks
{
    public enum EAuthSessionResponse
    {
        k_EAuthSessionResponseOK,
    }
}
