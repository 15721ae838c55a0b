// Stand-in for Assembly-CSharp (IImpactData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class IImpactData : global::Il2CppSystem.Object
{
    public IImpactData(nint pointer) : base(pointer) { }
    public IImpactData() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public int GetUniqueId() {  return default!; }
    public float AccumulatedDamage { get; set; }
    public global::IImpactSender Sender { get; set; }
}
