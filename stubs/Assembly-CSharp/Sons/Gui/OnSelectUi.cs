// Stand-in for Assembly-CSharp (Sons.Gui.OnSelectUi): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gui
{
    public partial class OnSelectUi : global::Il2CppSystem.Object
    {
        public OnSelectUi(nint pointer) : base(pointer) { }
        public OnSelectUi() : base(global::System.IntPtr.Zero) { }
        public object _onSelect;
    }
}
