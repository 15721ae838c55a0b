// Stand-in for Assembly-CSharp (Sons.Gui.Options.OptionsGuiGroup, one panel of the options menu): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gui.Options
{
    public partial class OptionsGuiGroup : global::UnityEngine.MonoBehaviour
    {
        public OptionsGuiGroup(nint pointer) : base(pointer) { }
        public OptionsGuiGroup() : base(global::System.IntPtr.Zero) { }
        public global::TMPro.TMP_Text _groupLabel;
        /// <summary>The panel's option of that kind.</summary>
        public T Get<T>() where T : global::UnityEngine.Component => GetComponentInChildren<T>(true);
    }
}
