// Stand-in for bolt (InstantiateFlags): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class InstantiateFlags : global::Il2CppSystem.Object
{
    public InstantiateFlags(nint pointer) : base(pointer) { }
    public InstantiateFlags() : base(global::System.IntPtr.Zero) { }
    public static global::InstantiateFlags ZERO { get; set; }
}
