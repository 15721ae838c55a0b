// Stand-in for Assembly-CSharp (Sons.Gui.Options.OptionsGuiManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gui.Options
{
    public partial class OptionsGuiManager : global::UnityEngine.MonoBehaviour
    {
        public OptionsGuiManager(nint pointer) : base(pointer) { }
        public OptionsGuiManager() : base(global::System.IntPtr.Zero) { }
        public global::UnityEngine.Color _activeColor;
        public global::UnityEngine.Color _inactiveColor;
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Gui.Options.OptionsGuiGroup> _optionGroups;
    }
}
