// Stand-in for Assembly-CSharp (DismemberHitEvent): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class DismemberHitEvent : global::Bolt.Event
{
    public DismemberHitEvent(nint pointer) : base(pointer) { }
    static DismemberHitEvent() => global::NativeGameClass.Register<DismemberHitEvent>();
    public DismemberHitEvent() : base(global::NativeGameClass.New<DismemberHitEvent>()) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetTargetNetworkIdValue() { return TargetNetworkId; }
    public global::Bolt.NetworkId TargetNetworkId { get; set; }
    public float Damage { get; set; }
    public int PartId { get; set; }
    public global::ImpactType ImpactType { get; set; }
    public global::UnityEngine.Vector3 PartPosition { get; set; }
    public global::UnityEngine.Quaternion PartRotation { get; set; }
    public int Direction { get; set; }
    public int SubImpactType { get; set; }
    public global::UnityEngine.Vector3 ImpactPos { get; set; }
    public global::UnityEngine.Vector3 ImpactDir { get; set; }
}
