// Stand-in for Assembly-CSharp (Construction.FreeFormGhostPrefab): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Construction
{
    public partial class FreeFormGhostPrefab : global::UnityEngine.MonoBehaviour
    {
        public FreeFormGhostPrefab(nint pointer) : base(pointer) { }
        public FreeFormGhostPrefab() : base(global::System.IntPtr.Zero) { }
        public bool _preserveBakedRandomRotation;
        public static object _delayedCommandBatchProcessor;
        public static bool _environmentCleanupManager;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DeployFreeForm() {  }
    }
}
