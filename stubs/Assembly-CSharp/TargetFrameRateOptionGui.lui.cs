// Stand-in for Assembly-CSharp (TargetFrameRateOptionGui: its root object): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class TargetFrameRateOptionGui
{
    public global::UnityEngine.GameObject _optionGuiRoot;
}
