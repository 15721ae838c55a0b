// Stand-in for Assembly-CSharp (Sons.Gui.DynamicModalDialogGui): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gui
{
    public partial class DynamicModalDialogGui : global::UnityEngine.MonoBehaviour
    {
        public DynamicModalDialogGui(nint pointer) : base(pointer) { }
        public DynamicModalDialogGui() : base(global::System.IntPtr.Zero) { }
        public global::UnityEngine.GameObject TitleTextString;
        public global::UnityEngine.GameObject ContentTextString;
        public global::UnityEngine.GameObject BackTextString;
        public global::UnityEngine.GameObject Option1TextString;
        public global::UnityEngine.GameObject Option2TextString;
        public global::UnityEngine.GameObject Option3TextString;
        public global::UnityEngine.UI.Button Option1Button;
        public global::UnityEngine.UI.Button Option2Button;
        public global::UnityEngine.UI.Button Option3Button;
        public global::UnityEngine.UI.Button BackButton;
        public global::UnityEngine.UI.Image Background;
        public global::UnityEngine.GameObject InputField;
        public global::UnityEngine.GameObject GamepadMenuHelper;
        public global::UnityEngine.EventSystems.EventSystem EventSystem;
    }
}
