// Stand-in for Assembly-CSharp (FreeFormStructureRejected): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class FreeFormStructureRejected : global::Bolt.Event
{
    public FreeFormStructureRejected(nint pointer) : base(pointer) { }
    static FreeFormStructureRejected() => global::NativeGameClass.Register<FreeFormStructureRejected>();
    public FreeFormStructureRejected() : base(global::NativeGameClass.New<FreeFormStructureRejected>()) { }
    public int PlaceActionNum { get; set; }
}
