// Stand-in for bolt (Bolt.activateClimbTop): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class activateClimbTop : global::UnityEngine.MonoBehaviour
    {
        public activateClimbTop(nint pointer) : base(pointer) { }
        public activateClimbTop() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool PlayerIsBusy() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsRopeLongEnough() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool PlayerCanReachRope() {  return default!; }
    }
}
