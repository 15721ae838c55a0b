// Stand-in for Assembly-CSharp (TheForest.Utils.GameSetup): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Utils
{
    public partial class GameSetup : global::Il2CppSystem.Object
    {
        public GameSetup(nint pointer) : base(pointer) { }
        public GameSetup() : base(global::System.IntPtr.Zero) { }
        public static bool IsSinglePlayer { get; set; }
    }
}
