// Stand-in for bolt (BoltPoll): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class BoltPoll : global::Il2CppSystem.Object
{
    public BoltPoll(nint pointer) : base(pointer) { }
    public BoltPoll() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Update() {  }
}
