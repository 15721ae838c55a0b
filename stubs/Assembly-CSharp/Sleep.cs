// Stand-in for Assembly-CSharp (Sleep): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class Sleep : global::Bolt.Event
{
    public Sleep(nint pointer) : base(pointer) { }
    public Sleep() : base(global::System.IntPtr.Zero) { }
    public bool Aborted { get; set; }
}
