// Stand-in for Assembly-CSharp (FreeFormRequestAllData): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class FreeFormRequestAllData : global::Bolt.Event
{
    public FreeFormRequestAllData(nint pointer) : base(pointer) { }
    static FreeFormRequestAllData() => global::NativeGameClass.Register<FreeFormRequestAllData>();
    public FreeFormRequestAllData() : base(global::NativeGameClass.New<FreeFormRequestAllData>()) { }
}
