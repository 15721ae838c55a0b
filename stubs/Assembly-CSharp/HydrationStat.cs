// Stand-in for Assembly-CSharp (HydrationStat): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class HydrationStat : global::Il2CppSystem.Object
{
    public HydrationStat(nint pointer) : base(pointer) { }
    public HydrationStat() : base(global::System.IntPtr.Zero) { }
}
