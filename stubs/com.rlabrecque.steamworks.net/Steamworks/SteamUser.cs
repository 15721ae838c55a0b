// Stand-in for com.rlabrecque.steamworks.net (Steamworks.SteamUser): only the members Dortelio calls; the signed-in user the host sets.
#nullable disable
namespace Steamworks
{
    public static partial class SteamUser
    {
        /// <summary>The signed-in user; zero (the default) means none.</summary>
        public static global::Steamworks.CSteamID SignedInUser;

        public static global::Steamworks.CSteamID GetSteamID() => SignedInUser;
    }
}
