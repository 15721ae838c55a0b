// Stand-in for Assembly-CSharp (PlayerRoles): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class PlayerRoles : global::Il2CppSystem.Object
{
    public PlayerRoles(nint pointer) : base(pointer) { }
    public PlayerRoles() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void Install(object arg0, object arg1) {  }
    public static object Muted { get; set; }
}
