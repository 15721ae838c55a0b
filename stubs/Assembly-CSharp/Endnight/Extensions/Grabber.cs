// Stand-in for Assembly-CSharp (Endnight.Extensions.Grabber): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Endnight.Extensions
{
    public partial class Grabber : global::UnityEngine.MonoBehaviour
    {
        public Grabber(nint pointer) : base(pointer) { }
        public Grabber() : base(global::System.IntPtr.Zero) { }
    }
}
