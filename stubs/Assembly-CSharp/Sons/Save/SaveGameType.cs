// Stand-in for Assembly-CSharp (Sons.Save.SaveGameType): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Save
{
    public partial class SaveGameType : global::Il2CppSystem.Object
    {
        public SaveGameType(nint pointer) : base(pointer) { }
        public SaveGameType() : base(global::System.IntPtr.Zero) { }
        public static object MultiplayerClient { get; set; }
        public static object SinglePlayer { get; set; }
        public static object Multiplayer { get; set; }
    }
}
