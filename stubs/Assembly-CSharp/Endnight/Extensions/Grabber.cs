// Stand-in for Assembly-CSharp (Endnight.Extensions.Grabber): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Endnight.Extensions
{
    public partial class Grabber : global::UnityEngine.MonoBehaviour
    {
        public Grabber(nint pointer) : base(pointer) { }
        public Grabber() : base(global::System.IntPtr.Zero) { }
        public global::UnityEngine.Transform transform;
        public global::UnityEngine.Object gameObject;
        public bool enabled;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public TM0 GetComponentsInChildren<TM0>(bool arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public TM0 GetComponents<TM0>() {  return default!; }
    }
}
