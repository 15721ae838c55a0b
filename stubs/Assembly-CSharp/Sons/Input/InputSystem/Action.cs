// Stand-in for Assembly-CSharp (Sons.Input.InputSystem.Action): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Input.InputSystem
{
    public partial class Action : global::UnityEngine.MonoBehaviour
    {
        public Action(nint pointer) : base(pointer) { }
        public Action() : base(global::System.IntPtr.Zero) { }
        public bool triggered;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool WasReleasedThisFrame() {  return default!; }
        public bool enabled;
    }
}
