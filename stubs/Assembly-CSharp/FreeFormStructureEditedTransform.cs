// Stand-in for Assembly-CSharp (FreeFormStructureEditedTransform): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class FreeFormStructureEditedTransform : global::Bolt.Event
{
    public FreeFormStructureEditedTransform(nint pointer) : base(pointer) { }
    static FreeFormStructureEditedTransform() => global::NativeGameClass.Register<FreeFormStructureEditedTransform>();
    public FreeFormStructureEditedTransform() : base(global::NativeGameClass.New<FreeFormStructureEditedTransform>()) { }
}
