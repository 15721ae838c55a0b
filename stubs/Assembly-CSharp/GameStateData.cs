// Stand-in for Assembly-CSharp (GameStateData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class GameStateData : global::Il2CppSystem.Object
{
    public GameStateData(nint pointer) : base(pointer) { }
    public GameStateData() : base(global::System.IntPtr.Zero) { }
}
