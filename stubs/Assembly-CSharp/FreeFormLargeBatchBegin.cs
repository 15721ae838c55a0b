// Stand-in for Assembly-CSharp (FreeFormLargeBatchBegin): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class FreeFormLargeBatchBegin : global::Bolt.Event
{
    public FreeFormLargeBatchBegin(nint pointer) : base(pointer) { }
    static FreeFormLargeBatchBegin() => global::NativeGameClass.Register<FreeFormLargeBatchBegin>();
    public FreeFormLargeBatchBegin() : base(global::NativeGameClass.New<FreeFormLargeBatchBegin>()) { }
}
