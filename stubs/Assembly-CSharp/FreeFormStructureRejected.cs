// Stand-in for Assembly-CSharp (FreeFormStructureRejected): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FreeFormStructureRejected : global::Bolt.Event
{
    public FreeFormStructureRejected(nint pointer) : base(pointer) { }
    public FreeFormStructureRejected() : base(global::System.IntPtr.Zero) { }
    public int PlaceActionNum { get; set; }
}
