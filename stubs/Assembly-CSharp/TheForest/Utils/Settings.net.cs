// Stand-in for Assembly-CSharp (TheForest.Utils.Settings.SurvivalSettings): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Utils
{
    public partial class Settings
    {
        public partial class SurvivalSettings : global::Il2CppSystem.Object
        {
            public SurvivalSettings(nint pointer) : base(pointer) { }
            public SurvivalSettings() : base(global::System.IntPtr.Zero) { }
            public float HealthRegenPerSecond { get; set; }
        }
    }
}
