// Stand-in for Assembly-CSharp (GolfCartWorldItemStateData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class GolfCartWorldItemStateData : global::WorldItemStateData
{
    public GolfCartWorldItemStateData(nint pointer) : base(pointer) { }
    public GolfCartWorldItemStateData() : base(global::System.IntPtr.Zero) { }
    public float Power { get; set; }
    public new int StateDataTypeId { get; set; }
}
