// Stand-in for Assembly-CSharp (Sons.Multiplayer.ChangeIdObjectState): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
namespace Sons.Multiplayer
{
    public partial class ChangeIdObjectState : global::Bolt.Event
    {
        public ChangeIdObjectState(nint pointer) : base(pointer) { }
        static ChangeIdObjectState() => global::NativeGameClass.Register<ChangeIdObjectState>();
        public ChangeIdObjectState() : base(global::NativeGameClass.New<ChangeIdObjectState>()) { }
        public int Id { get; set; }
        public int StateValue { get; set; }
    }
}
