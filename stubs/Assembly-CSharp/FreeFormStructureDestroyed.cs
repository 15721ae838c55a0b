// Stand-in for Assembly-CSharp (FreeFormStructureDestroyed): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class FreeFormStructureDestroyed : global::Bolt.Event
{
    public FreeFormStructureDestroyed(nint pointer) : base(pointer) { }
    static FreeFormStructureDestroyed() => global::NativeGameClass.Register<FreeFormStructureDestroyed>();
    public FreeFormStructureDestroyed() : base(global::NativeGameClass.New<FreeFormStructureDestroyed>()) { }
}
