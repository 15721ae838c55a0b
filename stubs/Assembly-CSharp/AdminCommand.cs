// Stand-in for Assembly-CSharp (AdminCommand): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class AdminCommand : global::Bolt.Event
{
    public AdminCommand(nint pointer) : base(pointer) { }
    public AdminCommand() : base(global::System.IntPtr.Zero) { }
    public string Command { get; set; }
    public string Data { get; set; }
}
