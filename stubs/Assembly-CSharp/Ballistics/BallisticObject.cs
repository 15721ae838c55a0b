// Stand-in for Assembly-CSharp (Ballistics.BallisticObject): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Ballistics
{
    public partial class BallisticObject : global::UnityEngine.MonoBehaviour
    {
        public BallisticObject(nint pointer) : base(pointer) { }
        public BallisticObject() : base(global::System.IntPtr.Zero) { }
        public global::Ballistics.BallisticMaterial ballisticMaterial;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public int GetInstanceID() {  return default!; }
    }
}
