// Stand-in for Assembly-CSharp (GolfCartShoveEvent): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class GolfCartShoveEvent : global::Bolt.Event
{
    public GolfCartShoveEvent(nint pointer) : base(pointer) { }
    static GolfCartShoveEvent() => global::NativeGameClass.Register<GolfCartShoveEvent>();
    public GolfCartShoveEvent() : base(global::NativeGameClass.New<GolfCartShoveEvent>()) { }
    public global::UnityEngine.Vector3 ShoveVector { get; set; }
}
