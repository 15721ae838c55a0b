// Stand-in for Assembly-CSharp (Sons.Save.GameState): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Save
{
    public partial class GameState : global::Il2CppSystem.Object
    {
        public GameState(nint pointer) : base(pointer) { }
        public GameState() : base(global::System.IntPtr.Zero) { }
        public static bool IsQuitting { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool IsNetworked(global::NamedIntData arg0) {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void RunQuittingGameCallbacks() {  }
    }
}
