// Stand-in for bolt (Bolt.activateClimb): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Bolt
{
    public partial class activateClimb : global::UnityEngine.MonoBehaviour
    {
        public activateClimb(nint pointer) : base(pointer) { }
        public activateClimb() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool PlayerIsBusy() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsRopeLongEnough() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool PlayerIsAligned() {  return default!; }
    }
}
