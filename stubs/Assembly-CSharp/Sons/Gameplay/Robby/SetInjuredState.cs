// Stand-in for Assembly-CSharp (Sons.Gameplay.Robby.SetInjuredState): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.Robby
{
    public partial class SetInjuredState : global::Il2CppSystem.Object
    {
        public SetInjuredState(nint pointer) : base(pointer) { }
        public SetInjuredState() : base(global::System.IntPtr.Zero) { }
    }
}
