// Stand-in for Assembly-CSharp (FreeFormSupportingScrewLinkChange): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class FreeFormSupportingScrewLinkChange : global::Bolt.Event
{
    public FreeFormSupportingScrewLinkChange(nint pointer) : base(pointer) { }
    static FreeFormSupportingScrewLinkChange() => global::NativeGameClass.Register<FreeFormSupportingScrewLinkChange>();
    public FreeFormSupportingScrewLinkChange() : base(global::NativeGameClass.New<FreeFormSupportingScrewLinkChange>()) { }
}
