// Stand-in for Assembly-CSharp (Sleep): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class Sleep : global::Il2CppSystem.Object
{
    public Sleep(nint pointer) : base(pointer) { }
    public Sleep() : base(global::System.IntPtr.Zero) { }
    public int Targets { get; set; }
    public bool Aborted { get; set; }
    public object TargetEntity { get; set; }
    public object TargetConnection { get; set; }
    public object RaisedBy { get; set; }
}
