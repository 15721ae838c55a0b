// Stand-in for Assembly-CSharp (NamedIntDataLoadBoltSync): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class NamedIntDataLoadBoltSync : global::Il2CppSystem.Object
{
    public NamedIntDataLoadBoltSync(nint pointer) : base(pointer) { }
    public NamedIntDataLoadBoltSync() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void AfterLoadCallback() {  }
}
