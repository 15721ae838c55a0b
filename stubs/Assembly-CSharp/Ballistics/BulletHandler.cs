// Stand-in for Assembly-CSharp (Ballistics.BulletHandler): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Ballistics
{
    public partial class BulletHandler : global::UnityEngine.MonoBehaviour
    {
        public BulletHandler(nint pointer) : base(pointer) { }
        public BulletHandler() : base(global::System.IntPtr.Zero) { }
        public static global::Ballistics.BulletHandler _instance;
        public global::Ballistics.BallisticSettings ballisticSettings;
    }
}
