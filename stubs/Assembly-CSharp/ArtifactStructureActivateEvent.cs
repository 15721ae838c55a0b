// Stand-in for Assembly-CSharp (ArtifactStructureActivateEvent): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class ArtifactStructureActivateEvent : global::Bolt.Event
{
    public ArtifactStructureActivateEvent(nint pointer) : base(pointer) { }
    static ArtifactStructureActivateEvent() => global::NativeGameClass.Register<ArtifactStructureActivateEvent>();
    public ArtifactStructureActivateEvent() : base(global::NativeGameClass.New<ArtifactStructureActivateEvent>()) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetTargetNetworkIdValue() { return TargetNetworkId; }
    public global::Bolt.NetworkId TargetNetworkId { get; set; }
    public object Target { get; set; }
    public bool? Activate { get; set; }
}
