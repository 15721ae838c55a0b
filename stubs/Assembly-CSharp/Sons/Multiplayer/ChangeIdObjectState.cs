// Stand-in for Assembly-CSharp (Sons.Multiplayer.ChangeIdObjectState): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Multiplayer
{
    public partial class ChangeIdObjectState : global::Il2CppSystem.Object
    {
        public ChangeIdObjectState(nint pointer) : base(pointer) { }
        public ChangeIdObjectState() : base(global::System.IntPtr.Zero) { }
        public int Id { get; set; }
        public int StateValue { get; set; }
    }
}
