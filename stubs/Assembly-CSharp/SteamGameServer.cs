// Stand-in for Assembly-CSharp (SteamGameServer): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class SteamGameServer : global::Il2CppSystem.Object
{
    public SteamGameServer(nint pointer) : base(pointer) { }
    public SteamGameServer() : base(global::System.IntPtr.Zero) { }
    public static string SetServerName { get; set; }
}
