// Stand-in for Assembly-CSharp (TheForest.DebugConsole): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace TheForest
{
    public partial class DebugConsole : global::UnityEngine.MonoBehaviour
    {
        public DebugConsole(nint pointer) : base(pointer) { }
        public DebugConsole() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void RegisterCommand(string arg0, global::Il2CppSystem.Func<string, bool> arg1, object arg2) {  }
    }
}
