// Stand-in for bolt (BoltUtils): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class BoltUtils : global::Il2CppSystem.Object
{
    public BoltUtils(nint pointer) : base(pointer) { }
    public BoltUtils() : base(global::System.IntPtr.Zero) { }
}
