// Stand-in for Assembly-CSharp (Sons.Input.InputActionMapState): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Input
{
    public partial class InputActionMapState : global::UnityEngine.MonoBehaviour
    {
        public InputActionMapState(nint pointer) : base(pointer) { }
        public InputActionMapState() : base(global::System.IntPtr.Zero) { }
        public object _applyState;
    }
}
