// Stand-in for Assembly-CSharp (WorldObjectLocatorState): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class WorldObjectLocatorState : global::Bolt.Event
{
    public WorldObjectLocatorState(nint pointer) : base(pointer) { }
    public WorldObjectLocatorState() : base(global::System.IntPtr.Zero) { }
    public global::Il2CppSystem.Guid Guid { get; set; }
    public int State { get; set; }
}
