// Stand-in for Assembly-CSharp (WorldSimActor): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class WorldSimActor : global::Il2CppSystem.Object
{
    public WorldSimActor(nint pointer) : base(pointer) { }
    public WorldSimActor() : base(global::System.IntPtr.Zero) { }
}
