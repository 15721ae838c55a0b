// Stand-in for Assembly-CSharp (FreeFormStructureInsertedElement): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class FreeFormStructureInsertedElement : global::Bolt.Event
{
    public FreeFormStructureInsertedElement(nint pointer) : base(pointer) { }
    static FreeFormStructureInsertedElement() => global::NativeGameClass.Register<FreeFormStructureInsertedElement>();
    public FreeFormStructureInsertedElement() : base(global::NativeGameClass.New<FreeFormStructureInsertedElement>()) { }
}
