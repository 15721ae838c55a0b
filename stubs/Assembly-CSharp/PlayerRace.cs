// Stand-in for Assembly-CSharp (PlayerRace): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PlayerRace : global::Il2CppSystem.Object
{
    public PlayerRace(nint pointer) : base(pointer) { }
    public PlayerRace() : base(global::System.IntPtr.Zero) { }
    public enum Race
    {
    }
}
