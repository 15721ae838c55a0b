// Stand-in for Assembly-CSharp (AdminCommand): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class AdminCommand : global::Bolt.Event
{
    public AdminCommand(nint pointer) : base(pointer) { }
    static AdminCommand() => global::NativeGameClass.Register<AdminCommand>();
    public AdminCommand() : base(global::NativeGameClass.New<AdminCommand>()) { }
    public string Command { get; set; }
    public string Data { get; set; }
}
