// Stand-in for Assembly-CSharp (SteamSocket): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class SteamSocket : global::Il2CppSystem.Object
{
    public SteamSocket(nint pointer) : base(pointer) { }
    public SteamSocket() : base(global::System.IntPtr.Zero) { }
}
