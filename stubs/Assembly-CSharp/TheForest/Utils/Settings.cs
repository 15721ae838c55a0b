// Stand-in for Assembly-CSharp (TheForest.Utils.Settings): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Utils
{
    public partial class Settings : global::Il2CppSystem.Object
    {
        public Settings(nint pointer) : base(pointer) { }
        public Settings() : base(global::System.IntPtr.Zero) { }
        public partial class GameSettings : global::Il2CppSystem.Object
        {
            public GameSettings(nint pointer) : base(pointer) { }
            public GameSettings() : base(global::System.IntPtr.Zero) { }
            public static bool InitDone { get; set; }
            public static global::TheForest.Utils.Settings.SurvivalSettings Survival { get; set; }
        }
    }
}
