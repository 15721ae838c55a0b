// Stand-in for Assembly-CSharp (IImpactReceiver): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class IImpactReceiver : global::Il2CppSystem.Object
{
    public IImpactReceiver(nint pointer) : base(pointer) { }
    public IImpactReceiver() : base(global::System.IntPtr.Zero) { }
}
