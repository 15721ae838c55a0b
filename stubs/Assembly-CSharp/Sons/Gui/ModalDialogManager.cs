// Stand-in for Assembly-CSharp (Sons.Gui.ModalDialogManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gui
{
    public partial class ModalDialogManager : global::Endnight.Types.SingletonBehaviour<global::Sons.Gui.ModalDialogManager>
    {
        public ModalDialogManager(nint pointer) : base(pointer) { }
        public ModalDialogManager() : base(global::System.IntPtr.Zero) { }
        public global::Sons.Gui.ModalDialog GameStartingDialog;
    }
}
