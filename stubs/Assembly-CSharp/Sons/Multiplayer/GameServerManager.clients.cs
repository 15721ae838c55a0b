// Stand-in for Assembly-CSharp (Sons.Multiplayer.GameServerManager): the Steam id each joined client registered with, kept by its connection.
#nullable disable
namespace Sons.Multiplayer
{
    public partial class GameServerManager
    {
        private static readonly global::System.Collections.Generic.Dictionary<nint, (global::BoltConnection Connection, global::Steamworks.CSteamID SteamId)> RegisteredClients = new();

        /// <summary>A client that joined the server registers its Steam id with its connection.</summary>
        public static void RegisterClient(global::BoltConnection connection, global::Steamworks.CSteamID steamId) => RegisteredClients[connection.Pointer] = (connection, steamId);
    }
}
