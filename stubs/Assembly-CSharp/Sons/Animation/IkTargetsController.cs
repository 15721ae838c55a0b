// Stand-in for Assembly-CSharp (Sons.Animation.IkTargetsController): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Animation
{
    public partial class IkTargetsController : global::UnityEngine.MonoBehaviour
    {
        public IkTargetsController(nint pointer) : base(pointer) { }
        public IkTargetsController() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsSmoothTransitioning() {  return default!; }
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Animation.IkTargetsController.IkOperation> _activeOperations;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void LateUpdate() {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ForceUpdate() {  }
        public partial class IkOperation : global::Il2CppSystem.Object
        {
            public IkOperation(nint pointer) : base(pointer) { }
            public IkOperation() : base(global::System.IntPtr.Zero) { }
            public global::UnityEngine.Transform _ikTarget;
        }
    }
}
