// Stand-in for Assembly-CSharp (Sons.Multiplayer.GameServerManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Multiplayer
{
    public partial class GameServerManager : global::Il2CppSystem.Object
    {
        public GameServerManager(nint pointer) : base(pointer) { }
        public GameServerManager() : base(global::System.IntPtr.Zero) { }
        public static bool IsDedicatedServer { get; set; }
        public static int MaxPlayers { get; set; }
        public static bool HasDedicatedState { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool GetRegisteredClient(global::BoltConnection arg0, ref global::Steamworks.CSteamID arg1) { if (arg0 is null || !RegisteredClients.TryGetValue(arg0.Pointer, out var client)) return false; arg1 = client.SteamId; return true; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool GetRegisteredClientBoltConnectionId(global::Steamworks.CSteamID arg0, out global::BoltConnection arg1) { arg1 = global::System.Linq.Enumerable.FirstOrDefault(RegisteredClients.Values, client => client.SteamId.m_SteamID == arg0.m_SteamID).Connection; return arg1 != null; }
    }
}
