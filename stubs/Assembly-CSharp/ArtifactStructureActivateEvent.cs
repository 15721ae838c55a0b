// Stand-in for Assembly-CSharp (ArtifactStructureActivateEvent): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ArtifactStructureActivateEvent : global::Bolt.Event
{
    public ArtifactStructureActivateEvent(nint pointer) : base(pointer) { }
    public ArtifactStructureActivateEvent() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetTargetNetworkIdValue() { return TargetNetworkId; }
    public global::Bolt.NetworkId TargetNetworkId { get; set; }
    public object Target { get; set; }
    public bool? Activate { get; set; }
}
