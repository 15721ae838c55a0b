// Stand-in for Assembly-CSharp (DistanceActivatedGroup): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class DistanceActivatedGroup : global::Il2CppSystem.Object
{
    public DistanceActivatedGroup(nint pointer) : base(pointer) { }
    public DistanceActivatedGroup() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEnable() {  }
}
