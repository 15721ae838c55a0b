// Stand-in for Assembly-CSharp (GameObjectLocalizer): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class GameObjectLocalizer : global::Il2CppSystem.Object
{
    public GameObjectLocalizer(nint pointer) : base(pointer) { }
    public GameObjectLocalizer() : base(global::System.IntPtr.Zero) { }
}
