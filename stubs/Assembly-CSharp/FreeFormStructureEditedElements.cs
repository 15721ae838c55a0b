// Stand-in for Assembly-CSharp (FreeFormStructureEditedElements): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class FreeFormStructureEditedElements : global::Bolt.Event
{
    public FreeFormStructureEditedElements(nint pointer) : base(pointer) { }
    static FreeFormStructureEditedElements() => global::NativeGameClass.Register<FreeFormStructureEditedElements>();
    public FreeFormStructureEditedElements() : base(global::NativeGameClass.New<FreeFormStructureEditedElements>()) { }
}
