// Stand-in for Assembly-CSharp (FreeFormLargeBatchBegin): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FreeFormLargeBatchBegin : global::Il2CppSystem.Object
{
    public FreeFormLargeBatchBegin(nint pointer) : base(pointer) { }
    public FreeFormLargeBatchBegin() : base(global::System.IntPtr.Zero) { }
}
