// Stand-in for Assembly-CSharp (Sons.Weapon.Projectile.FreeFormPlayerNetworkAnimation): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Weapon.Projectile
{
    public partial class FreeFormPlayerNetworkAnimation : global::UnityEngine.MonoBehaviour
    {
        public FreeFormPlayerNetworkAnimation(nint pointer) : base(pointer) { }
        public FreeFormPlayerNetworkAnimation() : base(global::System.IntPtr.Zero) { }
        public global::RemotelyAnticipatedStructures RemotelyAnticipatedStructures { get; set; }
    }
}
