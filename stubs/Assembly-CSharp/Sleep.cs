// Stand-in for Assembly-CSharp (Sleep): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class Sleep : global::Bolt.Event
{
    public Sleep(nint pointer) : base(pointer) { }
    static Sleep() => global::NativeGameClass.Register<Sleep>();
    public Sleep() : base(global::NativeGameClass.New<Sleep>()) { }
    public bool Aborted { get; set; }
}
