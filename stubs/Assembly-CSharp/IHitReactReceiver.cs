// Stand-in for Assembly-CSharp (IHitReactReceiver): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class IHitReactReceiver : global::Il2CppSystem.Object
{
    public IHitReactReceiver(nint pointer) : base(pointer) { }
    public IHitReactReceiver() : base(global::System.IntPtr.Zero) { }
}
