// Stand-in for Assembly-CSharp (FreeFormStructureCreationValidated): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class FreeFormStructureCreationValidated : global::Bolt.Event
{
    public FreeFormStructureCreationValidated(nint pointer) : base(pointer) { }
    static FreeFormStructureCreationValidated() => global::NativeGameClass.Register<FreeFormStructureCreationValidated>();
    public FreeFormStructureCreationValidated() : base(global::NativeGameClass.New<FreeFormStructureCreationValidated>()) { }
}
