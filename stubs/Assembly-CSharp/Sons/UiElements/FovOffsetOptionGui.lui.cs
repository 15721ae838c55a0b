// Stand-in for Assembly-CSharp (Sons.UiElements.FovOffsetOptionGui: its root object): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.UiElements
{
    public partial class FovOffsetOptionGui
    {
        public global::UnityEngine.GameObject _optionGuiRoot;
    }
}
