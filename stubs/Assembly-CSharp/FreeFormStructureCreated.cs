// Stand-in for Assembly-CSharp (FreeFormStructureCreated): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class FreeFormStructureCreated : global::Bolt.Event
{
    public FreeFormStructureCreated(nint pointer) : base(pointer) { }
    static FreeFormStructureCreated() => global::NativeGameClass.Register<FreeFormStructureCreated>();
    public FreeFormStructureCreated() : base(global::NativeGameClass.New<FreeFormStructureCreated>()) { }
}
