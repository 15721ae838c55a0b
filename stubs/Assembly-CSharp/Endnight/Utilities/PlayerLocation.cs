// Stand-in for Assembly-CSharp (Endnight.Utilities.PlayerLocation): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Endnight.Utilities
{
    public partial class PlayerLocation : global::UnityEngine.MonoBehaviour
    {
        public PlayerLocation(nint pointer) : base(pointer) { }
        public PlayerLocation() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static int GetLocalPlayerAreaMask() {  return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static global::Il2CppSystem.Collections.Generic.IEnumerable<global::Endnight.Utilities.PlayerLocation> GetPlayers() {  return default!; }
    }
}
