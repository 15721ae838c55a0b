// Stand-in for Assembly-CSharp (Sons.Animation.PlayerControl.DistanceActivatedGroup): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Animation.PlayerControl
{
    public partial class DistanceActivatedGroup : global::Il2CppSystem.Object
    {
        public DistanceActivatedGroup(nint pointer) : base(pointer) { }
        public DistanceActivatedGroup() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnEnable() {  }
    }
}
