// Stand-in for Assembly-CSharp (FreeFormLargeBatchFinished): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class FreeFormLargeBatchFinished : global::Bolt.Event
{
    public FreeFormLargeBatchFinished(nint pointer) : base(pointer) { }
    static FreeFormLargeBatchFinished() => global::NativeGameClass.Register<FreeFormLargeBatchFinished>();
    public FreeFormLargeBatchFinished() : base(global::NativeGameClass.New<FreeFormLargeBatchFinished>()) { }
}
