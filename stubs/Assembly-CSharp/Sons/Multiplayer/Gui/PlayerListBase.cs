// Stand-in for Assembly-CSharp (Sons.Multiplayer.Gui.PlayerListBase): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Multiplayer.Gui
{
    public partial class PlayerListBase : global::Il2CppSystem.Object
    {
        public PlayerListBase(nint pointer) : base(pointer) { }
        public PlayerListBase() : base(global::System.IntPtr.Zero) { }
        public static global::Il2CppSystem.Collections.Generic.Dictionary<global::BoltConnection, global::Sons.Multiplayer.Gui.PlayerListBase.KnownPlayerData> _knownPlayers;
        public partial class KnownPlayerData : global::Il2CppSystem.Object
        {
            public KnownPlayerData(nint pointer) : base(pointer) { }
            public KnownPlayerData() : base(global::System.IntPtr.Zero) { }
            public global::BoltConnection _Connection_k__BackingField;
            public ulong _SteamId_k__BackingField;
            public global::Steamworks.CSteamID _CSteamId_k__BackingField;
            public global::BoltEntity _BoltEntity_k__BackingField;
        }
    }
}
