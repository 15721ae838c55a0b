// Stand-in for Assembly-CSharp (WorldObjectLocatorState): only the members Dortelio calls; plain fields, no game logic; a native class of the runtime.
#nullable disable
public partial class WorldObjectLocatorState : global::Bolt.Event
{
    public WorldObjectLocatorState(nint pointer) : base(pointer) { }
    static WorldObjectLocatorState() => global::NativeGameClass.Register<WorldObjectLocatorState>();
    public WorldObjectLocatorState() : base(global::NativeGameClass.New<WorldObjectLocatorState>()) { }
    public global::Il2CppSystem.Guid Guid { get; set; }
    public int State { get; set; }
}
