// Stand-in for Assembly-CSharp (IHeldOnlyItemController): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class IHeldOnlyItemController : global::Il2CppSystem.Object
{
    public IHeldOnlyItemController(nint pointer) : base(pointer) { }
    public IHeldOnlyItemController() : base(global::System.IntPtr.Zero) { }
}
