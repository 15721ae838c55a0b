// Stand-in for Assembly-CSharp (FreeFormFreeLinkChange): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class FreeFormFreeLinkChange : global::Bolt.Event
{
    public FreeFormFreeLinkChange(nint pointer) : base(pointer) { }
    static FreeFormFreeLinkChange() => global::NativeGameClass.Register<FreeFormFreeLinkChange>();
    public FreeFormFreeLinkChange() : base(global::NativeGameClass.New<FreeFormFreeLinkChange>()) { }
}
