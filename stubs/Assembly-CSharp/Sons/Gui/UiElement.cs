// Stand-in for Assembly-CSharp (Sons.Gui.UiElement): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gui
{
    public partial class UiElement : global::Il2CppSystem.Object
    {
        public UiElement(nint pointer) : base(pointer) { }
        public UiElement() : base(global::System.IntPtr.Zero) { }
        public global::UnityEngine.GameObject _target;
    }
}
