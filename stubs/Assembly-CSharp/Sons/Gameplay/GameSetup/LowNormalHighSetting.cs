// Stand-in for Assembly-CSharp (Sons.Gameplay.GameSetup.LowNormalHighSetting): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.GameSetup
{
    public partial class LowNormalHighSetting : global::Il2CppSystem.Object
    {
        public LowNormalHighSetting(nint pointer) : base(pointer) { }
        public LowNormalHighSetting() : base(global::System.IntPtr.Zero) { }
        public int? _intValue;
    }
}
