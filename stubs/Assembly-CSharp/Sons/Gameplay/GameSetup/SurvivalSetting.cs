// Stand-in for Assembly-CSharp (Sons.Gameplay.GameSetup.SurvivalSetting): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.GameSetup
{
    public partial class SurvivalSetting : global::Il2CppSystem.Object
    {
        public SurvivalSetting(nint pointer) : base(pointer) { }
        public SurvivalSetting() : base(global::System.IntPtr.Zero) { }
        public static object Hard { get; set; }
        public int _intValue;
        public static object Normal { get; set; }
        public static object Off { get; set; }
    }
}
