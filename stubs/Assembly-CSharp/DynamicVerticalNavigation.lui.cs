// Stand-in for Assembly-CSharp (DynamicVerticalNavigation: its two navigation lists): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class DynamicVerticalNavigation
{
    public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::UnityEngine.UI.Selectable> _selectables1;
    public global::Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<global::UnityEngine.UI.Selectable> _selectables2;
}
