// Stand-in for bolt (BoltChannel): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class BoltChannel : global::Il2CppSystem.Object
{
    public BoltChannel(nint pointer) : base(pointer) { }
    public BoltChannel() : base(global::System.IntPtr.Zero) { }
}
