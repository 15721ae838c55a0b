// Stand-in for Assembly-CSharp (HitPlayer): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class HitPlayer : global::Bolt.Event
{
    public HitPlayer(nint pointer) : base(pointer) { }
    static HitPlayer() => global::NativeGameClass.Register<HitPlayer>();
    public HitPlayer() : base(global::NativeGameClass.New<HitPlayer>()) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetTargetNetworkIdValue() { return TargetNetworkId; }
    public global::Bolt.NetworkId TargetNetworkId { get; set; }
    public int Damage { get; set; }
    public int ImpactType { get; set; }
    public float Weight { get; set; }
    public float BurnTime { get; set; }
    public global::UnityEngine.Vector3 AttackerPos { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::HitPlayer Create(global::BoltEntity arg0, global::EntityTargets arg1) {  return new HitPlayer(); }
}
