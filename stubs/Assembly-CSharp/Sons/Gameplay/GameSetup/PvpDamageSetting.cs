// Stand-in for Assembly-CSharp (Sons.Gameplay.GameSetup.PvpDamageSetting): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.GameSetup
{
    public partial class PvpDamageSetting : global::Il2CppSystem.Object
    {
        public PvpDamageSetting(nint pointer) : base(pointer) { }
        public PvpDamageSetting() : base(global::System.IntPtr.Zero) { }
        public int _intValue;
    }
}
