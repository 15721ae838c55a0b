// Stand-in for Assembly-CSharp (Sons.Input.InputCursorState): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Input
{
    public partial class InputCursorState : global::UnityEngine.MonoBehaviour
    {
        public InputCursorState(nint pointer) : base(pointer) { }
        public InputCursorState() : base(global::System.IntPtr.Zero) { }
        public bool _enabled;
        public bool _hardwareCursor;
        public int _priority;
    }
}
