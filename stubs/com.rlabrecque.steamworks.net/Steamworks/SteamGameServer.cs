// Stand-in for com.rlabrecque.steamworks.net (Steamworks.SteamGameServer): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Steamworks
{
    public static partial class SteamGameServer
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void SetServerName(string pszServerName) {  }
    }
}
