// Stand-in for Assembly-CSharp (VailHitEvent): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class VailHitEvent : global::Bolt.Event
{
    public VailHitEvent(nint pointer) : base(pointer) { }
    static VailHitEvent() => global::NativeGameClass.Register<VailHitEvent>();
    public VailHitEvent() : base(global::NativeGameClass.New<VailHitEvent>()) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetTargetNetworkIdValue() { return TargetNetworkId; }
    public global::Bolt.NetworkId TargetNetworkId { get; set; }
    public float Damage { get; set; }
    public int DamageNodeId { get; set; }
    public float Weight { get; set; }
    public global::ImpactType ImpactType { get; set; }
    public bool HitBehind { get; set; }
    public bool ComboEnder { get; set; }
    public bool Knockdown { get; set; }
    public bool PowerAttack { get; set; }
    public int StatusType { get; set; }
    public float StatusDuration { get; set; }
    public bool Blocked { get; set; }
    public bool BlockedByArmor { get; set; }
    public int Direction { get; set; }
    public int SubImpactType { get; set; }
    public global::UnityEngine.Vector3 Velocity { get; set; }
    public global::UnityEngine.Vector3 SenderDir { get; set; }
}
