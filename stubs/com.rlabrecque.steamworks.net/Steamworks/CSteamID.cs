// Stand-in for com.rlabrecque.steamworks.net (Steamworks.CSteamID): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Steamworks
{
    public partial class CSteamID : global::Il2CppSystem.Object
    {
        public CSteamID(nint pointer) : base(pointer) { }
        public CSteamID() : base(global::System.IntPtr.Zero) { }
        public ulong m_SteamID;
    }
}
