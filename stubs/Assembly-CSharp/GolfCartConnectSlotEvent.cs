// Stand-in for Assembly-CSharp (GolfCartConnectSlotEvent): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class GolfCartConnectSlotEvent : global::Bolt.Event
{
    public GolfCartConnectSlotEvent(nint pointer) : base(pointer) { }
    static GolfCartConnectSlotEvent() => global::NativeGameClass.Register<GolfCartConnectSlotEvent>();
    public GolfCartConnectSlotEvent() : base(global::NativeGameClass.New<GolfCartConnectSlotEvent>()) { }
    public bool Disconnect { get; set; }
    public int SlotIndex { get; set; }
    public global::BoltEntity OccupiedEntity { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Bolt.NetworkId GetOccupiedEntityNetworkIdValue() { return OccupiedEntityNetworkId; }
    public global::Bolt.NetworkId OccupiedEntityNetworkId { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::GolfCartConnectSlotEvent Create(global::BoltEntity entity) {  return new GolfCartConnectSlotEvent(); }
}
