// Stand-in for Assembly-CSharp (Sons.Gameplay.Robby.InjuredState): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.Robby
{
    public partial class InjuredState : global::Il2CppSystem.Object
    {
        public InjuredState(nint pointer) : base(pointer) { }
        public InjuredState() : base(global::System.IntPtr.Zero) { }
        public static object None { get; set; }
    }
}
