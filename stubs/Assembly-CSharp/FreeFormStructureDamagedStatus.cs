// Stand-in for Assembly-CSharp (FreeFormStructureDamagedStatus): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FreeFormStructureDamagedStatus : global::Il2CppSystem.Object
{
    public FreeFormStructureDamagedStatus(nint pointer) : base(pointer) { }
    public FreeFormStructureDamagedStatus() : base(global::System.IntPtr.Zero) { }
}
