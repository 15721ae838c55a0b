// Stand-in for Assembly-CSharp (AttachItemToZiplineEvent): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class AttachItemToZiplineEvent : global::Bolt.Event
{
    public AttachItemToZiplineEvent(nint pointer) : base(pointer) { }
    static AttachItemToZiplineEvent() => global::NativeGameClass.Register<AttachItemToZiplineEvent>();
    public AttachItemToZiplineEvent() : base(global::NativeGameClass.New<AttachItemToZiplineEvent>()) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetTargetZiplineNetworkIdValue() { return TargetZiplineNetworkId; }
    public global::Bolt.NetworkId TargetZiplineNetworkId { get; set; }
    public int? ItemId { get; set; }
    public global::UnityEngine.Vector3 Position { get; set; }
    public global::UnityEngine.Vector3 Direction { get; set; }
}
