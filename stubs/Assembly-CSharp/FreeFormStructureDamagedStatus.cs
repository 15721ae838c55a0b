// Stand-in for Assembly-CSharp (FreeFormStructureDamagedStatus): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class FreeFormStructureDamagedStatus : global::Bolt.Event
{
    public FreeFormStructureDamagedStatus(nint pointer) : base(pointer) { }
    static FreeFormStructureDamagedStatus() => global::NativeGameClass.Register<FreeFormStructureDamagedStatus>();
    public FreeFormStructureDamagedStatus() : base(global::NativeGameClass.New<FreeFormStructureDamagedStatus>()) { }
}
