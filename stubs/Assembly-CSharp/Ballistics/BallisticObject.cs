// Stand-in for Assembly-CSharp (Ballistics.BallisticObject): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Ballistics
{
    public partial class BallisticObject : global::UnityEngine.MonoBehaviour
    {
        public BallisticObject(nint pointer) : base(pointer) { }
        public BallisticObject() : base(global::System.IntPtr.Zero) { }
        public global::Ballistics.BallisticMaterial ballisticMaterial;
    }
}
