// Stand-in for Assembly-CSharp (FullscreenOptionGui: its root object): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FullscreenOptionGui
{
    public global::UnityEngine.GameObject _optionGuiRoot;
}
