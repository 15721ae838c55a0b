// Stand-in for Assembly-CSharp (IVailAnimationFacade): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class IVailAnimationFacade : global::Il2CppSystem.Object
{
    public IVailAnimationFacade(nint pointer) : base(pointer) { }
    public IVailAnimationFacade() : base(global::System.IntPtr.Zero) { }
}
