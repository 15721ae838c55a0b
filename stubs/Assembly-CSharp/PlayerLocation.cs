// Stand-in for Assembly-CSharp (PlayerLocation): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PlayerLocation : global::Il2CppSystem.Object
{
    public PlayerLocation(nint pointer) : base(pointer) { }
    public PlayerLocation() : base(global::System.IntPtr.Zero) { }
}
