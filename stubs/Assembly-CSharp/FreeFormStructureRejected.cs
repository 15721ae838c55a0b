// Stand-in for Assembly-CSharp (FreeFormStructureRejected): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FreeFormStructureRejected : global::Il2CppSystem.Object
{
    public FreeFormStructureRejected(nint pointer) : base(pointer) { }
    public FreeFormStructureRejected() : base(global::System.IntPtr.Zero) { }
    public int PlaceActionNum { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Send() {  }
}
