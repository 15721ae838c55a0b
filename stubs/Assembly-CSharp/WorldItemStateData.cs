// Stand-in for Assembly-CSharp (WorldItemStateData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class WorldItemStateData : global::Il2CppSystem.Object
{
    public WorldItemStateData(nint pointer) : base(pointer) { }
    public WorldItemStateData() : base(global::System.IntPtr.Zero) { }
    public string Version { get; set; }
    public int StateDataTypeId { get; set; }
}
