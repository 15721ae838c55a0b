// Stand-in for Assembly-CSharp (FreeFormLargeBatchFinished): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FreeFormLargeBatchFinished : global::Il2CppSystem.Object
{
    public FreeFormLargeBatchFinished(nint pointer) : base(pointer) { }
    public FreeFormLargeBatchFinished() : base(global::System.IntPtr.Zero) { }
}
