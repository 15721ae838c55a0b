// Stand-in for Assembly-CSharp (GolfCartShoveEvent): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class GolfCartShoveEvent : global::Bolt.Event
{
    public GolfCartShoveEvent(nint pointer) : base(pointer) { }
    public GolfCartShoveEvent() : base(global::System.IntPtr.Zero) { }
    public global::UnityEngine.Vector3 ShoveVector { get; set; }
}
