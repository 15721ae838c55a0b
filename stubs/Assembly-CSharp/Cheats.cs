// Stand-in for Assembly-CSharp (Cheats): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class Cheats : global::Il2CppSystem.Object
{
    public Cheats(nint pointer) : base(pointer) { }
    public Cheats() : base(global::System.IntPtr.Zero) { }
    public static bool GodModeEnabled { get; set; }
    public static global::Cheats.CheatSet Setup { get; set; }
    public static global::Cheats.CheatSet Overrides { get; set; }
}
