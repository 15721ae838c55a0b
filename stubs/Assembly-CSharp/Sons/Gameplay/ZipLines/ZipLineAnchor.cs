// Stand-in for Assembly-CSharp (Sons.Gameplay.ZipLines.ZipLineAnchor): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay.ZipLines
{
    public partial class ZipLineAnchor : global::UnityEngine.MonoBehaviour
    {
        public ZipLineAnchor(nint pointer) : base(pointer) { }
        public ZipLineAnchor() : base(global::System.IntPtr.Zero) { }
    }
}
