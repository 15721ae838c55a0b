// Stand-in for Assembly-CSharp (FreeFormRequestAllData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FreeFormRequestAllData : global::Bolt.Event
{
    public FreeFormRequestAllData(nint pointer) : base(pointer) { }
    public FreeFormRequestAllData() : base(global::System.IntPtr.Zero) { }
}
