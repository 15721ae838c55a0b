// Stand-in for Assembly-CSharp (FreeFormPlaceElement): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class FreeFormPlaceElement : global::Bolt.Event
{
    public FreeFormPlaceElement(nint pointer) : base(pointer) { }
    static FreeFormPlaceElement() => global::NativeGameClass.Register<FreeFormPlaceElement>();
    public FreeFormPlaceElement() : base(global::NativeGameClass.New<FreeFormPlaceElement>()) { }
    public int DBVersion { get; set; }
    public int ModuleID { get; set; }
    public int ItemID { get; set; }
    public int TargetElementTransformIndex { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetPickupEntityNetworkIdValue() { return PickupEntityNetworkId; }
    public global::Bolt.NetworkId PickupEntityNetworkId { get; set; }
    public int PlacementMode { get; set; }
    public global::UnityEngine.Vector3 PlacePosition { get; set; }
    public global::UnityEngine.Vector3 PlaceAxis { get; set; }
    public global::UnityEngine.Vector3 HitNormal { get; set; }
    public global::UnityEngine.Vector3 LookAtPos { get; set; }
    public int TargetTypeID { get; set; }
    public int TargetInstanceID { get; set; }
    public int TargetDir { get; set; }
    public int EditingTypeID { get; set; }
    public int EditingInstanceID { get; set; }
    public int EditingDir { get; set; }
    public int Support1TypeID { get; set; }
    public int Support1InstanceID { get; set; }
    public int Support1Dir { get; set; }
    public int Support2TypeID { get; set; }
    public int Support2InstanceID { get; set; }
    public int Support2Dir { get; set; }
    public int Support3TypeID { get; set; }
    public int Support3InstanceID { get; set; }
    public int Support3Dir { get; set; }
    public int Support4TypeID { get; set; }
    public int Support4InstanceID { get; set; }
    public int Support4Dir { get; set; }
    public bool IsInvalid { get; set; }
    public int PlaceActionNum { get; set; }
    public bool IsPlacing { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetSendingPlayerEntityNetworkIdValue() { return SendingPlayerEntityNetworkId; }
    public global::Bolt.NetworkId SendingPlayerEntityNetworkId { get; set; }
    public int AnticipatedStructuresFlags { get; set; }
    public int HeldOnlyItemCount { get; set; }
    public object PickupEntity { get; set; }
    public object SendingPlayerEntity { get; set; }
    public global::System.Guid TreeID { get; set; }
}
