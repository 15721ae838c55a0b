// Stand-in for Assembly-CSharp (FreeFormSupportedByScrewLinkChange): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class FreeFormSupportedByScrewLinkChange : global::Bolt.Event
{
    public FreeFormSupportedByScrewLinkChange(nint pointer) : base(pointer) { }
    static FreeFormSupportedByScrewLinkChange() => global::NativeGameClass.Register<FreeFormSupportedByScrewLinkChange>();
    public FreeFormSupportedByScrewLinkChange() : base(global::NativeGameClass.New<FreeFormSupportedByScrewLinkChange>()) { }
}
