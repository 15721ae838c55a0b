// Stand-in for Assembly-CSharp (PlayerHealed): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PlayerHealed : global::Il2CppSystem.Object
{
    public PlayerHealed(nint pointer) : base(pointer) { }
    public PlayerHealed() : base(global::System.IntPtr.Zero) { }
    public int Targets { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetHealTargetNetworkIdValue() {  return default!; }
    public int HealingItemId { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Send() {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void FreeStorage() {  }
    public object TargetEntity { get; set; }
    public object TargetConnection { get; set; }
    public global::BoltEntity HealTarget { get; set; }
    public object RaisedBy { get; set; }
}
