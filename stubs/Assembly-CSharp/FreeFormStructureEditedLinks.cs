// Stand-in for Assembly-CSharp (FreeFormStructureEditedLinks): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class FreeFormStructureEditedLinks : global::Bolt.Event
{
    public FreeFormStructureEditedLinks(nint pointer) : base(pointer) { }
    static FreeFormStructureEditedLinks() => global::NativeGameClass.Register<FreeFormStructureEditedLinks>();
    public FreeFormStructureEditedLinks() : base(global::NativeGameClass.New<FreeFormStructureEditedLinks>()) { }
}
