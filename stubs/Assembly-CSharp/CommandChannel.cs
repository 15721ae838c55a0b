// Stand-in for Assembly-CSharp (CommandChannel): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class CommandChannel : global::Il2CppSystem.Object
{
    public CommandChannel(nint pointer) : base(pointer) { }
    public CommandChannel() : base(global::System.IntPtr.Zero) { }
    public global::Il2CppSystem.Object _cn;
}
