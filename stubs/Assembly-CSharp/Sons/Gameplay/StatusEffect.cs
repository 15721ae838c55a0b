// Stand-in for Assembly-CSharp (Sons.Gameplay.StatusEffect): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class StatusEffect : global::Il2CppSystem.Object
    {
        public StatusEffect(nint pointer) : base(pointer) { }
        public StatusEffect() : base(global::System.IntPtr.Zero) { }
    }
}
