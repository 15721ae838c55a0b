// Stand-in for Assembly-CSharp (FreeFormStructureCascadeRepositionSupported): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class FreeFormStructureCascadeRepositionSupported : global::Bolt.Event
{
    public FreeFormStructureCascadeRepositionSupported(nint pointer) : base(pointer) { }
    static FreeFormStructureCascadeRepositionSupported() => global::NativeGameClass.Register<FreeFormStructureCascadeRepositionSupported>();
    public FreeFormStructureCascadeRepositionSupported() : base(global::NativeGameClass.New<FreeFormStructureCascadeRepositionSupported>()) { }
}
