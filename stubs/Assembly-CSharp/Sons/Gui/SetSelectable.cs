// Stand-in for Assembly-CSharp (Sons.Gui.SetSelectable): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gui
{
    public partial class SetSelectable : global::UnityEngine.MonoBehaviour
    {
        public SetSelectable(nint pointer) : base(pointer) { }
        public SetSelectable() : base(global::System.IntPtr.Zero) { }
    }
}
