// Stand-in for Assembly-CSharp (Construction.ConstructionManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Construction
{
    public partial class ConstructionManager : global::UnityEngine.MonoBehaviour
    {
        public ConstructionManager(nint pointer) : base(pointer) { }
        public ConstructionManager() : base(global::System.IntPtr.Zero) { }
        public bool RunningBlockingRoutine { get; set; }
    }
}
