// Stand-in for Assembly-CSharp (TheForest.Utils.UIBlurPass): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Utils
{
    public partial class UIBlurPass : global::Il2CppSystem.Object
    {
        public UIBlurPass(nint pointer) : base(pointer) { }
        public UIBlurPass() : base(global::System.IntPtr.Zero) { }
        public int radius;
    }
}
