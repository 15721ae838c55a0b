// Stand-in for Assembly-CSharp (Sons.Gui.UiManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gui
{
    public partial class UiManager : global::UnityEngine.MonoBehaviour
    {
        public UiManager(nint pointer) : base(pointer) { }
        public UiManager() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static object SetShowTutorialsUi(bool arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static object SetShowHud(bool arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static object SetShowInWorldUi(bool arg0) {  return default!; }
        public static global::Sons.Gui.UiManager _instance;
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Gui.UiElement> _elements;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Sons.Gui.UiElement FindElement(string arg0, object arg1) {  return default!; }
    }
}
