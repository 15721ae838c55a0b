// Stand-in for Assembly-CSharp (Sons.Gui.Input.IconAssetDatabase): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Gui.Input
{
    public partial class IconAssetDatabase : global::UnityEngine.MonoBehaviour
    {
        public IconAssetDatabase(nint pointer) : base(pointer) { }
        public IconAssetDatabase() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::UnityEngine.GameObject GetIcon(string arg0, out bool arg1) { arg1 = default!; return default!; }
    }
}
