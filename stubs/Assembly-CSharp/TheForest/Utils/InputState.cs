// Stand-in for Assembly-CSharp (TheForest.Utils.InputState): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest.Utils
{
    public partial class InputState : global::Il2CppSystem.Object
    {
        public InputState(nint pointer) : base(pointer) { }
        public InputState() : base(global::System.IntPtr.Zero) { }
        public static object Blocked { get; set; }
        public static object ShowCursor { get; set; }
        public static object UIOnly { get; set; }
    }
}
