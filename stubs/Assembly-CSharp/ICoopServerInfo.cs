// Stand-in for Assembly-CSharp (ICoopServerInfo): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ICoopServerInfo : global::Il2CppSystem.Object
{
    public ICoopServerInfo(nint pointer) : base(pointer) { }
    public ICoopServerInfo() : base(global::System.IntPtr.Zero) { }
    public global::Bolt.NetworkArray_Integer Clients { get; set; }
    public global::Bolt.NetworkArray_Integer ClientsColor { get; set; }
    public global::Bolt.NetworkArray_ProtocolToken SteamIds { get; set; }
    public global::Bolt.NetworkArray_Integer PlayerRoles { get; set; }
    public int MaxPlayers { get; set; }
    public int PlayerCount { get; set; }
    public int? PvpDamageSetting { get; set; }
    public bool? PlayersImmortalSetting { get; set; }
    public bool? RealisticPlayerDamage { get; set; }
}
