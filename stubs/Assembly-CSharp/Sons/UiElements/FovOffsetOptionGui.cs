// Stand-in for Assembly-CSharp (Sons.UiElements.FovOffsetOptionGui): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.UiElements
{
    public partial class FovOffsetOptionGui : global::UnityEngine.MonoBehaviour
    {
        public FovOffsetOptionGui(nint pointer) : base(pointer) { }
        public FovOffsetOptionGui() : base(global::System.IntPtr.Zero) { }
    }
}
