// Stand-in for Assembly-CSharp (Sons.Gui.ModalDialog, the manager's dialogs): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gui
{
    public partial class ModalDialog
    {
        public global::Sons.Gui.DynamicModalDialogGui _gui;
    }
}
