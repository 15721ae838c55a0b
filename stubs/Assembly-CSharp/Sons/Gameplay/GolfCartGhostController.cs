// Stand-in for Assembly-CSharp (Sons.Gameplay.GolfCartGhostController): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gameplay
{
    public partial class GolfCartGhostController : global::UnityEngine.MonoBehaviour
    {
        public GolfCartGhostController(nint pointer) : base(pointer) { }
        public GolfCartGhostController() : base(global::System.IntPtr.Zero) { }
        public global::BoltEntity entity;
        public int Length { get; set; }
    }
}
