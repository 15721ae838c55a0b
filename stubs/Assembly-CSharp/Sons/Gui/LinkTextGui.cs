// Stand-in for Assembly-CSharp (Sons.Gui.LinkTextGui): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gui
{
    public partial class LinkTextGui : global::UnityEngine.MonoBehaviour
    {
        public LinkTextGui(nint pointer) : base(pointer) { }
        public LinkTextGui() : base(global::System.IntPtr.Zero) { }
        public string Text;
        public void SetText(string text) => Text = text;
    }
}
